using System;
using System.Xml.Serialization;
using Port;
using SimpleJSON;

namespace Wild {
	/// <summary>
	/// Represents the cursor and its state and can be serialized/deserialized
	/// </summary>
	public class CursorSerializer : ISerializer, IBinarySerializer {
		/// <summary> the size of the cursor </summary>
		public float size;
		/// <summary> the state of the cursor </summary>
		public int state;
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "Cu";
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public virtual string Type() {
			return CursorSerializer.ClassType;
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
			// Malformed input is swallowed, so the cursor keeps its old values or is only partly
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
			node["size"].AsFloat = size;
			node["state"].AsInt = state;
		}

		public virtual void DeserializeFromJson(JSONNode node) {
			try {
				// Size is read before state, so an exception on size leaves state unchanged.
				size = node["size"].AsFloat;
				state = node["state"].AsInt;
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
			// Size is a float, so case 1 must read it with ReadFloat, since a type mismatch on any
			// key shifts every later read.
			bs.Write(size);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)2);
			bs.Write(state);
		}

		/// <summary>
		/// Reads from the given ByteSerializer object and modifies the state of this instance
		/// </summary>
		public void DeserializeFromBytes( ByteSerializer bs) {
			byte key;
			// Pairs are read until the end key that SerializeToBytes appends, whatever order the
			// keys arrive in.
			while ((key = bs.ReadKey()) != bs.EndKey) {
				DeserializeDataFromBytes(key, bs);
			}
		}

		// Private
		protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			// The case numbers must match the keys written above: 1 for size and 2 for state.
			switch (key) {
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 1:
				size = bs.ReadFloat();
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 2:
				state = bs.ReadInt();
				break;
			default:
				break;
			}
		}
	}
}
