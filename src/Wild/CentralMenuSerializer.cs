using Port;
using SimpleJSON;
using System;
using System.Xml.Serialization;
using UnityEngine;

namespace Wild {
	/// <summary>
	/// Represents the CentralMenu and its state settings and can be serialized/deserialized
	/// </summary>
	public class CentralMenuSerializer : ISerializer, IBinarySerializer {
		
		/// <summary> Whether the Menu is the active portal </summary>
		public bool ava;
		
		/// <summary> The contents of the Main Menu </summary>
		public DynamicVCSerializer menuContents = new DynamicVCSerializer();
		
		/// <summary> Whether the menu is in opened state </summary>
		public bool open;
		
		/// <summary> Position of the Menu </summary>
		public Vector3 pos;
		
		/// <summary> Rotation of the Menu </summary>
		public Quaternion rot;
		
		/// <summary> The contents of the Selection Menu </summary>
		public DynamicVCSerializer selectionContents = new DynamicVCSerializer();
		
		/// <summary> Whether the Menu is visible </summary>
		public bool vis;
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "CMS";
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public virtual string Type() {
			// This tag is what parents store beside a nested instance and pass to the factory, so
			// changing it breaks reading data written with the old tag.
			return CentralMenuSerializer.ClassType;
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
			// Malformed input is swallowed here, so the instance is left unchanged or only partly
			// updated, with no error reported.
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
			// This starts from an empty JSON object, and the virtual SerializeDataToJson then adds
			// the keys, including those of any subclass.
			JSONNode node = JSONNode.Parse("{}");
			SerializeDataToJson(node);
			return node;
		}

		// Private
		protected virtual void SerializeDataToJson(JSONNode node) {
			// Booleans are stored as 1 or 0 and read back as greater than zero, so any positive
			// number counts as true.
			node["ava"].AsInt = ava ? 1 : 0;
			// A null nested menu is written by leaving out both keys, and the reader turns the
			// missing key back into null. The _t key records the runtime type so that a subclass
			// can be rebuilt.
			if ( menuContents != null ) {
				node["menuContents"] = menuContents.SerializeToJson();
				node["menuContents_t"] = menuContents.Type();
			}
			node["open"].AsInt = open ? 1 : 0;
			node["pos"] = Serializer.JsonFrom(pos);
			node["rot"] = Serializer.JsonFrom(rot);
			if ( selectionContents != null ) {
				node["selectionContents"] = selectionContents.SerializeToJson();
				node["selectionContents_t"] = selectionContents.Type();
			}
			node["vis"].AsInt = vis ? 1 : 0;
			
		}

		public virtual void DeserializeFromJson(JSONNode node) {
			// Any exception stops the read partway: fields before the failure take their new
			// values, and later ones keep their old ones.
			try {
				ava = node["ava"].AsInt > 0;
				JSONNode menuContents_node = node["menuContents"];
				if ( menuContents_node == null ) {
					menuContents = null;
				} else {
					// An empty or missing type tag falls back to a plain DynamicVCSerializer
					// instead of going through the factory.
					string menuContents_node_type = node["menuContents_t"];
					DynamicVCSerializer menuContents_instance;
					if (!string.IsNullOrEmpty(menuContents_node_type)) {
						menuContents_instance = Api.CreateSerializer<DynamicVCSerializer>(menuContents_node_type);
					} else {
						menuContents_instance = new DynamicVCSerializer();
					}
					menuContents_instance.DeserializeFromJson(menuContents_node);
					menuContents = menuContents_instance;
				}
				open = node["open"].AsInt > 0;
				pos = Serializer.Vector3FromJson(node["pos"]);
				rot = Serializer.QuaternionFromJson(node["rot"]);
				JSONNode selectionContents_node = node["selectionContents"];
				if ( selectionContents_node == null ) {
					selectionContents = null;
				} else {
					string selectionContents_node_type = node["selectionContents_t"];
					DynamicVCSerializer selectionContents_instance;
					if (!string.IsNullOrEmpty(selectionContents_node_type)) {
						selectionContents_instance = Api.CreateSerializer<DynamicVCSerializer>(selectionContents_node_type);
					} else {
						selectionContents_instance = new DynamicVCSerializer();
					}
					selectionContents_instance.DeserializeFromJson(selectionContents_node);
					selectionContents = selectionContents_instance;
				}
				vis = node["vis"].AsInt > 0;
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Writes this instance to the given ByteSerializer object
		/// </summary>
		public void SerializeToBytes(ByteSerializer bs) {
			// The end key tells the enclosing read loop that this object is finished, and nested
			// objects rely on it to hand control back to their parent.
			this.SerializeDataToBytes(bs);
			// then terminate the class serializer
			bs.WriteEndKey();
		}
		
		// Private
		protected virtual void SerializeDataToBytes(ByteSerializer bs) {
			//write each nested class with its tag
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)1);
			bs.Write(ava);
			// write the flag before a nested class instance to determine null or not in Deserialize
			bs.WriteKey((byte)2);
			// Flag 1 means null and flag 2 means present, and the reader throws on any other
			// value.
			if ( menuContents == null ) {
				bs.WriteKey((byte)1);
			} else {
				bs.WriteKey((byte)2);
				// write the type before writing the actual object data
				bs.Write(menuContents.Type());
				menuContents.SerializeToBytes(bs);
			}
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)3);
			bs.Write(open);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)4);
			Serializer.Vector3ToBytes(pos, bs);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)5);
			Serializer.QuaternionToBytes(rot, bs);
			// write the flag before a nested class instance to determine null or not in Deserialize
			bs.WriteKey((byte)6);
			if ( selectionContents == null ) {
				bs.WriteKey((byte)1);
			} else {
				bs.WriteKey((byte)2);
				// write the type before writing the actual object data
				bs.Write(selectionContents.Type());
				selectionContents.SerializeToBytes(bs);
			}
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)7);
			bs.Write(vis);
			
		}

		/// <summary>
		/// Reads from the given ByteSerializer object and modifies the state of this instance
		/// </summary>
		public void DeserializeFromBytes( ByteSerializer bs) {
			byte key;
			// Key/value pairs are read in any order until the end key, and each key consumes its
			// own value inside DeserializeDataFromBytes.
			while ((key = bs.ReadKey()) != bs.EndKey) {
				DeserializeDataFromBytes(key, bs);
			}
		}

		// Private
		protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			byte checkKey = 0;
			// Keys 1 to 7 must match the keys SerializeDataToBytes writes, and the read for each
			// key must use the same type as its write, or the stream goes out of step.
			switch (key) {
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 1:
				ava = bs.ReadBool();
				break;
		    // null can be assigned to menuContents (nested class)
			case 2:
				// first read the flag indicating whether the object is null or not
				checkKey = bs.ReadKey();;
				if ( checkKey == 1 ) {
					menuContents = null;
				} else if ( checkKey == 2 ) {
					// read the type then instantiate the appropriate object via the Api
					menuContents = Api.CreateSerializer<DynamicVCSerializer>(bs.ReadString());
					menuContents.DeserializeFromBytes(bs);
				} else {
					// Nothing here catches this throw, so a bad flag aborts the whole binary read.
					throw new Exception("Unknown null/not null key");
				}
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 3:
				open = bs.ReadBool();
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 4:
				pos = Serializer.Vector3FromBytes(bs);
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 5:
				rot = Serializer.QuaternionFromBytes(bs);
				break;
		    // null can be assigned to selectionContents (nested class)
			case 6:
				// first read the flag indicating whether the object is null or not
				checkKey = bs.ReadKey();;
				if ( checkKey == 1 ) {
					selectionContents = null;
				} else if ( checkKey == 2 ) {
					// read the type then instantiate the appropriate object via the Api
					selectionContents = Api.CreateSerializer<DynamicVCSerializer>(bs.ReadString());
					selectionContents.DeserializeFromBytes(bs);
				} else {
					throw new Exception("Unknown null/not null key");
				}
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 7:
				vis = bs.ReadBool();
				break;
			default:
				break;
			}
		}
	}
}
