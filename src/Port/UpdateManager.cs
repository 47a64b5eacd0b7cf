/*
 * Applies local content updates and batches them for publishing. UpdateContent applies an update
 * to content not locked by a peer, syncs caches and sends the update through content logic. It
 * then merges the update into a per-content frame record, passes it to lock logic and moves the
 * content if its parent changed. On lifecycle updates, once the 33-unit interval has elapsed,
 * every merged record is published as one MQTT message at Qos0 and all records are cleared.
 * Releasing this device's lock drops that content's pending frame.
 */
using System;
using System.Collections.Generic;
using Port.Lifecycle;
using Port.Mqtt;
using Port.Time;

namespace Port
{
	class UpdateManager : IOpener, IUpdater
	{
		readonly Api _api;

		readonly Dictionary<string, FrameRecord> _frameRecords = new Dictionary<string, FrameRecord>();
		readonly Interval _updateInterval = new Interval(33);

		internal UpdateManager(Api api)
		{
			api.lifecycle.AddOpener(this);
			api.lifecycle.AddUpdater(this, -1000);

			_api = api;
		}

		public void Open(Api api)
		{
			api._lockLogic.OnMyLockReleased += OnMyLockReleased;
		}

		public void UpdateContent(ContentUpdate update, string lockid, bool createlockhack, UpdateContentOpts opts)
		{
			if (update == null)
			{
				return;
			}
			var c = _api.FindContent(update.id);
			if (c == null)
			{
				return;
			}
			// Content locked by a peer is left untouched and nothing is sent.
			if (c.lockstate.isPeer)
			{
				return;
			}
			update.ApplyTo(_api, c.content, true);

			_api._contentLogic.SynchronizeCaches(c, update);

			// userMetadata is set only for the SendUpdate call and then cleared; the frame record
			// keeps opts.userMetadata separately.
			update.userMetadata = opts.userMetadata;
			_api._contentLogic.SendUpdate(c, update);
			update.userMetadata = null;

			AddFrameUpdate(update, c.notify, opts);

			_api._lockLogic.OnContentUpdated(update, lockid, createlockhack);
			this.UpdateParent(c);
		}

		public void Clear()
		{
			_frameRecords.Clear();
		}

		void AddFrameUpdate(ContentUpdate update, string notify, UpdateContentOpts opts)
		{
			// With no notify target, the space id followed by "{" is used, e.g. space "s1" gives
			// "s1{". If neither exists the record is still kept, but Send skips it.
			if (string.IsNullOrEmpty(notify) && !string.IsNullOrEmpty(_api.spaceid))
			{
				notify = _api.spaceid + "{";
			}
			FrameRecord fr;
			if (!_frameRecords.TryGetValue(update.id, out fr))
			{
				fr = new FrameRecord(notify);
				_frameRecords[update.id] = fr;
			}
			fr.Add(update, opts);
		}

		public void Update()
		{
			if (_frameRecords.Count < 1)
			{
				return;
			}
			if (!_updateInterval.IsElapsed())
			{
				return;
			}
			foreach (var record in _frameRecords)
			{
				record.Value.Send(_api);
			}
			_frameRecords.Clear();
		}

		void UpdateParent(Content c)
		{
			// A missing parent detaches the content, and registers it as an orphan when it names a
			// parent id. A different existing parent takes it as a child instead.
			Content newparent = _api.FindContent(c.parentid);
			if (newparent == null)
			{
				c.RemoveSelf();
				if (!string.IsNullOrEmpty(c.parentid))
				{
					_api._contentLogic.orphans.MissingParent(c);
				}
			}
			else if (newparent != c.parent)
			{
				c.RemoveSelf();
				newparent.AddChild(c);
			}
		}

		void OnMyLockReleased(string contentid)
		{
			_frameRecords.Remove(contentid);
		}

		class FrameRecord
		{
            ContentUpdate update;
            readonly string notify;
            string userMetadata;

            public FrameRecord(string notify)
			{
				this.update = null;
				this.notify = notify;
			}

			public void Add(ContentUpdate upd, UpdateContentOpts opts)
			{
				if (upd == null)
				{
					return;
				}

				if (this.update == null)
				{
					this.update = upd.Clone();
				}
				else
				{
					// Later updates are applied onto the first clone, so one frame carries the
					// accumulated changes; the latest non-empty userMetadata wins.
					upd.ApplyTo(null, this.update, false);
				}

				if (!string.IsNullOrEmpty(opts.userMetadata))
				{
					this.userMetadata = opts.userMetadata;
				}
			}

			public void Send(Api api)
			{
				if (update == null || string.IsNullOrEmpty(notify))
				{
					return;
				}
				try
				{
					// Incremental-edit mode is on only while flattening. The record resets only
					// after a successful publish, but Update clears all records after sending
					// anyway, even if an exception was logged.
					update.SetIncrementalEditsHack(true);
					string data = update.Flatten();
					update.SetIncrementalEditsHack(false);
					if (string.IsNullOrEmpty(data))
					{
						return;
					}
					var meta = new Meta(api.deviceid, "vr", false);
                    meta.userMetadata = userMetadata;
					string sep = "/";
					string notif = Topic.GuardNotify(notify);
					string topic = api._mqtt.topicStart + "content" + sep + notif + sep + "s" + sep + "upd" + sep+ update.id + sep + meta.Encode();
					api._mqtt.PublishString(Qos.Qos0, topic, data, PublishFlags.None);
					update = null;
                    userMetadata = null;
				}
				catch (Exception ex)
				{
                    Api.Logger.LogError("UpdateManager.Send(): " + ex.Message);
				}
			}
		} // FrameRecord
	} // UpdateManager
} // Port
