/*
 * Stores a list of strings with an integer version. In JSON these are a strings array and a
 * version number. In bytes they are key 1 with a count and the strings, then key 2 with the
 * version, then the end key. The byte reader loops over keys until the end key, so the two entries
 * may appear in either order.
 */
namespace Wild {
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using Port;
	using SimpleJSON;

	public class VersionedStringListSerializer : ISerializer, IBinarySerializer {

		// Begin Fields

		public List<string> strings = new List<string>();
		public int version;

		// End Fields

		public const string ClassType = "VSL";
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

			{var itemArray = new JSONArray();
			// Each string becomes its own JSON value, and an empty list gives an empty array.
			foreach (var item in strings) {itemArray.Add("", new JSONData(item));}
			node["strings"] = itemArray;}
			node["version"].AsInt = version;

		}
		public virtual void DeserializeFromJson(JSONNode node) {
			try {

				// Deserialise Fields

				if (strings == null) {
					strings = new List<string>();
				}
				{var itemArray = node["strings"];
				for (int i = 0; i < itemArray.Count; i++) {
					var item = itemArray[i];
					strings.Add(item.Value);
				}}
				// A failure inside the strings loop skips this line because the catch below
				// swallows it, and version then keeps its old value.
				version = node["version"].AsInt;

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
			{bs.Write(strings.Count);
			for(int i = 0; i < strings.Count; i++) {
				var item = strings[i];
				bs.Write(item);
			}}
			bs.WriteKey(2);
			bs.Write(version);
		}

		public void DeserializeFromBytes(ByteSerializer bs) {
			byte key;
			while ((key = bs.ReadKey()) != bs.EndKey) {
				DeserializeDataFromBytes(key, bs);
			}
		}

		protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			switch (key) {

			case 1:
				{int count_strings = bs.ReadInt();
				for (int i = 0; i < count_strings; i++) {
					strings.Add(bs.ReadString());
				}}
				break;
			case 2:
				version = bs.ReadInt();
				break;
			}
		}
	}
}
