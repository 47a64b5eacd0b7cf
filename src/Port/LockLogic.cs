/*
 * Tracks content locks in a registry and keeps them in step with the server. Lock and unlock
 * requests go out as commands and mark a record as requested. The server's "[lckr" messages set
 * the reported state, held by this device or by a peer. "[ulckr" messages reset that state and
 * delete the record. Unlocking puts the record's pending content update and metadata in the same
 * command batch, ahead of the unlock. Content creation and updates consult the registry to attach
 * lock state or forward the update.
 */
using Port.Msg;
using Port.Mqtt;

namespace Port
{
    class LockLogic
    {
        readonly Api _api;

        readonly LockRegistry _registry;

        public event ContentAction OnMyLockReleased;

        public LockLogic(Api api)
        {
            _api = api;
            _registry = new LockRegistry(api);

            api.msg.Add<string, string, Meta>("[lckr", OnLockReported);
            api.msg.Add<string, Meta>("[ulckr", OnUnlockReported);
        }

        /// <summary>
        /// Empty ids and ids without a record give an unknown state rather than null.
        /// </summary>
        public LockState GetLockState(string lockid)
        {
            if (string.IsNullOrEmpty(lockid))
            {
                return LockState.NewUnknown();
            }
            var r = _registry.Find(lockid);
            if (r == null)
            {
                return LockState.NewUnknown();
            }
            return r.state;
        }

        public bool IsPeer(string lockid)
        {
            if (string.IsNullOrEmpty(lockid))
            {
                return false;
            }
            var r = _registry.Find(lockid);
            if (r == null)
            {
                return false;
            }
            return r.state.isPeer;
        }

        /// <summary>
        /// Returns the cached state without sending when this device holds a fresh lock or a peer
        /// holds a non-stale one. Every other case, including no record or an unknown report, sends
        /// a lock request and returns the state marked as requested. Empty ids send nothing.
        /// </summary>
        public LockState RequestLock(string id, LockLevel level, bool? force = null)
        {
            if (string.IsNullOrEmpty(id))
            {
                return LockState.NewUnknown();
            }
            var r = _registry.Find(id);
            if (r == null)
            {
                r = _registry.NewRecord(id);
                return SendRequestLock(r, level, force);
            }
            switch (r.reportedValue)
            {
                case LockReported.LockedByMe:
                    if (r.IsFresh())
                    {
                        return r.state;
                    }
                    return SendRequestLock(r, level, force);
                case LockReported.LockedByPeer:
                    if (r.IsStale())
                    {
                        return SendRequestLock(r, level, force);
                    }
                    return r.state;
                default:
                    return SendRequestLock(r, level, force);
            }
        }

        public void RequestUnlock(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            var r = _registry.Find(id);
            if (r == null)
            {
                return;
            }
            // A peer's lock is never released from here. For this device's lock, or any other
            // reported value, the unlock is sent.
            switch (r.reportedValue)
            {
                case LockReported.LockedByMe:
                    SendRequestUnlock(r);
                    break;
                case LockReported.LockedByPeer:
                    break;
                default:
                    SendRequestUnlock(r);
                    break;
            }
        }

        public void OnContentCreated(Content content)
        {
            if (content == null)
            {
                return;
            }
            var r = _registry.Find(content.id);
            if (r == null)
            {
                return;
            }
            content._lockstate = r.state;
        }

        /// <summary>
        /// "[nein]" skips lock handling, and an empty lockid falls back to the update's id. With no
        /// record, only createrecordhack creates one and requests Ownership; the update itself is
        /// not forwarded in that case.
        /// </summary>
        public void OnContentUpdated(ContentUpdate upd, string lockid, bool createrecordhack)
        {
            if (upd == null || lockid == "[nein]")
            {
                return;
            }
            var id = string.IsNullOrEmpty(lockid)? upd.id: lockid;
            var r = _registry.Find(id);
            if (r == null)
            {
                if (!createrecordhack)
                {
                    return;
                }
                r = _registry.NewRecord(id);
                SendRequestLock(r, LockLevel.Ownership);
                return;
            }
            r.OnContentUpdated(upd);
        }

        /// <summary>
        /// Only peer-held records are kept alive; this device's locks and missing records are
        /// ignored.
        /// </summary>
        public void KeepAlive(string contentid)
        {
            var r = _registry.Find(contentid);
            if (r == null)
            {
                return;
            }
            if (r.reportedValue == LockReported.LockedByPeer)
            {
                r.KeepAlive();
            }
        }

        public void OnSetMetadata(string lockid, Metadata md)
        {
            if (md == null)
            {
                return;
            }
            // Content logic receives the metadata even when no lock record exists for the id.
            _api._contentLogic.OnSetMetadata(lockid, md);
            var r = _registry.Find(lockid);
            if (r != null)
            {
                r.OnSetMetadata(md);
            }
        }

        LockState SendRequestLock(LockRegistry.Record record, LockLevel level, bool? force = null)
        {
            if (record == null)
            {
                return LockState.NewUnknown();
            }
            record.SetRequested(LockState.Requested.NewLock(level), _api._contentLogic.registry);
            var cb = new CommandBuilder();
            cb.AddLock(record.id, level, force);
            _api.RunCommands(cb, null);
            return record.state;
        }

        void SendRequestUnlock(LockRegistry.Record record)
        {
            if (record == null)
            {
                return;
            }
            var cb = new CommandBuilder();
            // The pending update and metadata go into the batch ahead of AddRawUnlock, so they
            // precede the unlock. OnMyLockReleased fires only when the state marks the lock as
            // this device's, which lets subscribers such as UpdateManager drop queued frames for
            // that content.
            if (record.update != null)
            {
                cb.AddRawUpdateContent(record.update);
                if(record.state.isMine == true)
                {
                    OnMyLockReleased?.Invoke(record.update.id);
                }
            }
            if (record.metadata != null)
            {
                cb.AddSetMetadataToDatabaseRecord(record.id, record.metadata);
            }
            cb.AddRawUnlock(record.id);
            _api.RunCommands(cb, null);
        }

        void OnLockReported(string contentid, string level, Meta meta)
        {
            var r = _registry.Find(contentid);
            if (r == null)
            {
                // received lock state for a content that doesn't exist on my client yet
                r = _registry.NewRecord(contentid);
            }
            // A report counts as this device's lock only when deviceid is set and equals the
            // reporter's device id; otherwise it belongs to a peer.
            var rep = LockReported.LockedByPeer;
            if(!string.IsNullOrEmpty(_api.deviceid) && _api.deviceid == meta.deviceid)
            {
                rep = LockReported.LockedByMe;
            }
            r.SetReported(new LockState.Reported(rep, Dryer.ToLockLevel(level), meta.deviceid), _api._contentLogic.registry);
        }

        void OnUnlockReported(string contentid, Meta meta)
        {
            var r = _registry.Find(contentid);
            if (r == null)
            {
                // received lock state for a non-existent record
                // clearly out of sync, maybe we were restarted
                return;
            }
            // The unknown report is applied before the record is deleted, so a later RequestLock
            // finds no record and starts a fresh request.
            r.SetReported(new LockState.Reported(LockReported.Unknown, LockLevel.Authority, null), _api._contentLogic.registry);
            _registry.DeleteRecord(contentid);
        }
    }
}
