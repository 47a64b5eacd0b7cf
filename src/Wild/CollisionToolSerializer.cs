using System;
using System.Xml.Serialization;
using Port;
using SimpleJSON;

namespace Wild {
	/// <summary>
	/// Represents a state of the Collision tool and can be serialized/deserialized
	/// </summary>
	public class CollisionToolSerializer : MassitToolSerializer {
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "Cl";
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public override string Type() {
			// This tag is stored in data to pick this class on reading, so changing it breaks
			// existing data.
			return CollisionToolSerializer.ClassType;
		}
		
		// Json Serialize
		protected override void SerializeDataToJson(JSONNode node) {
			// This class adds no fields and only forwards to the base, so it shares the base
			// layout and differs only by tag.
			base.SerializeDataToJson(node);
			
		}

		public override void DeserializeFromJson(JSONNode node) {
			base.DeserializeFromJson(node);
			
		}

		// Binary Serialize
		protected override void SerializeDataToBytes(ByteSerializer bs) {
			base.SerializeDataToBytes(bs);
			
		}

		protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			base.DeserializeDataFromBytes(key, bs);
		}
	}
}
