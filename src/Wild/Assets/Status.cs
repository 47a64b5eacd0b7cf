/*
 * Holds the load state that FileRegistry counts references on: a key, a State, an error, a
 * reference count, an unload lifetime, an optional progress handle and collected Reports.
 * Subclasses supply Notify, which tells their listeners of a change, and Release, which frees
 * loaded data. SetOk, SetError and SetCanceled change the state and then call Notify. ByteStatus
 * covers raw bytes, and Report collects messages and exceptions that SetOk prints as one log
 * entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Port;
using UnityEngine;

namespace Wild.Assets
{

    /// \cond INTERNAL
    public class Report
    {
        public void LogMessage(string message)
        {
            messages.Add(message);
        }

        public void LogMessages(params string[] messages)
        {
            this.messages.AddRange(messages);
        }

        public void LogException(Exception exception)
        {
            exceptions.Add(exception);
        }

        /// <summary>
        /// Appends other's messages and exceptions to this report; other itself is not changed.
        /// </summary>
        public void Concatenate(Report other)
        {
            messages.AddRange(other.messages);
            exceptions.AddRange(other.exceptions);
        }

        public void ConcatenateMany(IEnumerable<Report> reports)
        {
            foreach (var r in reports)
            {
                Concatenate(r);
            }
        }

        public void Clear()
        {
            messages.Clear();
            exceptions.Clear();
        }

        public IEnumerable<string> Messages
        {
            get { return messages; }
        }

        public IEnumerable<Exception> Exceptions
        {
            get { return exceptions; }
        }

        List<string> messages = new List<string>();
        List<Exception> exceptions = new List<Exception>();
    }

    public abstract class Status
    {
        public readonly string wref;
        public readonly bool local;
        public readonly Ref remoteRef;
        public State state;
        public Exception error;
        /// <summary>
        /// FileRegistry keeps one count per listener handle it has issued.
        /// </summary>
        public int refCount;
        /// <summary>
        /// Number of LateUpdate passes an unreferenced status waits before FileRegistry may release
        /// it.
        /// </summary>
        public int lifetime;

        internal readonly Progress progress;
        bool progressFinished;

        protected abstract void Notify();
        public abstract void Release();

        /// <summary>
        /// Ok, Failed and Canceled are terminal; Busy, also named Streaming, is not.
        /// </summary>
        public bool finished => (state == State.Ok || state == State.Failed || state == State.Canceled);
        public bool ok => (state == State.Ok);
        public bool failed => (state == State.Failed);

        public string errorMsg => (error != null ? (error.Message) : String.Empty);

        bool cancelled;
        // a cancel holds until the asset is asked for again
        public bool cancelRequested => cancelled && refCount == 0;

        /// <summary>
        /// Busy is 0, so a new status, whose state starts at the default, counts as busy and
        /// streaming until a Set method runs.
        /// </summary>
        public enum State
        {
            Busy = 0, Ok, Failed, Canceled,
            Streaming = Busy
        };

        protected LinkedList<Report> reports;

        public virtual bool streaming => (state == State.Busy);

        public Status(string wref, bool local, Progress progress)
        {
            this.wref = wref;
            this.local = local;
            this.progress = progress;
        }

        public Status(Ref remoteRef, Progress progress)
        {
            this.remoteRef = remoteRef;
            this.wref = remoteRef.wref;
            this.local = false;
            this.progress = progress;
        }

        /// <summary>
        /// Writes wref followed by every message and exception of every report as one Debug.Log,
        /// and logs nothing when the reports hold no entries.
        /// </summary>
        protected void DumpReports()
        {
            if (reports == null || reports.Count <= 0)
            {
                return;
            }
            
            var sb = new StringBuilder();
            sb.AppendLine(wref);
            bool anyReports = false;
            foreach (var report in reports)
            {
                foreach (var message in report.Messages)
                {
                    sb.AppendLine(message);
                    anyReports = true;
                }
                foreach (var exception in report.Exceptions)
                {
                    sb.AppendLine(exception.ToString());
                    anyReports = true;
                }
            }

            if (anyReports)
            {
                UnityEngine.Debug.Log(sb.ToString());
            }
        }

        /// <summary>
        /// Listeners are notified before the reports are dumped. Unlike SetCanceled, this does not
        /// check finished first.
        /// </summary>
        public void SetOk()
        {
            state = State.Ok;
            Notify();
            DumpReports();
        }

        /// <summary>
        /// Ignored once finished, so it never overwrites Ok or Failed.
        /// </summary>
        public void SetCanceled()
        {
            if (finished)
            {
                return;
            }

            state = State.Canceled;
            Notify();
        }

        /// <summary>
        /// A local status resolves name against the directory of wref: wref "data/scene.gltf" and
        /// name "tex.png" give "data/tex.png" with the platform separator. Remote names pass
        /// through unchanged.
        /// </summary>
        internal String Absolute(String name)
        {
            return (local ? Path.Combine(Path.GetDirectoryName(this.wref), name) : name);
        }

        internal void SetError(Exception error)
        {
            state = State.Failed;
            this.error = error;
            Notify();
        }

        public void AddProgressListener(Progress.Callback cb)
        {
            if (cb == null || progress == null)
            {
                return;
            }
            progress.AddListener(cb);
        }

        public void RemoveProgressListener(Progress.Callback cb)
        {
            if (cb == null || progress == null)
            {
                return;
            }
            progress.RemoveListener(cb);
        }

        /// <summary>
        /// Calls api.EndProgress at most once: after progress.EndSegment returns true, the flag
        /// blocks further calls. Does nothing without a progress handle.
        /// </summary>
        public void EndProgressSegment(Api api, int segmentid)
        {
            if (progress == null || progressFinished)
            {
                return;
            }
            if (progress.EndSegment(segmentid))
            {
                progressFinished = true;
                api.EndProgress(progress);
            }
        }

        public void AddReport(Report report)
        {
            if (reports == null)
            {
                reports = new LinkedList<Report>();
            }
            reports.AddLast(report);
        }

        public void ClearReports()
        {
            if (reports != null)
            {
                reports.Clear();
            }
        }

        public IEnumerable<Report> Reports => (reports == null ? Array.Empty<Report>() : reports);

        /// Request cancelling this asset.
        public void Cancel()
        {
            // Only sets the flag; the state stays as it is, and the call is ignored once finished.
            if (finished)
            {
                return;
            }
            cancelled = true;
        }
    }

    public class ByteStatus : Status
    {
        public delegate void Callback(ByteStatus s);

        public struct ListenerHandle
        {
            public readonly string wref;
            public readonly Callback callback;
            public ListenerHandle(string wref, Callback callback)
            {
                this.wref = wref;
                this.callback = callback;
            }
            /// <summary>
            /// A handle is valid when its wref is non-empty; InvalidListener, the default struct,
            /// has a null wref.
            /// </summary>
            public static implicit operator bool(ListenerHandle h)
            {
                return !string.IsNullOrEmpty(h.wref);
            }
            /// <summary>
            /// Overwrites this handle in place with InvalidListener, so later checks see it as
            /// invalid.
            /// </summary>
            public void Invalidate()
            {
                this = InvalidListener;
            }
        };
        public static readonly ListenerHandle InvalidListener = new ListenerHandle();

        public byte[] data;
        Callback callbacks;

        internal ByteStatus(string wref, bool local) : base (wref, local, null) {}

        /// <summary>
        /// Sets Ok and notifies, but skips the DumpReports step that SetOk runs.
        /// </summary>
        internal void SetData(byte[] data) { this.data = data; this.state = State.Ok; Notify(); }

        public void AddListener(Callback cb)
        {
            if (cb == null)
            {
                return;
            }
            callbacks += cb;
            // The new callback runs at once with the current state, so a caller that joins an
            // already loaded asset sees its data immediately; while still busy, data is null.
            cb(this);
        }

        public void RemoveListener(Callback cb)
        {
            if (cb == null)
            {
                return;
            }
            callbacks -= cb;
        }

        public int ListenerCount => (callbacks == null ? 0 : callbacks.GetInvocationList().Length);

        protected override void Notify() { callbacks?.Invoke(this); }
        /// <summary>
        /// Drops the reference to the bytes; the state is left as it was.
        /// </summary>
        public override void Release() { data = null; }
    }

    /// \endcond
}
