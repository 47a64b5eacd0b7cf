/*
 * Extends the VR tool UI serializer with a list of action ids and a packed state integer. Each
 * form writes the base fields first. In bytes, the ids go under key 1 as a count followed by the
 * values, and the state goes under key 2.
 */
namespace Wild {
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using Port;
	using SimpleJSON;

	public class VRToolUIButtonsSerializer : VRToolUISerializer {

		// Begin Fields

		public List<int> actionIds = new List<int>();
		public int packedState;

		// End Fields

		public new const string ClassType = "VRtb";
		public override string Type() { return ClassType; }

		protected override void SerializeDataToJson(JSONNode node) {
			base.SerializeDataToJson(node);

			// Serialise Fields

			{var itemArray = new JSONArray();
			foreach (var item in actionIds) {itemArray.Add("", new JSONData(item));}
			node["actionIds"] = itemArray;}
			node["packedState"].AsInt = packedState;

		}
		public override void DeserializeFromJson(JSONNode node) {
			base.DeserializeFromJson(node);
			try {

				// Deserialise Fields

				if (actionIds == null) {
					actionIds = new List<int>();
				}
				{var itemArray = node["actionIds"];
				for (int i = 0; i < itemArray.Count; i++) {
					var item = itemArray[i];
					actionIds.Add(item.AsInt);
				}}
				packedState = node["packedState"].AsInt;

			} catch (Exception) {
			}
		}
		protected override void SerializeDataToBytes(ByteSerializer bs) {
			base.SerializeDataToBytes(bs);

			// Serialise Fields

			bs.WriteKey(1);
			{bs.Write(actionIds.Count);
			for(int i = 0; i < actionIds.Count; i++) {
				var item = actionIds[i];
				bs.Write(item);
			}}
			bs.WriteKey(2);
			bs.Write(packedState);
		}

		/// <summary>
		/// Keys 1 and 2 are handled here, and any other key is handed to the base reader.
		/// </summary>
		protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			switch (key) {

			case 1:
				{int count_actionIds = bs.ReadInt();
				for (int i = 0; i < count_actionIds; i++) {
					actionIds.Add(bs.ReadInt());
				}}
				break;
			case 2:
				packedState = bs.ReadInt();
				break;
			default:
				base.DeserializeDataFromBytes(key, bs);
				break;

			}
		}
	}
}
