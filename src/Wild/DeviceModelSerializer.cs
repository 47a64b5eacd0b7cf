using System;
using System.Xml.Serialization;
using Port;
using SimpleJSON;
using UnityEngine.XR;

namespace Wild {
	/// <summary>
	/// Base class to allow DeviceModel to be serialized/deserialized
	/// </summary>
	public class DeviceModelSerializer : ISerializer, IBinarySerializer {
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "Dm";
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public virtual string Type() {
			// This is the base tag, and the empty hooks below let subclasses add fields while
			// sharing the read loop and end-key framing.
			return DeviceModelSerializer.ClassType;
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
		}

		/// <summary>
		/// This method reads nothing, so a subclass gets no fields from here when it calls base.
		/// </summary>
		public virtual void DeserializeFromJson(JSONNode node) {
		}

		/// <summary>
		/// Writes this instance to the given ByteSerializer object
		/// </summary>
		public void SerializeToBytes(ByteSerializer bs) {
			// An end key is written even with no fields, so the base output is a lone end key that
			// a reader stops on at once.
			this.SerializeDataToBytes(bs);
			// then terminate the class serializer
			bs.WriteEndKey();
		}
		
		// Private
		protected virtual void SerializeDataToBytes(ByteSerializer bs) {
		}

		/// <summary>
		/// Reads from the given ByteSerializer object and modifies the state of this instance
		/// </summary>
		public void DeserializeFromBytes( ByteSerializer bs) {
			byte key;
			// The loop ends on the end key, so with no subclass fields it exits after a single
			// read.
			while ((key = bs.ReadKey()) != bs.EndKey) {
				DeserializeDataFromBytes(key, bs);
			}
		}

		// Private
		protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
		}
	}
}
