/*
 * Collects content commands such as create, import, copy, update, delete, lock and metadata as an
 * ordered list of Record objects without running them. Each Add method checks its arguments, may
 * log, and appends one or more records. CommandProcessor later walks the same list front to back,
 * calling each record's Process to feed the Api's content and lock logic and its Render to produce
 * JSON text lines. A record may do only one of the two, and order matters: for example, a create
 * with a lock id is followed by its lock record.
 */
namespace Port {
public class CommandBuilder {
    /// <summary>
    /// Kept in insertion order; Process, Render, Creates and LogCommands all iterate it front to
    /// back.
    /// </summary>
    internal readonly System.Collections.Generic.List<Record> _records = new System.Collections.Generic.List<Record>();
    /// <summary>
    /// Set by AddBeginImport; nothing in this class resets it.
    /// </summary>
    internal bool disableCaches = false;

    public int count { get { return _records.Count; } }
    public string importTag { get; set; }

    /// <summary>
    /// Copies only importTag and carries over no records; a null source gives a plain empty
    /// builder.
    /// </summary>
    public static CommandBuilder CreateFrom(CommandBuilder other) {
        CommandBuilder cb = new CommandBuilder();
        if(other != null) cb.importTag = other.importTag;
        return cb;
    }

    public CommandBuilder() {}

    public string AddCreateContent(ContentUpdate c, string lockid = null) {
        return addGenericCreateContent(c, lockid);
    }

    public string addGenericCreateContent(ContentUpdate c, string lockid = null, bool beginImport = false) {
        // An empty id is filled from Api.staticapi's generator for the update's id type; if there
        // is no static api, or it yields nothing, the request is rejected.
        if(string.IsNullOrEmpty(c.id)) {
            if(Api.staticapi != null) c.id = Api.staticapi.NewContentId(c.IdType());
            if(string.IsNullOrEmpty(c.id))
                throw new System.Exception("AddCreateContent() Bad request (need full or type ID)");
        }
        if(Api.Logger.Accept(Modules.content)) {
            string message = beginImport ? "CommandBuilder.AddBeginImport() id=" : "CommandBuilder.AddCreateContent() id=";
            Api.Logger.Log(message + c.id, Modules.content);
        }

        // The error message includes the id resolved above.
        if(string.IsNullOrEmpty(c.parentid.value))
            throw new System.Exception("AddCreateContent() Bad request (need parent ID, or Strings.Content.ParentidRoot) for " + c.id);

        // This marker parent value passes the check above and then has Ignore() called on it.
        if(c.parentid.value == "[zprid]") c.parentid.Ignore();
        // This lock marker stands for the content's own id, so creating content X with it locks X.
        if(lockid == "[zclz]") lockid = c.id;
        // Resets the update's fault before queuing, so the create starts at Ok.
        c.fault = Fault.Ok;
        _records.Add(new CreateRecord(c, lockid, beginImport));
        // A lock id queues a forced, non-clean ownership lock right after the create, so its line
        // renders after the create line.
        if(!string.IsNullOrEmpty(lockid)) _records.Add(new LockRecord(lockid, LockLevel.Ownership, true, false));
        return c.id;
    }

    /// <summary>
    /// Works like AddCreateContent with no lock, but the record renders under the "bi" tag and this
    /// builder's caches are disabled.
    /// </summary>
    public string AddBeginImport(ContentUpdate c) {
        disableCaches = true;
        return addGenericCreateContent(c, null, true);
    }

    /// <summary>
    /// Closes an import opened by AddBeginImport; processing it leaves the import root's space and
    /// may refetch its children.
    /// </summary>
    public void AddEndImport(string contentid) {
        if(string.IsNullOrEmpty(contentid)) throw new System.Exception("AddEndImport() Bad request (need content ID)");
        _records.Add(new EndImportRecord(contentid));
    }

    public void AddClearImport(string contentid, string importTag) {
        if(string.IsNullOrEmpty(contentid) || string.IsNullOrEmpty(importTag))
            throw new System.Exception("AddClearImport() Bad request");
        _records.Add(new ClearImportRecord(contentid, importTag));
    }

    /// <summary>
    /// The copy record is given no guid, so its rendered line never has a "guid" field.
    /// </summary>
    public void AddCopyContent(string srccontentid, string dstparentid, ContentUpdate update = null) {
        if(string.IsNullOrEmpty(srccontentid) || string.IsNullOrEmpty(dstparentid))
            throw new System.Exception("AddCopyContent() Bad request");
        _records.Add(new CopyRecord(srccontentid, dstparentid, update, null));
    }

    /// <summary>
    /// The queued UpdateRecord is processed but renders no line; user metadata must not contain
    /// commas.
    /// </summary>
    public void AddUpdateContent(ContentUpdate c, string lockid = null, UpdateContentOpts opts = default(UpdateContentOpts)) {
        if(c == null)
            throw new System.Exception("AddUpdateContent() Bad request");
        if(opts.userMetadata != null && opts.userMetadata.Contains(","))
            throw new System.Exception("AddUpdateAtomicContent() opts.metadata can not contain comma");
        if(Api.Logger.Accept(Modules.content)) Api.Logger.Log("CommandBuilder.AddUpdateContent() id=" + c.id, Modules.content);

        _records.Add(new UpdateRecord(c, lockid, opts));
    }

    internal void AddRawUpdateContent(ContentUpdate c, string lockid = null) {
        if(Api.Logger.Accept(Modules.content)) Api.Logger.Log("CommandBuilder.AddRawUpdateContent() id=" + c.id, Modules.content);
        _records.Add(new RawUpdateRecord(c, lockid));
    }

    /// <summary>
    /// The lock id defaults to the content id, and the marker "[nein]" clears it so no "a" header
    /// line is rendered. For example, content X with no lockid gives blockid X.
    /// </summary>
    public void AddUpdateAtomicContent(ContentUpdate c, string lockid = null, UpdateContentOpts opts = default(UpdateContentOpts)) {
        if(c == null)
            throw new System.Exception("AddUpdateAtomicContent() Bad request");
        if(opts.userMetadata != null && opts.userMetadata.Contains(","))
            throw new System.Exception("AddUpdateAtomicContent() opts.metadata can not contain comma");
        if(Api.Logger.Accept(Modules.content)) Api.Logger.Log("CommandBuilder.AddUpdateAtomicContent() id=" + c.id, Modules.content);

        string blockid = lockid;
        if(string.IsNullOrEmpty(blockid)) blockid = c.id;
        if(blockid == "[nein]") blockid = null;

        _records.Add(new AtomicUpdateRecord(c, blockid, opts));
    }

    /// <summary>
    /// The id is not checked here, so an empty id is queued as is.
    /// </summary>
    public void AddDeleteContent(string contentid) {
        if(Api.Logger.Accept(Modules.content)) Api.Logger.Log("CommandBuilder.AddDeleteContent() id=" + contentid, Modules.content);
        _records.Add(new DeleteRecord(contentid));
    }

    public void AddUndeleteContent(string contentid) {
        if(Api.Logger.Accept(Modules.content)) Api.Logger.Log("CommandBuilder.AddUndeleteContent() id=" + contentid, Modules.content);
        _records.Add(new UndeleteRecord(contentid));
    }

    /// <summary>
    /// A null force counts as false, and public callers can never set the clean flag.
    /// </summary>
    public void AddLock(string lockid, LockLevel level, bool? _force = null) {
        var force = false;
        if(_force.HasValue) force = _force.Value;
        AddLock(lockid, level, force, false);
    }

    void AddLock(string lockid, LockLevel level, bool force, bool clean) {
        _records.Add(new LockRecord(lockid, level, force, clean));
    }

    public void AddUnlock(string lockid) {
        _records.Add(new RawUnlockRecord(lockid));
    }

    /// <summary>
    /// Processing always passes the metadata to the lock logic; a database metadata line is
    /// rendered only when atomic is true.
    /// </summary>
    public void AddSetMetadata(string id, Metadata md, bool atomic) {
        if(!ValidMetadataHolder(id)) throw new System.Exception("AddSetMetadata() Can only set metadata on full content paths");
        if(md == null || md.Count < 1)
            throw new System.Exception("AddSetMetadata() Bad request");
        _records.Add(new SetMetadataRecord(id, md, atomic));
    }

    internal void AddSetMetadataToDatabaseRecord(string id, Metadata md) {
        _records.Add(new SetMetadataToDatabaseRecord(id, md));
    }

    /// <summary>
    /// Accepts ids starting with "a.", or starting with "p." and containing an underscore. For
    /// example, "p.x_y" passes, while "p.x" and "c.x" fail.
    /// </summary>
    static bool ValidMetadataHolder(string id) {
        if(string.IsNullOrEmpty(id)) return false;
        if(id.StartsWith("a.")) return true;
        if(id.StartsWith("p.") && id.Contains("_")) return true;
        return false;
    }

    internal void AddRawUnlock(string lockid) {
        _records.Add(new RawUnlockRecord(lockid));
    }

    /// <summary>
    /// Returns the updates of all create records, begin-import ones included, in queue order.
    /// </summary>
    internal System.Collections.Generic.List<ContentUpdate> Creates() {
        System.Collections.Generic.List<ContentUpdate> updates = new System.Collections.Generic.List<ContentUpdate>();
        foreach(Record r in _records) {
            CreateRecord cr = r as CreateRecord;
            if(cr != null) updates.Add(cr.update);
        }
        return updates;
    }

    /// <summary>
    /// Renders with Api.staticapi, which atomic update records call into while rendering, so it
    /// must be set when they are queued.
    /// </summary>
    public void LogCommands() {
        System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
        foreach(Record r in _records) r.Render(Api.staticapi, lines);
        foreach(string line in lines) Api.Logger.Log(line);
    }

    /// <summary>
    /// Process feeds the command to the Api's logic; Render appends zero or more JSON lines to
    /// output.
    /// </summary>
    internal abstract class Record {
        public abstract void Process(Api api, Processing processing);
        public abstract void Render(Api api, System.Collections.Generic.List<string> output);
    }

    /// <summary>
    /// Only renders the {"a":{"wid":lockid}} header line, and nothing for a null lock id;
    /// processing does nothing.
    /// </summary>
    internal class AtomicRecord : Record {
        public readonly string lockid;

        internal AtomicRecord(string lockid) {
            this.lockid = lockid;
        }

        public override void Process(Api api, Processing processing) {}

        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            if(lockid != null) {
                SimpleJSON.JSONNode n = new SimpleJSON.JSONClass();
                SimpleJSON.JSONNode n2 = new SimpleJSON.JSONClass();
                n2["wid"] = lockid;
                n["a"] = n2;
                output.Add(n.ToJSON(0));
            }
        }
    }

    /// <summary>
    /// Skipped entirely, in both processing and rendering, when the lock logic reports the lock id
    /// as a peer.
    /// </summary>
    internal class AtomicUpdateRecord : Record {
        public readonly ContentUpdate update;
        public readonly string lockid;
        readonly UpdateContentOpts opts;

        internal AtomicUpdateRecord(ContentUpdate update, string lockid, UpdateContentOpts opts) {
            this.update = update;
            this.lockid = lockid;
            this.opts = opts;
        }

        /// <summary>
        /// Passes false as the third argument, where UpdateRecord passes true.
        /// </summary>
        public override void Process(Api api, Processing processing) {
            if(api._lockLogic.IsPeer(lockid)) return;
            api._contentLogic.UpdateContent(update, lockid, false, opts);
        }

        /// <summary>
        /// Emits an "a" header line when there is a lock id, then the update as a "uc" line, so one
        /// record can add two lines.
        /// </summary>
        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            if(api._lockLogic.IsPeer(lockid)) return;
            if(!string.IsNullOrEmpty(lockid)) new AtomicRecord(lockid).Render(api, output);
            new RawUpdateRecord(update, lockid).Render(api, output);
        }
    }

    internal class CreateRecord : Record {
        public readonly ContentUpdate update;
        public readonly string lockid;
        public readonly bool beginImport;

        internal CreateRecord(ContentUpdate update, string lockid, bool beginImport) {
            this.update = update;
            this.lockid = lockid;
            this.beginImport = beginImport;
        }

        /// <summary>
        /// Reports the create to the content logic, then records a create metric keyed by the id.
        /// </summary>
        public override void Process(Api api, Processing processing) {
            api._contentLogic.OnContentCreated(update, true, ContentReceiveRules.None);
            processing.Metric("createcontent_", update.id);
        }

        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            // Begin-import creates render the same body under "bi" instead of "pc".
            string jsonTag = "pc";
            if(beginImport) jsonTag = "bi";

            SimpleJSON.JSONNode n = new SimpleJSON.JSONClass();
            SimpleJSON.JSONNode n2 = update.SerializeToJson();
            n[jsonTag] = n2;
            output.Add(n.ToJSON(0));
        }
    }

    internal class EndImportRecord : Record {
        public readonly string contentid;

        internal EndImportRecord(string contentid) {
            this.contentid = contentid;
        }

        /// <summary>
        /// Does nothing when the content is not found. Content whose id starts with "s." is only
        /// left; for any other content the fault is also set to None and a fetch of its children is
        /// queued on the edit work thread.
        /// </summary>
        public override void Process(Api api, Processing processing) {
            Content importRoot = api.FindContent(contentid);
            if(importRoot != null) {
                api._contentLogic.OnLeaveSpace(importRoot);
                if(!importRoot.id.StartsWith("s.")) {
                    importRoot.SetFault(Fault.None, true);
                    api.RunWork(new Port.Rest.GetContentChildren(api, null, contentid, api._contentLogic.childrenChannel, false, null) { channels = Work.Thread.Edit });
                }
            }
        }

        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            SimpleJSON.JSONNode n = new SimpleJSON.JSONClass();
            SimpleJSON.JSONNode n2 = new SimpleJSON.JSONClass();
            n2["wid"] = contentid;
            n["ei"] = n2;
            output.Add(n.ToJSON(0));
        }
    }

    /// <summary>
    /// Only rendered, as a "ci" line with the id and import tag; processing does nothing.
    /// </summary>
    internal class ClearImportRecord : Record {
        public readonly string contentid;
        public readonly string importTag;

        internal ClearImportRecord(string contentid, string importTag) {
            this.contentid = contentid;
            this.importTag = importTag;
        }

        public override void Process(Api api, Processing processing) {}

        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            SimpleJSON.JSONNode n = new SimpleJSON.JSONClass();
            SimpleJSON.JSONNode n2 = new SimpleJSON.JSONClass();
            n2["wid"] = contentid;
            n2["wimporttag"] = importTag;
            n["ci"] = n2;
            output.Add(n.ToJSON(0));
        }
    }

    internal class CopyRecord : Record {
        readonly string srccontentid;
        readonly string dstparentid;
        readonly ContentUpdate update;
        readonly string guid;

        internal CopyRecord(string srccontentid, string dstparentid, ContentUpdate update, string guid) {
            this.srccontentid = srccontentid;
            this.dstparentid = dstparentid;
            this.update = update;
            this.guid = guid;
        }

        /// <summary>
        /// Processing only records a metric; the copy itself exists only as the rendered "cc" line.
        /// </summary>
        public override void Process(Api api, Processing processing) {
            processing.Metric("copycontent_", srccontentid);
        }

        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            SimpleJSON.JSONNode n = new SimpleJSON.JSONClass();
            SimpleJSON.JSONNode n2 = new SimpleJSON.JSONClass();
            n2["src"] = srccontentid;
            n2["dst"] = dstparentid;
            if(update != null) n2["content"] = update.SerializeToJson();
            if(!string.IsNullOrEmpty(guid)) n2["guid"] = guid;
            n["cc"] = n2;
            output.Add(n.ToJSON(0));
        }
    }

    internal class DeleteRecord : Record {
        public readonly string contentid;

        internal DeleteRecord(string contentid) {
            this.contentid = contentid;
        }

        /// <summary>
        /// Passes true for both flags to the content logic before recording the metric.
        /// </summary>
        public override void Process(Api api, Processing processing) {
            api._contentLogic.OnContentDeleted(contentid, true, true);
            processing.Metric("deletecontent_", contentid);
        }

        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            SimpleJSON.JSONNode n = new SimpleJSON.JSONClass();
            SimpleJSON.JSONNode n2 = new SimpleJSON.JSONClass();
            n2["wid"] = contentid;
            n["dc"] = n2;
            output.Add(n.ToJSON(0));
        }
    }

    internal class LockRecord : Record {
        public readonly string lockid;
        public readonly LockLevel level;
        public readonly bool force;
        public readonly bool clean;

        internal LockRecord(string lockid, LockLevel level, bool force, bool clean) {
            this.lockid = lockid;
            this.level = level;
            this.force = force;
            this.clean = clean;
        }

        public override void Process(Api api, Processing processing) {}

        /// <summary>
        /// Flags are appended to the key. For example, force true and clean false renders
        /// {"l;force":{"wid":lockid,"level":...}}, with the level converted by Dryer.FromLockLevel.
        /// </summary>
        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            string jsonTag = "l";
            if(force) jsonTag += ";" + "force";
            if(clean) jsonTag += ";" + "clean";
            SimpleJSON.JSONNode n = new SimpleJSON.JSONClass();
            SimpleJSON.JSONNode n2 = new SimpleJSON.JSONClass();
            n2["wid"] = lockid;
            n2["level"] = Dryer.FromLockLevel(level);
            n[jsonTag] = n2;
            output.Add(n.ToJSON(0));
        }
    }

    /// <summary>
    /// Used by both AddUnlock and AddRawUnlock; it renders a "ul" line and processing does nothing.
    /// </summary>
    internal class RawUnlockRecord : Record {
        public readonly string lockid;

        internal RawUnlockRecord(string lockid) {
            this.lockid = lockid;
        }

        public override void Process(Api api, Processing processing) {}

        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            SimpleJSON.JSONNode n = new SimpleJSON.JSONClass();
            SimpleJSON.JSONNode n2 = new SimpleJSON.JSONClass();
            n2["wid"] = lockid;
            n["ul"] = n2;
            output.Add(n.ToJSON(0));
        }
    }

    /// <summary>
    /// Renders the update as a "uc" line. It is queued directly by AddRawUpdateContent and is also
    /// reused inside AtomicUpdateRecord's rendering.
    /// </summary>
    internal class RawUpdateRecord : Record {
        public readonly ContentUpdate update;
        public readonly string lockid;

        internal RawUpdateRecord(ContentUpdate update, string lockid) {
            this.update = update;
            this.lockid = lockid;
        }

        public override void Process(Api api, Processing processing) {}

        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            SimpleJSON.JSONNode n = new SimpleJSON.JSONClass();
            SimpleJSON.JSONNode n2 = update.SerializeToJson();
            n["uc"] = n2;
            output.Add(n.ToJSON(0));
        }
    }

    internal class UndeleteRecord : Record {
        public readonly string contentid;

        internal UndeleteRecord(string contentid) {
            this.contentid = contentid;
        }

        public override void Process(Api api, Processing processing) {
            api._contentLogic.OnContentUndeleted(contentid);
            processing.Metric("undeletecontent_", contentid);
        }

        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            SimpleJSON.JSONNode n = new SimpleJSON.JSONClass();
            SimpleJSON.JSONNode n2 = new SimpleJSON.JSONClass();
            n2["wid"] = contentid;
            n["udc"] = n2;
            output.Add(n.ToJSON(0));
        }
    }

    internal class UnlockRecord : Record {
        public readonly string lockid;

        internal UnlockRecord(string lockid) {
            this.lockid = lockid;
        }

        public override void Process(Api api, Processing processing) {}

        public override void Render(Api api, System.Collections.Generic.List<string> output) {}
    }

    /// <summary>
    /// Processing applies the update with the third argument set to true; it renders no line.
    /// </summary>
    internal class UpdateRecord : Record {
        public readonly ContentUpdate update;
        public readonly string lockid;
        public readonly UpdateContentOpts opts;

        internal UpdateRecord(ContentUpdate update, string lockid, UpdateContentOpts opts) {
            this.update = update;
            this.lockid = lockid;
            this.opts = opts;
        }

        public override void Process(Api api, Processing processing) {
            api._contentLogic.UpdateContent(update, lockid, true, opts);
        }

        public override void Render(Api api, System.Collections.Generic.List<string> output) {}
    }

    /// <summary>
    /// Always processed into the lock logic, and rendered only when atomic, through
    /// SetMetadataToDatabaseRecord.
    /// </summary>
    internal class SetMetadataRecord : Record {
        public readonly string id;
        public readonly Metadata metadata;
        readonly bool atomic;

        internal SetMetadataRecord(string id, Metadata md, bool atomic) {
            this.id = id;
            this.metadata = md;
            this.atomic = atomic;
        }

        public override void Process(Api api, Processing processing) {
            api._lockLogic.OnSetMetadata(id, metadata);
        }

        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            if(!atomic) return;
            new SetMetadataToDatabaseRecord(id, metadata).Render(api, output);
        }
    }

    /// <summary>
    /// Renders {"md":{"adds":{id:{key:value,...}}}}; with null or empty metadata the line is just
    /// {"md":{}}. Processing does nothing.
    /// </summary>
    internal class SetMetadataToDatabaseRecord : Record {
        public readonly string id;
        public readonly Metadata metadata;

        internal SetMetadataToDatabaseRecord(string id, Metadata md) {
            this.id = id;
            this.metadata = md;
        }

        public override void Process(Api api, Processing processing) {}

        public override void Render(Api api, System.Collections.Generic.List<string> output) {
            SimpleJSON.JSONNode root = new SimpleJSON.JSONClass();
            SimpleJSON.JSONNode body = new SimpleJSON.JSONClass();
            if(metadata != null && metadata.Count > 0) {
                SimpleJSON.JSONNode adds = new SimpleJSON.JSONClass();
                SimpleJSON.JSONNode m = new SimpleJSON.JSONClass();
                foreach(System.Collections.Generic.KeyValuePair<string, string> kv in metadata) {
                    m[kv.Key] = kv.Value;
                }
                adds[id] = m;
                body["adds"] = adds;
            }
            root["md"] = body;
            output.Add(root.ToJSON(0));
        }
    }
}
}
