using System;
using System.Xml.Serialization;
using Port;
using SimpleJSON;

namespace Wild {
	/// <summary>
	/// Represents a Collider and can be serialized/deserialized
	/// </summary>
	public class ColliderSerializer : TransformSerializer {
		/// <summary> the layer of the game object </summary>
		public int lid;
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "Col";
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public override string Type() {
			return ColliderSerializer.ClassType;
		}
		
		// Json Serialize
		protected override void SerializeDataToJson(JSONNode node) {
			base.SerializeDataToJson(node);
			node["lid"].AsInt = lid;
			
		}

		public override void DeserializeFromJson(JSONNode node) {
			// The base call sits outside the try below, so an exception from the base is not
			// caught here.
			base.DeserializeFromJson(node);
			try {
				lid = node["lid"].AsInt;
			} catch (Exception) {
			}
		}

		// Binary Serialize
		protected override void SerializeDataToBytes(ByteSerializer bs) {
			base.SerializeDataToBytes(bs);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)4);
			bs.Write(lid);
			
		}

		protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			switch (key) {
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 4:
				lid = bs.ReadInt();
				break;
			default:
				base.DeserializeDataFromBytes(key, bs);
				break;
			}
		}
	}
}
