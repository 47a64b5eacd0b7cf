using System;
using System.Xml.Serialization;
using Port;
using SimpleJSON;
using UnityEngine;

namespace Wild {
	/// <summary>
	/// Represents a state of the Drag tool and can be serialized/deserialized
	/// </summary>
	public class DragToolSerializer : ISerializer, IBinarySerializer {
		// center position of the drag
		public Vector3 centerPosition;
		// scale of the drag
		public float scale;
		// is the tool currently scaling
		public bool scaling;
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "Dr";
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public virtual string Type() {
			return DragToolSerializer.ClassType;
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
			// Malformed input is swallowed, so the drag state may be left unchanged or partly set.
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
			// The Vector3 goes through the shared Serializer helper, and Vector3FromJson must read
			// the same shape back.
			node["centerPosition"] = Serializer.JsonFrom(centerPosition);
			node["scale"].AsFloat = scale;
			// Scaling is stored as 1 or 0 and read back as greater than zero.
			node["scaling"].AsInt = scaling ? 1 : 0;
		}

		public virtual void DeserializeFromJson(JSONNode node) {
			try {
				// Fields are read in order, and an exception leaves the later fields at their old
				// values.
				centerPosition = Serializer.Vector3FromJson(node["centerPosition"]);
				scale = node["scale"].AsFloat;
				scaling = node["scaling"].AsInt > 0;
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
			// The Vector3 helpers must stay paired with Vector3FromBytes for key 1 to decode
			// correctly.
			Serializer.Vector3ToBytes(centerPosition, bs);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)2);
			bs.Write(scale);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)3);
			// Scaling is written as a bool, so case 3 must read it with ReadBool.
			bs.Write(scaling);
		}

		/// <summary>
		/// Reads from the given ByteSerializer object and modifies the state of this instance
		/// </summary>
		public void DeserializeFromBytes( ByteSerializer bs) {
			byte key;
			// Pairs are read until the end key that SerializeToBytes appends.
			while ((key = bs.ReadKey()) != bs.EndKey) {
				DeserializeDataFromBytes(key, bs);
			}
		}

		// Private
		protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			// Default comes first, but matching is by value, so the order of the labels is
			// irrelevant.
			switch (key) {
			default:
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 1:
				centerPosition = Serializer.Vector3FromBytes(bs);
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 2:
				scale = bs.ReadFloat();
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 3:
				scaling = bs.ReadBool();
				break;
			}
		}
	}
}
