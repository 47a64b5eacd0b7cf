/*
 * Extends the dynamic VC serializer with an optional nested contents object, a cursor position and
 * a cursor size. Both the JSON and the byte forms write the base class's fields first and then add
 * these. The nested object is stored together with its type code, so that reading can rebuild the
 * right subclass through Api.CreateSerializer.
 */
namespace Wild {
	using System;
	using UnityEngine;
	using Port;
	using SimpleJSON;

	public class UIPanelSerializer : DynamicVCSerializer {

		// Begin Fields

		public DynamicVCSerializer contents = new DynamicVCSerializer();
		public Vector2 cursorPos;
		public float cursorSize;

		// End Fields

		public new const string ClassType = "UIP";
		public override string Type() { return ClassType; }

		protected override void SerializeDataToJson(JSONNode node) {
			base.SerializeDataToJson(node);

			// Serialise Fields

			if (contents != null) {
				// The type code is stored beside the data under contents_t so that the reader can
				// choose the concrete class.
				node["contents"] = contents.SerializeToJson(null);
				node["contents_t"] = contents.Type();
			}
			node["cursorPos"] = Serializer.JsonFrom(cursorPos);
			node["cursorSize"].AsFloat = cursorSize;

		}
		public override void DeserializeFromJson(JSONNode node) {
			base.DeserializeFromJson(node);
			try {

				// Deserialise Fields

				var ctr = node["contents"];
				if (ctr == null) {
					contents = null;
				}
				else {
					var typeContents = (string)node["contents_t"];
					DynamicVCSerializer cntesCont;
					// When there is no type code, a plain DynamicVCSerializer is built and reading
					// still goes on.
					if (!string.IsNullOrEmpty(typeContents)) {
						cntesCont = Api.CreateSerializer<DynamicVCSerializer>(typeContents);
					}
					else {
						cntesCont = new DynamicVCSerializer();
					}
					cntesCont.DeserializeFromJson(ctr);
					contents = cntesCont;
				}
				cursorPos = Serializer.Vector2FromJson(node["cursorPos"]);
				cursorSize = node["cursorSize"].AsFloat;

			} catch (Exception) {
			}
		}
		protected override void SerializeDataToBytes(ByteSerializer bs) {
			base.SerializeDataToBytes(bs);

			// Serialise Fields

			bs.WriteKey(2);
			// After the field key, key 1 marks null and key 2 marks a value. A value is followed
			// by the type string and the nested object's own key stream, closed by its end key.
			if (contents == null) {
				bs.WriteKey(1);
			}
			else {
				bs.WriteKey(2);
				bs.Write(contents.Type());
				contents.SerializeToBytes(bs);
			}

			bs.WriteKey(3);
			Serializer.Vector2ToBytes(cursorPos, bs);
			bs.WriteKey(4);
			bs.Write(cursorSize);
		}

		protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			byte __key = 0;
			switch (key) {

			case 2:
				__key = bs.ReadKey();
				if (__key == 1) {
					contents = null;
				}
				else if (__key == 2) {
					contents = Api.CreateSerializer<DynamicVCSerializer>(bs.ReadString());
					contents.DeserializeFromBytes(bs);
				}
				else {
					throw (new Exception("Unknown null/not null key"));
				}
				break;

			case 3:
				cursorPos = Serializer.Vector2FromBytes(bs);
				break;
			case 4:
				cursorSize = bs.ReadFloat();
				break;
			// Any other key goes to the base class's reader, because the base writes its fields
			// into the same key stream first.
			default:
				base.DeserializeDataFromBytes(key, bs);
				break;

			}
		}
	}
}
