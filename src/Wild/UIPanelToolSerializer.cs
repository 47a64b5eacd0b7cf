/*
 * Adds a single show flag to the UI panel serializer, written after all of the panel's fields: as
 * 1 or 0 in JSON and under key 5 in bytes.
 */
namespace Wild {
	using System;
	using UnityEngine;
	using Port;
	using SimpleJSON;

	public class UIPanelToolSerializer : UIPanelSerializer {

		// Begin Fields

		public bool show;

		// End Fields

		public new const string ClassType = "UIPT";
		public override string Type() { return ClassType; }

		protected override void SerializeDataToJson(JSONNode node) {
			base.SerializeDataToJson(node);

			// Serialise Fields

			node["show"].AsInt = show ? 1 : 0;

		}
		public override void DeserializeFromJson(JSONNode node) {
			base.DeserializeFromJson(node);
			try {

				// Deserialise Fields

				show = node["show"].AsInt > 0;

			} catch (Exception) {
			}
		}
		protected override void SerializeDataToBytes(ByteSerializer bs) {
			base.SerializeDataToBytes(bs);

			// Serialise Fields

			bs.WriteKey(5);
			bs.Write(show);
		}

		protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			switch (key) {

			// Key 5 comes after the panel's keys 2 to 4, and every other key goes down to the
			// panel's reader.
			case 5:
				show = bs.ReadBool();
				break;
			default:
				base.DeserializeDataFromBytes(key, bs);
				break;

			}
		}
	}
}
