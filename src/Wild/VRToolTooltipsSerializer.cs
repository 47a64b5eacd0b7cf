/*
 * Holds three message strings and converts them to and from JSON and a keyed byte stream. Flatten
 * and Unflatten pass through the JSON methods. SerializeToBytes writes keys 1 to 3 and then an end
 * key, and DeserializeFromBytes loops until that end key, filling whichever field each key names.
 */
namespace Wild {
	using System;
	using UnityEngine;
	using Port;
	using SimpleJSON;

	public class VRToolTooltipsSerializer : ISerializer, IBinarySerializer {

		// Begin Fields

		public string libraryMsg;
		public string triggerMsg;
		public string wristMsg;

		// End Fields

		public const string ClassType = "VRtt";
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

			if (!string.IsNullOrEmpty(libraryMsg)) {node["libraryMsg"] = libraryMsg;}
			if (!string.IsNullOrEmpty(triggerMsg)) {node["triggerMsg"] = triggerMsg;}
			if (!string.IsNullOrEmpty(wristMsg)) {node["wristMsg"] = wristMsg;}

		}
		public virtual void DeserializeFromJson(JSONNode node) {
			// Any exception is swallowed, so fields assigned before a failure keep their new
			// values and later fields keep their old ones.
			try {

				// Deserialise Fields

				libraryMsg = node["libraryMsg"].Value;
				triggerMsg = node["triggerMsg"].Value;
				wristMsg = node["wristMsg"].Value;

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
			bs.Write(libraryMsg);
			bs.WriteKey(2);
			bs.Write(triggerMsg);
			bs.WriteKey(3);
			bs.Write(wristMsg);
		}

		public void DeserializeFromBytes(ByteSerializer bs) {
			byte key;
			while ((key = bs.ReadKey()) != bs.EndKey) {
				DeserializeDataFromBytes(key, bs);
			}
		}

		/// <summary>
		/// Keys other than 1, 2 and 3 match no case here and leave every field unchanged.
		/// </summary>
		protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			switch (key) {

			case 1:
				libraryMsg = bs.ReadString();
				break;
			case 2:
				triggerMsg = bs.ReadString();
				break;
			case 3:
				wristMsg = bs.ReadString();
				break;
			}
		}
	}
}
