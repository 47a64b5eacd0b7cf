using System;
using System.Xml.Serialization;
using Port;
using SimpleJSON;

namespace Wild {
	/// <summary>
	/// Serializer that represents a dropdown option and can be serialized/deserialized
	/// </summary>
	public class DropdownOptionSerializer : ISerializer, IBinarySerializer {
		/// <summary> The idx of the dropdown whe it is active </summary>
		public int index;
		
		/// <summary> Contents/text of the dropdown option </summary>
		public string value;
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "Dpo";
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public virtual string Type() {
			return DropdownOptionSerializer.ClassType;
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
			try {
				// Malformed input is swallowed, so the option may be left unchanged or partly set.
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
			node["index"].AsInt = index;
			// The value key is left out of the JSON when value is null or empty, while index is
			// always written.
			if ( !string.IsNullOrEmpty(value) ) {
				node["value"] = value;
			}
		}

		public virtual void DeserializeFromJson(JSONNode node) {
			try {
				// Index is read before value, so an exception on index leaves value unchanged.
				index = node["index"].AsInt;
				value = node["value"].Value;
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
			bs.Write(index);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)2);
			// Unlike the JSON path, value is written here whether or not it is empty.
			bs.Write(value);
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
			// The case numbers must match the keys written above: 1 for index as an int and 2 for
			// value as a string.
			switch (key) {
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 1:
				index = bs.ReadInt();
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 2:
				value = bs.ReadString();
				break;
			default:
				break;
			}
		}
	}
}
