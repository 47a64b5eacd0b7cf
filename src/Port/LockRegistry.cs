/*
 * Keeps lock records by content id so that lock state outlives the content itself, and expires
 * locks held by peers whose keep-alive has lapsed. Record.SetRequested and SetReported copy the
 * record's LockState onto the matching Content through the ContentRegistry when that content
 * exists. Update runs at most every 2.5 seconds. It resets a peer-held lock to unknown once the
 * record is more than 5 seconds past its last keep-alive or reported change.
 */
namespace Port {
	using Port.ContentPrivate;
	using Port.Lifecycle;
	using System;
	using System.Collections.Generic;
	class LockRegistry : IUpdater {
		internal LockRegistry(Api api) {
			api.lifecycle.AddUpdater(this, -1000);
			this._api = api;
		}
		public Record Find(string id) {
			Record r;
			if (this._records.TryGetValue(id, out r)) {
				return r;
			}
			return null;
		}
		/// <summary>
		/// Overwrites any record already stored under the same id, so its earlier state, update and
		/// metadata are discarded.
		/// </summary>
		public Record NewRecord(string id) {
			Record r = new Record(id);
			this._records[id] = r;
			return r;
		}
		public void DeleteRecord(string id) {
			if (this._records.ContainsKey(id)) {
				this._records.Remove(id);
			}
		}
		public void Update() {
			// Runs only once expire is at or before now; for example, a pass at 10.0 s schedules
			// the next one for 12.5 s.
			if (DateTime.Compare(this.expire, DateTime.Now) > 0) {
				return;
			}
			// Keep alive rate divided by 2
			this.expire = DateTime.Now.AddSeconds(2.5f);
			foreach (KeyValuePair<string, Record> r in this._records) {
				// Only locks reported as held by a peer expire here; records with other reported
				// values stay regardless of freshness.
				if (r.Value.reportedValue == LockReported.LockedByPeer && !r.Value.IsFresh()) {
					Content content = this._api.FindContent(r.Key);
					if (content != null) {
						content._lockstate = LockState.NewUnknown();
					}
					// Because each pass stops after one removal, several expired records are
					// cleared one per pass, 2.5 seconds apart.
					this._records.Remove(r.Key);
					return; // Stop here as _records are modified
				}
			}
		}
		readonly Api _api;
		/// <summary>
		/// Starts at construction time, so the first Update call runs the sweep at once.
		/// </summary>
		private DateTime expire = DateTime.Now;
		readonly Dictionary<string, Record> _records = new Dictionary<string, Record>();
		// Record is lock information that survives Content being updated on delete and recreation.
		internal class Record {
			public readonly string id;
			public LockState state {
				get {
					return this._state;
				}
			}
			public LockReported reportedValue {
				get {
					return this._state.reported.value;
				}
			}
			public ContentUpdate update;
			public Metadata metadata;

			private LockState _state = LockState.NewUnknown();
			/// <summary>
			/// Tick zero makes a new record stale until KeepAlive or a changed SetReported
			/// refreshes it.
			/// </summary>
			private DateTime freshTime = new DateTime(0);

			internal Record(string id) {
				this.id = id;
			}

			public bool IsFresh() {
				// A record refreshed at time t stays fresh until t plus 5 seconds.
				return DateTime.Compare(this.freshTime.AddSeconds(5), DateTime.Now) > 0;
			}

			public bool IsStale() {
				return !this.IsFresh();
			}

			public void KeepAlive() {
				this.freshTime = DateTime.Now;
			}

			public void SetRequested(LockState.Requested req, ContentRegistry cr) {
				this._state.requested = req;
				this.UpdateContent(cr);
			}

			/// <summary>
			/// An unchanged reported value returns false and leaves freshness alone; a change
			/// replaces the whole state with a new reported state and refreshes the record.
			/// </summary>
			public bool SetReported(LockState.Reported rep, ContentRegistry cr) {
				if (this.state.reported == rep) {
					return false;
				}
				this._state = LockState.NewReported(rep);
				this.freshTime = DateTime.Now;
				this.UpdateContent(cr);
				return true;
			}

			public void OnContentUpdated(ContentUpdate upd) {
				if (upd == null) {
					return;
				}
				if (this.update == null) {
					// The first update is stored as a clone, and later ones are applied onto that
					// stored copy.
					this.update = upd.Clone();
				} else {
					upd.ApplyTo(null, this.update, false);
				}
			}

			public void OnSetMetadata(Metadata md) {
				if (md == null || md.Count < 1) {
					return;
				}
				if (this.metadata == null) {
					this.metadata = new Metadata();
				}
				// Entries are merged key by key, so a later value for the same key overwrites the
				// earlier one.
				foreach (KeyValuePair<string, string> kvp in md) {
					this.metadata.Set(kvp.Key, kvp.Value);
				}
			}

			private void UpdateContent(ContentRegistry cr) {
				if (cr == null) {
					return;
				}
				Content content = cr.Find(this.id);
				if (content == null) {
					// Other clients will also set it eventually so it is not problem.
					return;
				}
				content._lockstate = this._state;
			}
		}
	}
}
