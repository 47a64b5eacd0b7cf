/*
 * Holds named and anonymous Progress objects that share one dirty flag. On the next update after
 * any of them sets that flag, all of them are flushed to Api.
 */
namespace Port {
	using Port.Async;
	using Port.Lifecycle;
	using System.Collections.Generic;
	class ProgressLogic : IUpdater {
		AtomicBool dirty = new AtomicBool();
		readonly Api api;
		readonly Dictionary<string, Progress> progress = new Dictionary<string, Progress>();
		readonly List<Progress> anonymousProgress = new List<Progress>();
		int namecounter;

		internal ProgressLogic(Api api) {
			api.lifecycle.AddUpdater(this, 1000);
			this.api = api;
		}

		public Progress StartProgress(string name) {
			if (string.IsNullOrEmpty(name)) {
				// Empty names get generated ones such as "[ws:0]" and "[ws:1]"; an existing name
				// is replaced.
				name = "[ws:" + this.namecounter++ + "]";
			}
			Progress progress = new Progress(this.api, name, this.dirty);
			this.progress[name] = progress;
			return progress;
		}

		public void EndProgress(string name) {
			this.progress.Remove(name);
		}

		public Progress StartProgress() {
			Progress p = new Progress(this.dirty);
			this.anonymousProgress.Add(p);
			return p;
		}

		public void EndProgress(Progress p, bool flush) {
			if (p != null) {
				// Flushing on end lets the final value reach Api even though this progress is no
				// longer held for Update.
				if (flush) {
					p.Flush(this.api);
				}
				this.anonymousProgress.Remove(p);
			}
		}

		public void Update() {
			// Returns early unless SetToFalse reports that the flag was set, so idle ticks flush
			// nothing.
			if (!this.dirty.SetToFalse()) {
				return;
			}
			foreach (KeyValuePair<string, Progress> kvp in this.progress) {
				kvp.Value.Flush(this.api);
			}
			foreach (Progress p in this.anonymousProgress) {
				p.Flush(this.api);
			}
		}
	}
}
