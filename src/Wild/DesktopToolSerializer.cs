using System;
using System.Xml.Serialization;
using Port;
using SimpleJSON;

namespace Wild {
	/// <summary>
	/// Represents a state of the Desktop tool and can be serialized/deserialized
	/// </summary>
	public class DesktopToolSerializer : BaseToolSerializer {
		// state of the Desktop tool
		public int state;
		
		// state of the nested Teleport tool
		public TeleportToolSerializer teleport = new TeleportToolSerializer();
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "Ds";
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public override string Type() {
			return DesktopToolSerializer.ClassType;
		}
		
		// Json Serialize
		protected override void SerializeDataToJson(JSONNode node) {
			base.SerializeDataToJson(node);
			node["state"].AsInt = state;
			// A null teleport is written by leaving out both keys, and _t records its runtime type
			// so a subclass comes back.
			if ( teleport != null ) {
				node["teleport"] = teleport.SerializeToJson();
				node["teleport_t"] = teleport.Type();
			}
			
		}

		public override void DeserializeFromJson(JSONNode node) {
			base.DeserializeFromJson(node);
			// The base call sits outside this try, and a failure inside it stops before teleport
			// is read.
			try {
				state = node["state"].AsInt;
				JSONNode teleport_node = node["teleport"];
				if ( teleport_node == null ) {
					teleport = null;
				} else {
					string teleport_node_type = node["teleport_t"];
					TeleportToolSerializer teleport_instance;
					// An empty or missing tag falls back to a plain TeleportToolSerializer.
					if (!string.IsNullOrEmpty(teleport_node_type)) {
						teleport_instance = Api.CreateSerializer<TeleportToolSerializer>(teleport_node_type);
					} else {
						teleport_instance = new TeleportToolSerializer();
					}
					teleport_instance.DeserializeFromJson(teleport_node);
					teleport = teleport_instance;
				}
			} catch (Exception) {
			}
		}

		// Binary Serialize
		protected override void SerializeDataToBytes(ByteSerializer bs) {
			base.SerializeDataToBytes(bs);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)1);
			bs.Write(state);
			// write the flag before a nested class instance to determine null or not in Deserialize
			bs.WriteKey((byte)2);
			// Flag 1 means null and flag 2 means present, and the type string follows only when
			// the teleport is present.
			if ( teleport == null ) {
				bs.WriteKey((byte)1);
			} else {
				bs.WriteKey((byte)2);
				// write the type before writing the actual object data
				bs.Write(teleport.Type());
				teleport.SerializeToBytes(bs);
			}
			
		}

		protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			byte checkKey = 0;
			switch (key) {
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 1:
				state = bs.ReadInt();
				break;
		    // null can be assigned to teleport (nested class)
			case 2:
				// first read the flag indicating whether the object is null or not
				checkKey = bs.ReadKey();;
				if ( checkKey == 1 ) {
					teleport = null;
				} else if ( checkKey == 2 ) {
					// read the type then instantiate the appropriate object via the Api
					teleport = Api.CreateSerializer<TeleportToolSerializer>(bs.ReadString());
					teleport.DeserializeFromBytes(bs);
				} else {
					// Nothing here catches this throw, so a bad flag aborts the whole read.
					throw new Exception("Unknown null/not null key");
				}
				break;
			default:
				base.DeserializeDataFromBytes(key, bs);
				break;
			}
		}
	}
}
