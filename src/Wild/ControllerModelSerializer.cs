using System;
using System.Xml.Serialization;
using Port;
using SimpleJSON;
using UnityEngine;

namespace Wild {
	/// <summary>
	/// Represents a state of the ControllerModel and can be serialized/deserialized
	/// </summary>
	public class ControllerModelSerializer : DeviceModelSerializer {
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "CDm";
		
		// grip axis
		public float gripAxis;
		// trackpad axis
		public Vector2 trackpadAxis;
		// trigger axis
		public float triggerAxis;
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public override string Type() {
			return ControllerModelSerializer.ClassType;
		}
		
		// Json Serialize
		protected override void SerializeDataToJson(JSONNode node) {
			base.SerializeDataToJson(node);
			node["gripAxis"].AsFloat = gripAxis;
			node["trackpadAxis"] = Serializer.JsonFrom(trackpadAxis);
			node["triggerAxis"].AsFloat = triggerAxis;
			
		}

		public override void DeserializeFromJson(JSONNode node) {
			base.DeserializeFromJson(node);
			// The base reads first, and a failure inside this try leaves the later axes at their
			// previous values.
			try {
				gripAxis = node["gripAxis"].AsFloat;
				trackpadAxis = Serializer.Vector2FromJson(node["trackpadAxis"]);
				triggerAxis = node["triggerAxis"].AsFloat;
			} catch (Exception) {
			}
		}

		// Binary Serialize
		protected override void SerializeDataToBytes(ByteSerializer bs) {
			base.SerializeDataToBytes(bs);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)1);
			bs.Write(gripAxis);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)2);
			// The Vector2 helpers must stay paired, with Vector2FromBytes reading exactly what
			// Vector2ToBytes writes, for the later keys to line up.
			Serializer.Vector2ToBytes(trackpadAxis, bs);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)3);
			bs.Write(triggerAxis);
			
		}

		protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			switch (key) {
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 1:
				gripAxis = bs.ReadFloat();
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 2:
				trackpadAxis = Serializer.Vector2FromBytes(bs);
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 3:
				triggerAxis = bs.ReadFloat();
				break;
			default:
				base.DeserializeDataFromBytes(key, bs);
				break;
			}
		}
	}
}
