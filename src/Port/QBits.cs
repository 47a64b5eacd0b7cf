/*
 * Holds ContentUpdate, a set of optional field changes (each an UpdateValue with set, remove or
 * ignore states), plus Document, a tree of keyed string values, and two small value holders. A
 * ContentUpdate carries two reference lists: _refs, the refs it currently has, and updateRefs, the
 * pending ref edits. DeserializeFromJson fills fields and pending edits from "w"-prefixed keys.
 * Merge folds one update's pending changes into another. ApplyTo turns them into concrete fields
 * and refs on a destination. SerializeToJson writes the set fields and pending refs back out,
 * listing removed refs under ".del". Document records are walked by Trail key paths, and Document
 * converts to and from SimpleJSON and Newtonsoft JObject trees.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Port.Parse;

namespace Port {

public class ContentUpdate {

	/// <summary>
	/// Shared by SerializeToJson and DeserializeFromJson so the weight field is written and read
	/// under the same key.
	/// </summary>
	internal const string WeightKey = "weight";

	public string id;

	public UpdateValue<string> name;
	public UpdateValue<float> weight;
	public UpdateValue<bool> linked;
	public UpdateValue<string> notify;
	public UpdateValue<string> sub;
	public UpdateValue<string> ownerid;
	public UpdateValue<string> parentid;
	public UpdateValue<string> srcid;
	public UpdateValue<Fault> fault;

	/// <summary>
	/// Read only through childCount and childCountIsSet; it is filled from "wcc" on deserialize and
	/// copied by Merge and ApplyTo, but SerializeToJson never writes it.
	/// </summary>
	UpdateValue<int> _childCount;

	/// <summary>
	/// Read from "wteam" only when id starts with "s.", and never written by SerializeToJson.
	/// </summary>
	internal UpdateValue<string> teamid;

	/// <summary>
	/// One shared empty list behind a read-only wrapper, so refs never returns null; nothing in
	/// this class adds to it.
	/// </summary>
	private static readonly List<Ref> emptyRefs 			= new List<Ref>();
	private static readonly IList<Ref> emptyReadRefs 		= emptyRefs.AsReadOnly();

	/// <summary>
	/// updateRefs queues ref edits to send or apply, while _refs holds the refs already in effect;
	/// either may be null until a helper creates it.
	/// </summary>
	internal List<UpdateValue<RefUpdate>> 	updateRefs;
	internal List<Ref> 						_refs;

	public bool hasSrcid {
		get { return srcid.isSet && !string.IsNullOrEmpty(srcid.value); }
	}

	public int childCount { get{ return _childCount.value; } }
	public bool childCountIsSet { get { return _childCount.isSet; } }

	public DateTime dateCreated { get; private set; }

	public string userMetadata { get; internal set; }

	/// <summary>
	/// AsReadOnly gives a view over the live list, so later edits to _refs show through it; each
	/// call allocates a new wrapper.
	/// </summary>
	public IList<Ref> refs {
		get {
			if (_refs != null) {
				var ro = _refs.AsReadOnly();
				return ro;
			}
			return emptyReadRefs;
		}
	}

	internal virtual void SetIncrementalEditsHack(bool on) {}

	/// <summary>
	/// The base class has no concrete form, so IdType, which calls this with a null api, throws on
	/// a plain ContentUpdate.
	/// </summary>
	internal virtual Content AsContent(Api api){
		throw new Exception("ContentUpdate subclass must implement AsContent() for " + id);
	}

	public virtual ContentUpdate Clone() {
		return new ContentUpdate(this);
	}

	public virtual ContentUpdate CloneEmpty() {
		return new ContentUpdate();
	}

	/// <summary>
	/// Starts true and is replaced from "wrights" by SetRights during deserialization.
	/// </summary>
	internal bool editable = true;

	public ContentUpdate() {}

	public ContentUpdate(string id) {
		this.id = id;
	}

	/// <summary>
	/// Field states are copied by assignment, and refs are cloned one by one through SetRefs.
	/// BuildUpdateRefs then rebuilds updateRefs from those refs, so queued removals in
	/// that.updateRefs do not reach the copy.
	/// </summary>
	public ContentUpdate(ContentUpdate that) {
		id = that.id;

		editable = that.editable;

		name = that.name;
		linked = that.linked;
		weight = that.weight;
		notify = that.notify;
		sub = that.sub;
		ownerid = that.ownerid;
		parentid = that.parentid;
		srcid = that.srcid;
		fault = that.fault;
		teamid = that.teamid;

		_childCount = that._childCount;
		dateCreated = that.dateCreated;

		SetRefs(that._refs);
		BuildUpdateRefs();
	}

	internal void ReportRefs() {
		Api.Logger.Log("Report Refs");
		if(_refs == null) {
			Api.Logger.Log("\trefs are null");
		} else {
			Api.Logger.Log("\trefs size " + _refs.Count);
			foreach(var r in _refs) {
				Api.Logger.Log("\t\tref " + r.name + " wref " + r.wref);
			}
		}
		if(updateRefs == null) {
			Api.Logger.Log("\tupdateRefs are null");
		} else {
			Api.Logger.Log("\tupdateRefs size " + updateRefs.Count);
			foreach(var ur in updateRefs) {
				Api.Logger.Log("\t\tupdateRef " + ur.value.name + " wref " + ur.value.wref + " action " + ur.action);
			}
		}
	}

	/// <summary>
	/// Builds a full Content from this update just to ask its id type, passing no Api.
	/// </summary>
	public string IdType() {
		var content 		= AsContent(null);
		return content.IdType();
	}

	/// <summary>
	/// Resets field states and the child count to 0 and empties _refs in place. It leaves
	/// updateRefs and editable untouched.
	/// </summary>
	internal virtual void Clear() {
		id = null;

		name.Ignore();
		linked.Ignore();
		weight.Ignore();
		notify.Ignore();
		sub.Ignore();
		ownerid.Ignore();
		parentid.Ignore();
		srcid.Ignore();
		fault.Ignore();
		teamid.Ignore();

		_childCount.Ignore();
		_childCount.value = 0;
		dateCreated = default(DateTime);

		if(_refs != null && _refs.Count > 0) {
			_refs.Clear();
		}
	}

	/// <summary>
	/// Points every held ref's wref at the current id, so call it after id has been reassigned.
	/// </summary>
	internal void ContentIdChanged() {
		if(_refs == null) {
			return;
		}
		foreach(var r in _refs) {
			r.wref = id;
		}
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
	internal bool NeedsFault() {
		// True when the stored fault value equals Fault.None, whatever the fault field's update
		// state is.
		return fault.value == Fault.None;
	}

	/// <summary>
	/// Linear scan that returns the first ref with a matching name, or null when there is no list
	/// or no match.
	/// </summary>
	public Ref FindRef(string name) {
		if(_refs == null) {
			return null;
		}
		foreach(var r in _refs) {
			if(r.name == name) {
				return r;
			}
		}
		return null;
	}

	public string FindRefSrcid(string name) {
		var _ref = FindRef(name);
		return _ref != null? _ref.wref : null;
	}

	public void SetRef(Ref r) {
		if(r == null) {
			return;
		}
		SetRef(new RefUpdate(r));
	}

	/// <summary>
	/// Replaces any pending edit of the same name with a set entry. RemoveUpdateRef creates
	/// updateRefs when it is null, which is what makes the Add below safe. An empty name throws.
	/// </summary>
	public void SetRef(RefUpdate r) {
		if(r == null) {
			return;
		}
		if(string.IsNullOrEmpty(r.name)) {
			throw new Exception("Bad request");
		}
		RemoveUpdateRef(r.name);
		var uv 	= new UpdateValue<RefUpdate>(); 
		uv.Set(r);
		updateRefs.Add(uv);
	}

	/// <summary>
	/// Drops the ref locally and queues a remove entry. SerializeToJson lists that entry under
	/// ".del", and ApplyRefsTo removes the ref from the destination.
	/// </summary>
	public void DeleteRef(string name) {
		if(string.IsNullOrEmpty(name)) {
			throw new Exception("Bad request");
		}
		RemoveRawRef(name);
		RemoveUpdateRef(name);
		var uv 	= new UpdateValue<RefUpdate>(); 
		uv.Remove(new RefUpdate(name));
		updateRefs.Add(uv);
	}

	/// <summary>
	/// Unlike DeleteRef, no remove entry is queued, so the removal stays local and is never sent or
	/// applied elsewhere.
	/// </summary>
	internal void ClearRef(string name) {
		if(string.IsNullOrEmpty(name)) {
			throw new Exception("Bad request");
		}
		RemoveRawRef(name);
		RemoveUpdateRef(name);
	}

	protected RefUpdate FindRefUpdate(string name) {
		if(updateRefs == null) {
			return null;
		}
		foreach(var ur in updateRefs) {
			if(ur.value != null && ur.value.name == name) {
				return ur.value;
			}
		}
		return null;
	}

	/// <summary>
	/// Only the first match is removed. Returning right after Remove avoids continuing a foreach
	/// over a list that has just changed, which would throw.
	/// </summary>
	private bool RemoveUpdateRef(string name, bool makelist=true) {
		if(updateRefs == null && makelist) {
			updateRefs = new List<UpdateValue<RefUpdate>>();
		}
		if(updateRefs == null) {
			return false;
		}
		foreach(var ur in updateRefs) {
			if(ur.value != null && ur.value.name == name) {
				updateRefs.Remove(ur);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Passing makelist true to RemoveRawRef guarantees _refs exists before the Add.
	/// </summary>
	internal void SetRawRef (Ref r) {
		if(r == null) {
			return;
		}
		if(string.IsNullOrEmpty(r.name)) {
			throw new Exception("Bad request");
		}
		RemoveRawRef(r.name, true);
		_refs.Add(r);
	}

	/// <summary>
	/// By default this does not create _refs, unlike RemoveUpdateRef; a null list simply reports
	/// false.
	/// </summary>
	protected bool RemoveRawRef(string name, bool makelist = false) {
		if(_refs == null && makelist) {
			_refs = new List<Ref>();
		}
		if(_refs == null) {
			return false;
		}
		foreach(var r in _refs) {
			if(r.name == name) {
				_refs.Remove(r);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// A null or empty source leaves _refs null rather than empty. Otherwise each ref is cloned, so
	/// edits here do not touch the source's refs.
	/// </summary>
	internal void SetRefs(IList<Ref> src) {
		_refs = null;
		if(src == null || src.Count < 1) {
			return;
		}
		_refs = new List<Ref>();
		foreach(var r in src) {
			_refs.Add(r.Clone());
		}
	}

	/// <summary>
	/// Rebuilds the pending list with one entry per held ref, leaving it null when there are no
	/// refs.
	/// </summary>
	void BuildUpdateRefs() {
		updateRefs = null;
		if(_refs == null || _refs.Count < 1) {
			return;
		}

		updateRefs = new List<UpdateValue<RefUpdate>>();
		foreach(var r in _refs) {
			updateRefs.Add(new RefUpdate(r));
		}
	}

	public Ref FindRefByTag (string tag) {
		if(_refs == null) {
			return null;
		}
		foreach(var r in _refs) {
			if(r.tag == tag) {
				return r;
			}
		}
		return null;
	}

	/// <summary>
	/// Copies every field whose state is not ignore, so a remove state propagates as well as a set.
	/// Each non-ignored ref edit replaces a same-named pending edit in dst; RemoveUpdateRef creates
	/// dst.updateRefs first so the Add cannot hit null.
	/// </summary>
	internal virtual void Merge(ContentUpdate dst) {
		if(dst == null) {
			return;
		}
		if(name.isNotIgnore) 	{ dst.name = name; }
		if(weight.isNotIgnore) 	{ dst.weight = weight; }
		if(linked.isNotIgnore) 	{ dst.linked = linked; }
		if(notify.isNotIgnore) 	{ dst.notify = notify; }
		if(sub.isNotIgnore) 	{ dst.sub = sub; }
		if(ownerid.isNotIgnore) { dst.ownerid = ownerid; }
		if(parentid.isNotIgnore){ dst.parentid = parentid; }
		if(srcid.isNotIgnore) 	{ dst.srcid = srcid; }
		if(fault.isNotIgnore) 	{ dst.fault = fault; }
		if(teamid.isNotIgnore)  { dst.teamid = teamid; }
		if(_childCount.isNotIgnore) { dst._childCount = _childCount; }

		if(updateRefs != null) {
			foreach(var r in updateRefs) {
				if(r.isNotIgnore && r.value != null) {
					dst.RemoveUpdateRef(r.value.name);
					dst.updateRefs.Add(r);
				}
			}
		}
	}

	/// <summary>
	/// Only fields with a value are copied, unlike Merge's ignore test. dateCreated is always
	/// copied, even when it is the default.
	/// </summary>
	internal virtual void ApplyTo(Api api, ContentUpdate dst, bool addToMe=false) {
		if(dst == null) {
			return;
		}
		if(name.hasValue) 		{ dst.name = name; }
		if(weight.hasValue) 	{ dst.weight = weight; }
		if(linked.hasValue) 	{ dst.linked = linked; }
		if(notify.hasValue) 	{ dst.notify = notify; }
		if(sub.hasValue) 		{ dst.sub = sub; }
		if(ownerid.hasValue) 	{ dst.ownerid = ownerid; }
		if(parentid.hasValue) 	{ dst.parentid = parentid; }
		if(srcid.hasValue) 		{ dst.srcid = srcid; }
		if(fault.hasValue) 		{ dst.fault = fault; }
		if(teamid.hasValue)     { dst.teamid = teamid; }
		if(_childCount.hasValue){ dst._childCount = _childCount; }

		dst.dateCreated = dateCreated;

		ApplyRefsTo(api, dst, addToMe);
	}

	/// <summary>
	/// Does nothing without an api, a dst or any pending edits. A set entry becomes a new Ref on
	/// dst, replacing any ref with the same name. With addToMe, that same Ref object is also added
	/// to this update's _refs when it has no ref of that name, so both lists then share the
	/// instance.
	/// </summary>
	internal void ApplyRefsTo(Api api, ContentUpdate dst, bool addToMe=false) {
		if(api == null || dst == null || updateRefs == null || updateRefs.Count < 1) {
			return;
		}
		if(dst._refs == null) {
			dst._refs = new List<Ref>();
		}
		foreach(var ur in updateRefs) {
			if(ur.isSet) {
				var r = new Ref(ur.value);
				dst.SetRawRef(r);
				if(addToMe && FindRef(ur.value.name) == null) {
					if(_refs == null) {
						_refs = new List<Ref>();
					}
					_refs.Add(r);
				}
			} else if(ur.isRemove && ur.value != null && !string.IsNullOrEmpty(ur.value.name)) {
				// Skipped when applying to itself: RemoveUpdateRef would change updateRefs while
				// this loop enumerates it, which throws.
				if(dst != this) {
					dst.RemoveRawRef(ur.value.name);
					dst.RemoveUpdateRef(ur.value.name);
				}
			}
		}
	}

	/// <summary>
	/// Replaces _refs with one Ref per pending entry without checking entry states. When there are
	/// no pending entries, _refs is left as it was.
	/// </summary>
	internal void RefsFromUpdates() {
		if(updateRefs == null || updateRefs.Count < 1) {
			return;
		}
		_refs = new List<Ref>();
		foreach(var ur in updateRefs) {
			_refs.Add(new Ref(ur.value));
		}
	}

	/// <summary>
	/// Serializes to compact JSON text with no indentation.
	/// </summary>
	public string Flatten() {
		return SerializeToJson().ToJSON(0);
	}

	/// <summary>
	/// Parse or read errors are swallowed, so fields read before a failure stay set and the rest
	/// keep their old values.
	/// </summary>
	public void Unflatten(string data) {
		try {
			this.DeserializeFromJson(SimpleJSON.JSON.Parse(data));
		} catch(Exception) {
		}
	}

	/// <summary>
	/// Only fields in the set state are written, and ownerid, fault, teamid and the child count are
	/// never written. A srcid that begins with a quote character is rejected before anything is
	/// built.
	/// </summary>
	public virtual SimpleJSON.JSONNode SerializeToJson() {
		var n = new SimpleJSON.JSONClass();

		if(srcid.isSet && !string.IsNullOrEmpty(srcid.value) && srcid.value.StartsWith("\"")) {
			throw new Exception("Invalid srcid: " + srcid.value);
		}
		if(!string.IsNullOrEmpty(id)) {
			n["wid"] = 	id;
		}
		if(name.isSet) 			{ n["wname"] = 				name.value; }
		if(weight.isSet) 		{ n[WeightKey].AsFloat = 	weight.value; }
		if(linked.isSet) 		{ n["wlinked"] = 			SetBool(linked.value); }
		if(notify.isSet) 		{ n["wnotify"] = 			notify.value; }
		if(sub.isSet) 			{ n["wsub"] = 				sub.value; }
		if(parentid.isSet) 		{ n["wparent"] = 			parentid.value; }
		if(srcid.isSet) 		{ n["wsrc"] = 				srcid.value; }

		SerializeRefs(updateRefs, n);

		// Queued removals are joined with commas; for example, removals named a and b give ".del"
		// = "wref-a,wref-b". The builder is taken from the cache only when the first removal
		// appears.
		StringBuilder sb = null;
		if(updateRefs != null) {
			foreach(var ur in updateRefs) {
				if(ur.isRemove && ur.value != null) {
					if(sb == null) {
						sb = StringBuilderCache.Acquire();
					} else { 
						sb.Append(",");
					}
					sb.Append("wref-" + ur.value.name);
				}
			}
		}
		if(sb != null) {
			var str = StringBuilderCache.GetStringAndRelease(sb);
			n[".del"] = str;
		}

		return n;
	}

	/// <summary>
	/// Writes each set entry as its own JSON object under "wref-" plus its name; entries that
	/// serialize to null are skipped.
	/// </summary>
	static void SerializeRefs<T>(List<UpdateValue<T>> list, SimpleJSON.JSONNode node) where T : IJsonSerializer, INameable {
		if(node == null) {
			return;
		}
		if(list == null || list.Count < 1) {
			return;
		}
		foreach(var r in list) {
			if(r.isSet && r.value != null) {
				var jsn = r.value.SerializeToJson();
				if(jsn != null) {
					node["wref-" + r.value.GetName()] = jsn;
				}
			}
		}
	}

	/// <summary>
	/// Only keys present in the node change state, so absent keys keep their prior values. Pending
	/// ref edits are cleared before the "wref-" keys are read, so the incoming ones replace them.
	/// The teamid check relies on id having been read first.
	/// </summary>
	public virtual void DeserializeFromJson(SimpleJSON.JSONNode n){
		SimpleJSON.JSONNode node = null;

		if((node = n["wid"]) != null) 			{ id = node; }
		if((node = n["wname"]) != null) 		{ name.Set(node); }
		if((node = n[WeightKey]) != null) 		{ weight.Set(node.AsFloat); }
		if((node = n["wlinked"]) != null) 		{ linked.Set(GetBool(node)); }
		if((node = n["wnotify"]) != null) 		{ notify.Set(node); }
		if((node = n["wsub"]) != null) 			{ sub.Set(node); }
		if((node = n["wparent"]) != null) 		{ parentid.Set(node); }
		if((node = n["wsrc"]) != null) 			{ srcid.Set(node); }
		if((node = n["wrights"]) != null) 		{ SetRights(node);}
		if((node = n["wcc"]) != null) 			{ _childCount.Set(node.AsInt); }
		if((node = n["wcreated"]) != null) 		{ dateCreated = ReadWCreated(node); }
		if(updateRefs != null && updateRefs.Count > 0) {
			updateRefs.Clear();
		}
		DeserializeRefsFromJson(n);
		if(!string.IsNullOrEmpty(id) && id.StartsWith("s.")) {
			if((node = n["wteam"]) != null) 	{ teamid.Set(node); }
		}
	}

	/// <summary>
	/// The account is editable only when the rights text contains a "w"; null gives false.
	/// </summary>
	void SetRights(string rights) {
		editable = rights != null && rights.Contains("w");
	}

	/// <summary>
	/// Only plain value nodes are parsed. Other node kinds and unparsable text give
	/// default(DateTime). DateTime.TryParse reads the text with the current culture.
	/// </summary>
	DateTime ReadWCreated(SimpleJSON.JSONNode n) {
		if(n == null) {
			return default(DateTime);
		}
		DateTime t;
		if(n.Tag == SimpleJSON.JSONBinaryTag.Value && DateTime.TryParse(n.Value, out t)) {
			return t;
		}
		return default(DateTime);
	}

	/// <summary>
	/// The prefix is stripped to name the edit; for example, a key "wref-photo" becomes a RefUpdate
	/// named "photo", which is then read from that key's value.
	/// </summary>
	void DeserializeRefsFromJson(SimpleJSON.JSONNode n){
		foreach(var kv in n.AsObject) {
			if(kv.Key.StartsWith("wref-")) {
				var r = new RefUpdate(kv.Key.Substring("wref-".Length));
				r.DeserializeFromJson(kv.Value);
				AddToRefUpdates(r);
			}
		}
	}

	void AddToRefUpdates(RefUpdate upd) {
		if(upd == null) {
			return;
		}
		var uv = new UpdateValue<RefUpdate>();
		uv.Set(upd);
		if(updateRefs == null) {
			updateRefs = new List<UpdateValue<RefUpdate>>();
		}
		updateRefs.Add(uv);
	}

	/// <summary>
	/// Text starting with t or T counts as true. Anything else goes through AsInt, so "1" gives
	/// true and "false" gives 0, which is false.
	/// </summary>
	protected static bool GetBool(SimpleJSON.JSONNode n) {
		if(n == null) {
			return false;
		}
		var s = n.Value;
		if(!string.IsNullOrEmpty(s)) {
			if(s[0] == 't' || s[0] == 'T') {
				return true;
			}
		}
		return n.AsInt != 0;
	}

	/// <summary>
	/// Written as the number 1 or 0, which GetBool reads back through AsInt.
	/// </summary>
	protected static SimpleJSON.JSONNode SetBool(bool value) {
		return new SimpleJSON.JSONData(value ? 1 : 0);
	}

	/// <summary>
	/// Subclasses write their fields first and the end key always closes the block, so the reader
	/// below stops there; the base writes only the end key.
	/// </summary>
	public void SerializeToBytes(ByteSerializer bs) {
		SerializeDataToBytes(bs);
		bs.WriteEndKey();
	}

	protected virtual void SerializeDataToBytes(ByteSerializer bs) {
		// do nothing
	}

	/// <summary>
	/// Reads keys until the end key and hands each key to the subclass, which must consume that
	/// key's value from the serializer.
	/// </summary>
	public void DeserializeFromBytes(ByteSerializer bs) {
		byte key;
		while((key = bs.ReadKey()) != bs.EndKey) {
			DeserializeDataFromBytes(key, bs);
		}
	}

	protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
		// do nothing
	}
}

/// <summary>
/// An id with an optional snap; as a struct with no custom equality, two keys compare equal when
/// both fields match.
/// </summary>
public struct ContentKey {
	public string 	id 		{ get; }
	public string 	snap 	{ get; }
	public ContentKey(string i, string s=null) {
		id 		= i;
		snap 	= s;
	}
}

/// <summary>
/// Records are kept in insertion order and found by linear search; Set keeps keys unique within
/// each level.
/// </summary>
public class Document {
	private readonly List<Record> Records = new List<Record>();

	/// <summary>
	/// Visits leaf strings depth-first with their key path from the root. Records with an empty key
	/// are skipped together with their subtree.
	/// </summary>
	public void ForEachString(System.Action<Trail, string> handler) {
		var trail = new Trail();
		foreach(var r in Records) {
			r.ForEachString(trail, handler);
		}
	}

	internal void ForEachStringRecurse(Trail trail, System.Action<Trail, string> handler) {
		foreach(var r in Records) {
			r.ForEachString(trail, handler);
		}
	}

	/// <summary>
	/// Overwrites the first record with this key, or appends a new one.
	/// </summary>
	public void Set<T>(string key, T value) {
		foreach(var r in Records) {
			if(r.Key == key) {
				r.Value = value;
				return;
			}
		}
		Records.Add(new Record(key, value));
	}

	/// <summary>
	/// Walks the path, creating missing records as it goes. Any non-Document value in the middle of
	/// the path is replaced by a new Document and is lost. For example, path a/b on an empty
	/// document creates a holding a Document, then sets b to the value. A null path does nothing.
	/// </summary>
	public void Set<T>(Trail trail, T value) {
		if(trail.Path == null) {
			return;
		}
		var doc = this;
		for(int i = 0; i < trail.Path.Length; i++) {
			var key = trail.Path[i];
			var r = doc.Find(key);
			if(r == null) {
				r = new Record(key);
				doc.Records.Add(r);
			}
			if(i >= trail.Path.Length - 1) {
				r.Value = value;
				return;
			}
			var v = r.Value as Document;
			if(v == null) {
				v = new Document();
				r.Value = v;
			}
			doc = v;
		}
	}

	public Document GetDocument(string key) {
		return Get<Document>(key);
	}

	public Document GetDocument(Trail trail) {
		return Get<Document>(trail);
	}

	public string GetString(string key) {
		return Get<string>(key);
	}

	public string GetString(Trail trail) {
		return Get<string>(trail);
	}

	internal T Get<T>(string key) {
		foreach(var r in Records) {
			if(r.Key == key) {
				return r.GetValue<T>();
			}
		}
		return default(T);
	}

	/// <summary>
	/// For path a/b, a is found in the root, then b is looked up in a's Document. When a holds a
	/// string, the lookup becomes null and the default is returned. An empty path also gives the
	/// default.
	/// </summary>
	internal T Get<T>(Trail trail) {
		if(trail.Path == null) {
			return default(T);
		}
		var doc 	= this;
		Record r 	= null;
		foreach(var key in trail.Path) {
			if(r != null) {
				doc = r.Value as Document;
			}
			if(doc == null) {
				return default(T);
			}
			r = doc.Find(key);
		}
		if(r == null) {
			return default(T);
		}
		return r.GetValue<T>();
	}

	/// <summary>
	/// Each nested level adds one; for example, {a:{b:"x"}} gives 2, and an empty document returns
	/// current.
	/// </summary>
	public int Depth (int current=0) {
		var max = current;
		foreach(var r in Records) {
			var i = r.Depth(current);
			if(i > max) {
				max = i;
			}
		}
		return max;
	}

	/// <summary>
	/// Lists the numbered top-level keys, each followed by its leaf lines written as slash-joined
	/// path, colon, value. Nested levels are numbered too, through FlattenRecurse.
	/// </summary>
	public string Flatten() {
		var sb = StringBuilderCache.Acquire();
		for(int i = 0; i < Records.Count; i++) {
			sb.AppendLine(i.ToString() + ": " + Records[i].Key);
			Records[i].Flatten(new Trail(), sb);
		}
		return StringBuilderCache.GetStringAndRelease(sb);
	}

	public void FlattenRecurse(Trail t, StringBuilder sb) {
		for(int i = 0; i < Records.Count; i++) {
			sb.AppendLine(i.ToString() + ": " + Records[i].Key);
			Records[i].Flatten(t, sb);
		}
	}

	/// <summary>
	/// Only leaf string records are touched. A string longer than fieldLimit is cut to that length
	/// and the message is then appended, so the result can exceed the limit. For example, limit 5,
	/// "abcdefgh" and "..." give "abcde...". A limit of zero or less turns truncation off.
	/// </summary>
	internal void ApplyConstraints(DocumentConstraints constraints) {
		if(constraints == null) {
			return;
		}
		System.Action<Record> action = r => {
			var str = (r.Value as string);
			if(str == null) {
				return;
			}
			if(!string.IsNullOrEmpty(str) && constraints.fieldLimit > 0 && str.Length > constraints.fieldLimit) {
				r.Value = str.Substring(0, constraints.fieldLimit);
				if(!string.IsNullOrEmpty(constraints.truncationMessage)) {
					r.Value = "" + r.Value + constraints.truncationMessage;
				}
			}
		};
		ForEachRecord(action);
	}

	Record Find(string key) {
		foreach(var r in Records) {
			if(r.Key == key) {
				return r;
			}
		}
		return null;
	}

	/// <summary>
	/// The handler only sees leaf records; a Document-valued record is recursed into instead of
	/// being passed to the handler.
	/// </summary>
	void ForEachRecord(System.Action<Record> handler) {
		foreach(var r in Records) {
			r.ForEachRecord(handler);
		}
	}

	/// <summary>
	/// Values set through Set&lt;T&gt; may be of any type. Serialization and string walks see only
	/// strings and Documents, so other values are silently dropped there.
	/// </summary>
	class Record {
		public string Key;
		public object Value;

		public Record(string key) {
			Key = key;
		}

		public Record(string key, object value) {
			Key = key;
			Value = value;
		}

		public void ForEachString(Trail trail, Action<Trail, string> handler) {
			if(string.IsNullOrEmpty(Key)) {
				return;
			}
			trail = Trail.Append(trail, Key);
			var str = Value as string;
			if(str != null) {
				handler(trail, str);
				return;
			}
			var doc = Value as Document;
			if(doc != null) {
				doc.ForEachStringRecurse(trail, handler);
			}
		}

		public void ForEachRecord(Action<Record> handler) {
			var doc = Value as Document;
			if(doc != null) {
				doc.ForEachRecord(handler);
				return;
			}
			handler(this);
		}

		/// <summary>
		/// Returns the default on a type mismatch or a null value rather than throwing.
		/// </summary>
		public T GetValue<T>() {
			var v = Value;
			if(v is T) {
				return (T)v;
			}
			return default(T);
		}

		public int Depth(int current) {
			++current;
			var doc = Value as Document;
			if(doc != null) {
				return doc.Depth(current);
			}
			return current;
		}

		public void Flatten(Trail trail, StringBuilder sb) {
			trail = Trail.Append(trail, Key);
			var str = Value as string;
			if(str != null) {
				sb.AppendLine(trail.Flatten("/") + ": " + str);
				return;
			}
			var doc = Value as Document;
			if(doc != null) {
				doc.FlattenRecurse(trail, sb);
			}
		}

		public void SerializeTo(Newtonsoft.Json.Linq.JObject parent) {
			if(string.IsNullOrEmpty(Key)) {
				return;
			}
			var str = Value as string;
			if(str != null) {
				parent[Key] = str;
				return;
			}
			var doc = Value as Document;
			if(doc != null) {
				var child = doc.SerializeToJObject();
				parent[Key] = child;
			}
		}

		public void SerializeTo(SimpleJSON.JSONClass parent) {
			if(string.IsNullOrEmpty(Key)) {
				return;
			}
			var str = Value as string;
			if(str != null) {
				parent[Key] = str;
				return;
			}
			var doc = Value as Document;
			if(doc != null) {
				var child = doc.SerializeToJson();
				parent[Key] = child;
			}
		}

		/// <summary>
		/// JSON objects become nested Documents. Data nodes keep their string Value, so numbers and
		/// booleans come back as strings. Other node kinds, such as arrays, return null and are
		/// left out by the caller.
		/// </summary>
		public static Record FromJson (string key, SimpleJSON.JSONNode n) {
			if(string.IsNullOrEmpty(key)) {
				return null;
			}
			var c = n as SimpleJSON.JSONClass;
			if(c != null) {
				var r = new Record(key);
				var doc = new Document();
				foreach(var child in c) {
					// child is a kv pair
					if(!string.IsNullOrEmpty(child.Key)) {
						var rec = Record.FromJson(child.Key, child.Value);
						if(rec != null) {
							doc.Records.Add(rec);
						}
					}
				}
				r.Value = doc;
				return r;
			}
			var d = n as SimpleJSON.JSONData;
			if(d != null) {
				return new Record(key) { Value = d.Value };
			}
			return null;
		}
	}

	public Newtonsoft.Json.Linq.JObject SerializeToJObject() {
		var o = new Newtonsoft.Json.Linq.JObject();
		foreach(var r in Records) {
			r.SerializeTo(o);
		}
		return o;
	}

	public SimpleJSON.JSONNode SerializeToJson() {
		var o = new SimpleJSON.JSONClass();
		foreach(var r in Records) {
			r.SerializeTo(o);
		}
		return o;
	}

	/// <summary>
	/// Records are cleared first, so null or non-object input leaves an empty document.
	/// </summary>
	public void DeserializeFromJson(SimpleJSON.JSONNode _n) {
		Records.Clear();
		if(_n == null) {
			return;
		}
		var c = _n.AsObject;
		if(c == null) {
			return;
		}
		foreach(var child in c) {
			// child is a kv pair;
			if(!string.IsNullOrEmpty(child.Key)) {
				var r = Record.FromJson(child.Key, child.Value);
				if(r != null) {
					Records.Add(r);
				}
			}
		}
	}

	public static Document FromJson(SimpleJSON.JSONNode n) {
		Document d = new Document();
		d.DeserializeFromJson(n);
		return d;
	}
}

public class Overflow {
	public string 	Token;
	public int 		Remaining;
}

}
