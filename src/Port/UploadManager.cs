/*
 * Tracks pending uploads by their request object. Start stores a listener entry for the request
 * and pushes the request onto the Api worker. Finished, called with the same request object,
 * invokes the listeners and removes the entry. Plain and raw uploads follow the same flow in
 * separate dictionaries.
 */
using System.Collections.Generic;

namespace Port
{
    class UploadManager
    {
        readonly Api _api;

        readonly Dictionary<Rest.UploadFileIn, Entry> _entries = new Dictionary<Rest.UploadFileIn, Entry>();
        readonly Dictionary<Rest.UploadRawFileIn, RawEntry> _rawEntries = new Dictionary<Rest.UploadRawFileIn, RawEntry>();

        public UploadManager(Api api) { _api = api; }

        public void Start(Rest.UploadFileIn upload, FileUploaded uploaded)
        {
            if (upload == null)
            {
                return;
            }
            var e = new Entry(uploaded);
            // Starting the same request object again replaces its entry, so the earlier listener
            // is no longer called.
            _entries[upload] = e;
            _api._worker.Push(upload);
        }

        public void RemoveListener(FileUploaded uploaded)
        {
            if (uploaded == null)
            {
                return;
            }
            // Removes the listener from every pending entry, since one callback may be registered
            // on several uploads.
            foreach (var i in _entries)
            {
                i.Value.RemoveListener(uploaded);
            }
        }

        public void Finished(Rest.UploadFileIn obj, UploadFileOutput res, Error err)
        {
            if (obj == null)
            {
                return;
            }
            Entry e;
            // Results for unknown or already finished requests are ignored, so each entry reports
            // once.
            if (_entries.TryGetValue(obj, out e))
            {
                e.Finished(res, err);
                _entries.Remove(obj);
            }
        }
   
        public void Start(Rest.UploadRawFileIn upload, RawFileUploaded uploaded)
        {
            if (upload == null)
            {
                return;
            }
            var e = new RawEntry(uploaded);
            _rawEntries[upload] = e;
            _api._worker.Push(upload);
        }

        public void RemoveListener(RawFileUploaded uploaded)
        {
            if (uploaded == null)
            {
                return;
            }
            foreach (var i in _rawEntries)
            {
                i.Value.RemoveListener(uploaded);
            }
        }

        public void Finished(Rest.UploadRawFileIn obj, UploadRawFileOutput res, Error err)
        {
            if (obj == null)
            {
                return;
            }
            RawEntry e;
            if (_rawEntries.TryGetValue(obj, out e))
            {
                e.Finished(res, err);
                _rawEntries.Remove(obj);
            }
        }

        class Entry
        {
            FileUploaded _uploaded;

            /// <summary>
            /// A null listener leaves the delegate empty, and Finished then invokes nothing.
            /// </summary>
            public Entry(FileUploaded uploaded) { if (uploaded != null) { _uploaded += uploaded; } }

            /// <summary>
            /// Removing a delegate that is not attached leaves the others unchanged.
            /// </summary>
            public void RemoveListener(FileUploaded uploaded) { if (_uploaded != null) { _uploaded -= uploaded; } }

            public void Finished(UploadFileOutput res, Error err)
            {
                _uploaded?.Invoke(res, err);
            }
        }
  
        class RawEntry
        {
            RawFileUploaded _uploaded;

            /// <summary>
            /// Mirrors Entry for raw uploads: listeners are combined, can be removed, and are
            /// invoked when Finished runs.
            /// </summary>
            public RawEntry(RawFileUploaded uploaded) { if (uploaded != null) { _uploaded += uploaded; } }

            public void RemoveListener(RawFileUploaded uploaded) { if (_uploaded != null) { _uploaded -= uploaded; } }

            public void Finished(UploadRawFileOutput res, Error err)
            {
                _uploaded?.Invoke(res, err);
            }
        }
    }
}
