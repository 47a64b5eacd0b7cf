namespace Wild {
	using System;
	using UnityEngine;
	using Port;
	using SimpleJSON;

	/// <summary>
	/// Has no fields of its own. Its binary form is only the end key and its JSON form is an empty
	/// object.
	/// </summary>
	public class VRToolUISerializer : ISerializer, IBinarySerializer {

		// Begin Fields


		// End Fields

		public const string ClassType = "VRtui";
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
			try {
				var node = JSON.Parse(data);
				DeserializeFromJson(node);
			} catch (Exception) {
			}
		}

		public JSONNode SerializeToJson(IKeyFilter filter = null) {
			JSONNode node = JSONNode.Parse("{}");
			SerializeDataToJson(node);
			return node;
		}

		protected virtual void SerializeDataToJson(JSONNode node) {

			// Serialise Fields

		}
		/// <summary>
		/// Nothing is read, so no try block is needed. Overrides call this first.
		/// </summary>
		public virtual void DeserializeFromJson(JSONNode node) {

			// Deserialise Fields

		}

		/// <summary>
		/// Functions for for Deserializing and Serializing to byte form.
		/// </summary>

		public void SerializeToBytes(ByteSerializer bs) { SerializeDataToBytes(bs); bs.WriteEndKey(); }
		protected virtual void SerializeDataToBytes(ByteSerializer bs) {

			// Serialise Fields

		}

		public void DeserializeFromBytes(ByteSerializer bs) {
			byte key;
			while ((key = bs.ReadKey()) != bs.EndKey) {
				DeserializeDataFromBytes(key, bs);
			}
		}

		protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			// Every key is ignored here without consuming a value.
			switch (key) {

			}
		}
	}
}
