/*
 * Person holds an id, a user id, a Name and a map of ISerializer payloads keyed by slot name, and
 * converts all of it to and from JSON text or a keyed byte stream. Payload types are resolved
 * through Api's registration tables. In JSON, each entry carries a type string that picks a
 * factory from Api._registered. In binary, the type string is mapped to a byte through
 * Api._registeredStringToInt and back through Api._registeredIntToString. JSON deserializing into
 * an existing Person updates payloads already present in place and adds new ones. MergeData copies
 * another Person's name and payloads over this one.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using SimpleJSON;

namespace Port
{
	/**
	* A user visible Avatar character
	*/
	public class Person : ISerializer, IBinarySerializer, IEnumerable<KeyValuePair<string,ISerializer>>
	{
		// because of the dictionary we need to serialize people in a special way
		public string Id { get; private set; }
		public string UserId { get; internal set; }
		public Name Name { get; internal set; }
		
		internal Msg.Router.Channel<PersonUpdated> myChannel;
		internal readonly Port.Time.Interval Stale = new Port.Time.Interval(5000);

		internal Person()
		{
			Name = new Name();
		}
		public Person(string id, string userId, Name n)
		{
			Id = id;
			Name = n;
			UserId = userId;
		}
		internal Person(string id, string key, ISerializer data)
		{
			Id = id;
			_data[key] = data;
		}

		private const string ID_KEY = "_id";
		private const string NAME_KEY = "_n";


		/// <summary>
		/// Keys are caller-chosen slot names, not type names; the payload's own Type() string is
		/// stored beside it in JSON and mapped to a byte in binary form.
		/// </summary>
		internal readonly Dictionary<string, ISerializer> _data = new Dictionary<string, ISerializer>();
		
		public string Type() { return "pr"; }

		public IEnumerator<KeyValuePair<string,ISerializer>> GetEnumerator()
		{
			System.Collections.Generic.Dictionary<string, ISerializer>.Enumerator e = _data.GetEnumerator();
			return e;
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		internal void Clear()
		{
			_data.Clear();
		}
		
		public int Count {
			get { return _data.Count; }
		}
		public void SetData(string key, ISerializer data)
		{
			_data[key] = data;
		}
		/// <summary>
		/// Overwrites Name and every payload whose slot also exists in from, keeping slots found
		/// only here; the payload objects themselves are shared with from, not cloned.
		/// </summary>
		internal void MergeData(Person from)
		{
			Name = from.Name;
			foreach (var kv in from._data)
			{
				_data [kv.Key] = kv.Value;
			}
		}
		public ISerializer GetData(string key)
		{
			ISerializer data = null;
			if (_data.TryGetValue(key, out data))
			{
				return data;
			}
			return null;
		}
		/// <summary>
		/// Linear scan that gives the same result as a dictionary lookup on key; null when the slot
		/// is absent.
		/// </summary>
		private ISerializer FindDataFor(string key)
		{
			
			foreach (var kv in _data)
			{
				if (kv.Key == key) 
					return kv.Value;
			}
			return null;
		}

		/// <summary>
		/// Returns the factory registered under a payload type string, or null when none is
		/// registered.
		/// </summary>
		internal Func<ISerializer> FindRegistrationFor(string key)
		{
			foreach (var kv in Api._registered)
			{
				if (kv.Key == key)
					return kv.Value;
			}
			return null;
		}

		//
		// note: client should not call this; it should use binary messages after initial auth
		//
		public string Flatten(IKeyFilter filter=null)
		{
			return SerializeToJson(filter).ToString();
		}
		
		//
		// note: client should not call this; it should use binary messages after initial auth
		//
		public void Unflatten(string data)
		{
			// Parse failures are logged and rethrown only when Api.DebugEnabled is set.
			try
			{
				JSONNode n = JSON.Parse(data);
				DeserializeFromJson(n);
			}
			catch(Exception e)
			{
				Api.Logger.LogError("Person.Unflatten()="+e.Message);
				if (Api.DebugEnabled)
					throw;
			}
		}

		private const string K_KEY = "k";
		private const string V_KEY = "v";
		private const string USER_ID_KEY = "_uid";

		/// <summary>
		/// Output shape: reserved keys _id, _n and _uid carry identity, then one object per
		/// payload, e.g. slot "a" whose payload Type() is "t" becomes "a": {"k": "t", "v": {...}}.
		/// Slots with an empty key or null payload are dropped, and filter, when given, decides
		/// which slot keys are written.
		/// </summary>
		public JSONNode SerializeToJson(IKeyFilter filter=null)
		{
			JSONClass ja = new JSONClass();
			if (!string.IsNullOrEmpty(Id))
				ja[ID_KEY] = Id;

			// Name is written only when NameIo returns a node for it.
			var op = NameIo.ToJson(Name, true);
			if (op != null)
				ja [NAME_KEY] = op;
			
			if (UserId != null)
				ja [USER_ID_KEY] = UserId;

			//
			// data
			//
			
			foreach (var kv in _data)
			{
				if (string.IsNullOrEmpty(kv.Key) || kv.Value == null)
					continue;
				if (filter == null || filter.Accept (kv.Key)) {
					JSONClass b = new JSONClass ();
					b [K_KEY] = kv.Value.Type ();
					b [V_KEY] = kv.Value.SerializeToJson ();
					ja [kv.Key] = b;
				}
			}

			return ja;
		}
		
		/// <summary>
		/// Reserved keys set identity fields; every other key must hold a {k, v} pair. An existing
		/// payload in that slot is updated in place; otherwise the factory registered for k builds
		/// a new one. Errors are logged and swallowed unless Api.DebugEnabled, and fields handled
		/// before the failing key stay applied.
		/// </summary>
		public void DeserializeFromJson(JSONNode n)
		{
			if (n == null)
				return;
			try
			{
				JSONClass all = n.AsObject;
				Dictionary<string,ISerializer> moreData = null;

				foreach (var kv in all)
				{
					if (string.IsNullOrEmpty (kv.Key))
						continue;
					if (kv.Value == null)
						continue;
					
					if (kv.Key == ID_KEY)
					{
						// An incoming id is adopted only when this Person has none; a different
						// non-empty id throws, and an empty one is ignored.
						string newid = (string)kv.Value;
						if (string.IsNullOrEmpty(Id))
							Id = newid;
						else if (!string.IsNullOrEmpty(newid) && Id != newid)
							throw new Exception("Person ID mismatch (\"" + Id + "\" to \"" + (string)kv.Value + "\")");
						
					}
					else if (kv.Key == NAME_KEY)
					{
						Name = NameIo.FromJson(kv.Value);
					}
					else if (kv.Key == USER_ID_KEY)
					{
						UserId = (string)kv.Value;
					}
					else
					{
						string key = ExtractKey(kv.Value);
						JSONNode val = ExtractValue(kv.Value);
						if (string.IsNullOrEmpty(key) || val == null)
						{
							throw new Exception("missing key or value");
						}
						// The existing payload is found by slot name (kv.Key), while a new one is
						// built from the type string in k.
						var data = FindDataFor(kv.Key);
						if (data != null)
						{
							data.DeserializeFromJson(val);
						}
						else
						{
							var r = FindRegistrationFor(key);
							if (r != null)
							{
								var newdata = r ();
								if (newdata != null)
								{
									newdata.DeserializeFromJson (val);
									if (moreData == null)
										moreData = new Dictionary<string, ISerializer> ();
									moreData [kv.Key] = newdata;
								}
								else
									throw new Exception("Person registration " + kv.Key + " not creating type");
							}
							else
								throw new Exception("Person missing registration for " + kv.Key);
						}
					}
				}

				// have to this after, to avoid screwing up the enumeration
				if (moreData != null)
				{
					foreach (var kv in moreData)
					{
						_data[kv.Key] = kv.Value;
					}
				}
			}
			catch(Exception e)
			{
				Api.Logger.LogError("Person.UnflattenJson()="+e.Message);
				if (Api.DebugEnabled)
					throw;
			}
		}
		
		private string ExtractKey(JSONNode n)
		{
			return (string)n[K_KEY];
		}
		
		private JSONNode ExtractValue(JSONNode n)
		{
			return n[V_KEY];
		}
		
		//
		// Fast binary serialization
		//
		
		private const byte ID_BYTE_KEY = 0xc8, NAME_BYTE_KEY = 0xc7, DATA_BYTE_KEY = 0xc6;
		
		/// <summary>
		/// Layout: an optional ID key and string, a NAME key and the Name, then per payload a DATA
		/// key, its type byte, the slot string and the payload's own bytes, closed by the end key.
		/// </summary>
		public void SerializeToBytes(ByteSerializer bs)
		{
			if (!string.IsNullOrEmpty(Id))
			{
				bs.WriteKey (ID_BYTE_KEY);
				bs.Write (Id);
			}
			
			bs.WriteKey (NAME_BYTE_KEY);
			NameIo.SerializeToBytes (Name, bs);
			
			foreach (var kv in _data)
			{
				if (string.IsNullOrEmpty(kv.Key) || kv.Value == null)
					continue;
				byte typebyte;
				// Payloads whose Type() has no registered byte are skipped without notice, so a
				// reader never sees them.
				if (!Api._registeredStringToInt.TryGetValue(kv.Value.Type(), out typebyte))
					continue;
					
				bs.WriteKey (DATA_BYTE_KEY);
				bs.WriteKey (typebyte);
				bs.Write (kv.Key);
				kv.Value.SerializeToBytes (bs);
			}
			
			bs.WriteEndKey();
		}
		/// <summary>
		/// Unlike the JSON path, each DATA section replaces its slot with a newly built payload,
		/// and an ID section overwrites Id without a mismatch check.
		/// </summary>
		public void DeserializeFromBytes(ByteSerializer bs)
		{
			byte key;
			// Sections may arrive in any order; a later ID or NAME overwrites an earlier one.
			while ((key = bs.ReadKey()) != bs.EndKey)
			{
				if (key == ID_BYTE_KEY)
				{
					Id = bs.ReadString();
				}
				else if (key == NAME_BYTE_KEY)
				{
					Name = NameIo.DeserializeFromBytes(bs);
				}
				else if (key == DATA_BYTE_KEY)
				{
					byte b = bs.ReadKey();
					string kvkey = bs.ReadString();
					string kv;
					if (Api._registeredIntToString.TryGetValue(b, out kv))
					{
						var reg = FindRegistrationFor(kv);
						ISerializer data = reg.Invoke();
						data.DeserializeFromBytes(bs);
						_data[kvkey] = data;
					}
					else
					{
						Api.Logger.Log("no key byte " + b + " str " + kvkey);
						return; // its payload's length is not sent: what follows can't be read
					}
				}
			}
		}
	} // Person
} // Port
