using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Port;
using SimpleJSON;

namespace Wild {
	/// <summary>
	/// Represents a ColliderCollection and can be serialized/deserialized
	/// </summary>
	public class ColliderCollectionSerializer : ISerializer, IBinarySerializer {
		/// <summary> the colliders in this collection </summary>
		public List<ColliderSerializer> colliders = new List<ColliderSerializer>();
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "Cls";
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public virtual string Type() {
			return ColliderCollectionSerializer.ClassType;
		}
		
		/// <summary>
		/// Converts the state to (and from) a flat string
		/// </summary>
		public string Flatten(IKeyFilter filter = null) {
			return SerializeToJson(filter).ToString();
		}

		/// <summary>
		/// Deserializes from a flat string
		/// </summary>
		/// <param name="data">The flat string serialized data</param>
		public void Unflatten(string data) {
			try {
				DeserializeFromJson(JSON.Parse(data));
			} catch (Exception) {
			}
		}
		
		/// <summary>
		/// Converts (and from) a json that can be cleanly parsed from or nested into
		/// other serializers
		/// </summary>
		public JSONNode SerializeToJson(IKeyFilter filter = null) {
			JSONNode node = JSONNode.Parse("{}");
			SerializeDataToJson(node);
			return node;
		}

		// Private
		protected virtual void SerializeDataToJson(JSONNode node) {
			// Each element is written as its own JSON object, and the array is written even when
			// the list is empty.
			JSONNode colliders_json = new JSONArray();
			foreach(ColliderSerializer colliders_i in colliders) {
				colliders_json.Add("", colliders_i.SerializeToJson());
			}
			node["colliders"] = colliders_json;
		}

		public virtual void DeserializeFromJson(JSONNode node) {
			try {
				// A null list is replaced so that the loop below has somewhere to add elements.
				if ( colliders == null ) {
					colliders = new List<ColliderSerializer>();
				}
				JSONNode colliders_json = node["colliders"];
				// Elements are appended to whatever the list already holds, so reading into a used
				// instance also keeps its old colliders.
				for (int colliders_i = 0; colliders_i < colliders_json.Count; colliders_i++) {
					ColliderSerializer colliders_to_add;
					// Elements are always built as the base ColliderSerializer, since no type tag
					// is stored for them and subclasses are not restored.
					colliders_to_add = new ColliderSerializer();
					colliders_to_add.DeserializeFromJson(colliders_json[colliders_i]);
					colliders.Add(colliders_to_add);
				}
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Writes this instance to the given ByteSerializer object
		/// </summary>
		public void SerializeToBytes(ByteSerializer bs) {
			this.SerializeDataToBytes(bs);
			// then terminate the class serializer
			bs.WriteEndKey();
		}
		
		// Private
		protected virtual void SerializeDataToBytes(ByteSerializer bs) {
			//write each nested class with its tag
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)1);
			// write a count before the elements of this collection nested serializer
			bs.Write(colliders.Count);
			// The count goes first so the reader knows how many elements follow, and each element
			// closes with its own end key.
			foreach (ColliderSerializer colliders_i in colliders) {
				colliders_i.SerializeToBytes(bs);
			}
		}

		/// <summary>
		/// Reads from the given ByteSerializer object and modifies the state of this instance
		/// </summary>
		public void DeserializeFromBytes( ByteSerializer bs) {
			byte key;
			while ((key = bs.ReadKey()) != bs.EndKey) {
				DeserializeDataFromBytes(key, bs);
			}
		}

		// Private
		protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			switch (key) {
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 1:
				// read a count before the elements of this collection nested serializer
				int colliders_count = bs.ReadInt();
				// This follows the same append rule as the JSON path, so existing entries are
				// kept.
				for (int colliders_i = 0; colliders_i < colliders_count; colliders_i++) {
					ColliderSerializer colliders_to_add = new ColliderSerializer();
					colliders_to_add.DeserializeFromBytes(bs);
					colliders.Add(colliders_to_add);
				}
				break;
			}
		}
	}
}
