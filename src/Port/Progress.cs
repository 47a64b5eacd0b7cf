/*
 * Tracks the progress of one job as weighted segments and reports it as a fraction from 0 to 1.
 * Segments are added, advanced and ended under a lock, and each change raises this object's dirty
 * flag and the owner's shared flag. A later Flush measures once and sends the result to the router
 * channel, if there is one, and to the callbacks.
 */
using System.Collections.Generic;
using System.Linq;
using Port.Async;
using static Port.Msg.Router;

namespace Port
{
	public class Progress
	{
		/// <summary>
		/// Special ids for EndSegment: anySegmentId ends the first unfinished segment found, while
		/// invalidSegmentId only checks completion.
		/// </summary>
		public const int anySegmentId = -2;
		public const int invalidSegmentId = -1;
		public readonly string name; // Progress name
		public readonly string channel; // Router channel

		readonly AtomicBool dirty = new AtomicBool();
		readonly Channel<ProgressReport> reportChan;
		readonly AtomicBool ownerdirty;

		// Segments
		readonly object locker = new object();
		Dictionary<int, Segment> segments = new Dictionary<int, Segment>();
		int segmentcounter;
		class Segment
		{
			public double size;
			public bool finished;
			public double value;
			public Segment(double size) { this.size = size; }
		}

		public delegate void Callback(float value);
		private Callback callbacks;

		/// <summary>
		/// No report channel is made here, so Flush only reaches the callbacks.
		/// </summary>
		internal Progress(AtomicBool dirty)
		{
			name = string.Empty;
            channel = string.Empty;
			ownerdirty = dirty;

            // there's no report channel for this progress
            reportChan = null;
        }

		/// <summary>
		/// Reports go to "_wsprog/" plus the name, except "_downloadprogress", which uses its own
		/// name as the channel.
		/// </summary>
		internal Progress(Api api, string name, AtomicBool dirty)
		{
			this.name = name;
			channel = "_wsprog/" + name;
			if (name == "_downloadprogress") {
				channel = name; // overwrite with special channel name
			}
			reportChan = api.msg.GetChannel<ProgressReport>(channel);
			ownerdirty = dirty;
		}

		/// <summary>
		/// Ignores null and already registered delegates, so adding the same delegate twice still
		/// fires it once per flush.
		/// </summary>
		public void AddListener(Callback cb)
		{
			if (cb == null) {
				return;
			}

			if (callbacks == null) {
				callbacks += cb;
			}
			else {
				if (!callbacks.GetInvocationList().Contains(cb)) {
					callbacks += cb;
				}
			}
		}

		public void RemoveListener(Callback cb)
		{
			if (cb == null || callbacks == null) {
				return;
			}
			callbacks -= cb;
		}

		public int AddSegment(double size)
		{
			lock (locker) {
				// Restarts ids at zero if the counter has wrapped past int.MaxValue.
				if (segmentcounter < 0) {
					segmentcounter = 0;
				}
				var segmentId = segmentcounter;
				++segmentcounter;
				segments[segmentId] = new Segment(size);
				MakeDirty();
				return segmentId;
			}
		}

		public void SetSegment(int id, double value)
		{
			lock (locker) {
				if (segments.TryGetValue(id, out Segment seg)) {
					seg.value = value;
					MakeDirty();
				}
			}
		}

		public bool EndSegment(int segmentid)
		{
			lock (locker) {
				// -1: just check
				if (segmentid == invalidSegmentId) {
					return IsFinishedLocked();
				}

				// -2: End the first unfinished one we find
				if (segmentid == anySegmentId) {
					foreach (var kv in segments) {
						if (!kv.Value.finished) {
							kv.Value.finished = true;
							MakeDirty();
							break;
						}
					}
				}
				else {
					if (segments.TryGetValue(segmentid, out Segment seg)) {
						if (!seg.finished) {
							seg.finished = true;
							MakeDirty();
						}
					}
				}
				return IsFinishedLocked();
			}
		}

		internal void Flush(Api api)
		{
			// Skips all work unless SetToFalse returns true; MakeDirty is what raises this flag.
			if (!dirty.SetToFalse()) {
				return;
			}

			var val = Measure(out bool finished);
			reportChan?.Send(new ProgressReport(name, finished, val));
			callbacks?.Invoke(val);
		}

		void MakeDirty()
		{
			dirty.SetToTrue();
			ownerdirty?.SetToTrue();
		}

		bool IsFinishedLocked()
		{
			foreach (var kv in segments) {
				if (!kv.Value.finished) {
					return false;
				}
			}
			return true;
        }

        /// <summary>
        /// Total is the sum of sizes; each segment adds its full size if finished, otherwise its
        /// value clamped to [0, size]. For example, sizes 10 (finished) and 30 (value 15) give
        /// 25/40 = 0.625. Once all segments are finished the list is cleared, so later segments
        /// start a fresh measurement.
        /// </summary>
        float Measure(out bool finished)
		{
			double max = 0.0;
			double now = 0.0;
			finished = true;
			lock (locker) {
				foreach (var kv in segments) {
					var seg = kv.Value;
					max += seg.size;
					if (seg.finished) {
						now += seg.size;
					}
					else {
						finished = false;
						if (seg.value > 0.0) {
							now += seg.value < seg.size ? seg.value : seg.size;
						}
					}
				}
				if (finished) {
					segments.Clear();
				}
			}

			if (max < 0.0 || now < 0.0) {
				return 0;
			}

			return (float)(now / max);
		}
	}
}
