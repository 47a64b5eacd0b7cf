/*
 * Adds a list of integers to the dynamic VC serializer. It is stored as a JSON array, or in bytes
 * under key 2 as a count followed by each value.
 */
namespace Wild {
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using Port;
	using SimpleJSON;

	public class UIViewSerializer : DynamicVCSerializer {

		// Begin Fields

		public List<int> data = new List<int>();

		// End Fields

		public new const string ClassType = "UIV";
		public override string Type() { return ClassType; }

		protected override void SerializeDataToJson(JSONNode node) {
			base.SerializeDataToJson(node);

			// Serialise Fields

			{var itemArray = new JSONArray();
			foreach (var item in data) {itemArray.Add("", new JSONData(item));}
			node["data"] = itemArray;}

		}
		public override void DeserializeFromJson(JSONNode node) {
			base.DeserializeFromJson(node);
			try {

				// Deserialise Fields

				if (data == null) {
					data = new List<int>();
				}
				{var itemArray = node["data"];
				for (int i = 0; i < itemArray.Count; i++) {
					var item = itemArray[i];
					data.Add(item.AsInt);
				}}

			} catch (Exception) {
			}
		}
		protected override void SerializeDataToBytes(ByteSerializer bs) {
			base.SerializeDataToBytes(bs);

			// Serialise Fields

			bs.WriteKey(2);
			{bs.Write(data.Count);
			for(int i = 0; i < data.Count; i++) {
				var item = data[i];
				bs.Write(item);
			}}
		}

		protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			switch (key) {

			case 2:
				{int count_data = bs.ReadInt();
				for (int i = 0; i < count_data; i++) {
					data.Add(bs.ReadInt());
				}}
				break;
			default:
				base.DeserializeDataFromBytes(key, bs);
				break;

			}
		}
	}
}
