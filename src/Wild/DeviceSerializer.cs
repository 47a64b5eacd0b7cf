using System;
using System.Xml.Serialization;
using Port;
using SimpleJSON;
using UnityEngine;
using UnityEngine.XR;

namespace Wild {
	/// <summary>
	/// Represents a device such as controllers and can be serialized/deserialized
	/// </summary>
	public class DeviceSerializer : ISerializer, IBinarySerializer {
		// is the device online
		public bool online;
		// device position
		public Vector3 position;
		// what is the devices role (ie Left/Right Hand Controller)
		public int role;
		// device rotation
		public Quaternion rotation;
		// is this a valid pose
		public bool validPose;
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "De";
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public virtual string Type() {
			return DeviceSerializer.ClassType;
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
			// Malformed input is swallowed, so the device may keep its old state or be only partly
			// updated.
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
			// Booleans are stored as 1 or 0 and read back as greater than zero, so any positive
			// number counts as true.
			node["online"].AsInt = online ? 1 : 0;
			node["position"] = Serializer.JsonFrom(position);
			node["role"].AsInt = role;
			node["rotation"] = Serializer.JsonFrom(rotation);
			node["validPose"].AsInt = validPose ? 1 : 0;
		}

		public virtual void DeserializeFromJson(JSONNode node) {
			try {
				// Fields are read in order, and an exception leaves the fields after the failing
				// one unchanged.
				online = node["online"].AsInt > 0;
				position = Serializer.Vector3FromJson(node["position"]);
				role = node["role"].AsInt;
				rotation = Serializer.QuaternionFromJson(node["rotation"]);
				validPose = node["validPose"].AsInt > 0;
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
			bs.Write(online);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)2);
			Serializer.Vector3ToBytes(position, bs);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)3);
			// Role goes out as an int, so case 3 must read it with ReadInt.
			bs.Write(role);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)4);
			// The quaternion helpers must stay paired with QuaternionFromBytes, or case 5 reads
			// misaligned bytes.
			Serializer.QuaternionToBytes(rotation, bs);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)5);
			bs.Write(validPose);
		}

		/// <summary>
		/// Reads from the given ByteSerializer object and modifies the state of this instance
		/// </summary>
		public void DeserializeFromBytes( ByteSerializer bs) {
			byte key;
			// Pairs are read until the end key, and each key consumes its own value.
			while ((key = bs.ReadKey()) != bs.EndKey) {
				DeserializeDataFromBytes(key, bs);
			}
		}

		// Private
		protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			// Default is placed first, but C# matches switch cases by value, so the order of the
			// labels does not matter.
			switch (key) {
			default:
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 1:
				online = bs.ReadBool();
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 2:
				position = Serializer.Vector3FromBytes(bs);
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 3:
				role = bs.ReadInt();
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 4:
				rotation = Serializer.QuaternionFromBytes(bs);
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 5:
				validPose = bs.ReadBool();
				break;
			}
		}
	}
}
