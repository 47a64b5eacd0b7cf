/*
 * Saves and restores a position, a rotation and a scale, either as a JSON object keyed by field
 * name or as a keyed byte stream. Flatten and Unflatten wrap the JSON path in a string.
 * SerializeToBytes and DeserializeFromBytes pair each value with a numeric key from 1 to 3, and
 * the stream ends with the end key.
 */
namespace Wild {
	using System;
	using UnityEngine;
	using Port;
	using SimpleJSON;

	public class TransformSerializer : ISerializer, IBinarySerializer {

		// Begin Fields

		public Vector3 position;
		public Quaternion rotation;
		public Vector3 scale;

		// End Fields

		public const string ClassType = "Tr";
		public virtual string Type() { return ClassType; }

		/// <summary>
		/// Create a flat string representation of an object
		/// </summary>
		public string Flatten(IKeyFilter filter = null) {
			return SerializeToJson(filter).ToString();
		}

		/// <summary>
		/// Initialise an object from a flat string
		/// </summary>
		public void Unflatten(string data) {
			// Any parse or read failure is swallowed, so a bad string leaves the object wholly or
			// partly as it was.
			try {
				var node = JSON.Parse(data);
				DeserializeFromJson(node);
			} catch (Exception) {
			}
		}

		public JSONNode SerializeToJson(IKeyFilter filter = null) {
			// Starts from an empty object so that the virtual SerializeDataToJson, which
			// subclasses can extend, only has to add keys.
			JSONNode node = JSONNode.Parse("{}");
			SerializeDataToJson(node);
			return node;
		}

		protected virtual void SerializeDataToJson(JSONNode node) {

			// Serialise Fields

			node["position"] = Serializer.JsonFrom(position);
			node["rotation"] = Serializer.JsonFrom(rotation);
			node["scale"] = Serializer.JsonFrom(scale);

		}
		public virtual void DeserializeFromJson(JSONNode node) {
			try {

				// Deserialise Fields

				position = Serializer.Vector3FromJson(node["position"]);
				rotation = Serializer.QuaternionFromJson(node["rotation"]);
				scale = Serializer.Vector3FromJson(node["scale"]);

			} catch (Exception) {
			}
		}

		/// <summary>
		/// Functions for for Deserializing and Serializing to byte form.
		/// </summary>

		public void SerializeToBytes(ByteSerializer bs) { SerializeDataToBytes(bs); bs.WriteEndKey(); }
		protected virtual void SerializeDataToBytes(ByteSerializer bs) {

			// Serialise Fields

			bs.WriteKey(1);
			// Keys 1, 2 and 3 must match the cases in DeserializeDataFromBytes, or bytes written
			// earlier can no longer be read.
			Serializer.Vector3ToBytes(position, bs);
			bs.WriteKey(2);
			Serializer.QuaternionToBytes(rotation, bs);
			bs.WriteKey(3);
			Serializer.Vector3ToBytes(scale, bs);
		}

		public void DeserializeFromBytes(ByteSerializer bs) {
			byte key;
			// Reads key after key until the end key that SerializeToBytes writes last. Each key
			// picks the field that the following bytes fill, so fields may come in any order and
			// missing ones keep their current values.
			while ((key = bs.ReadKey()) != bs.EndKey) {
				DeserializeDataFromBytes(key, bs);
			}
		}

		protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			switch (key) {

			case 1:
				position = Serializer.Vector3FromBytes(bs);
				break;
			case 2:
				rotation = Serializer.QuaternionFromBytes(bs);
				break;
			case 3:
				scale = Serializer.Vector3FromBytes(bs);
				break;
			}
		}
	}
}
