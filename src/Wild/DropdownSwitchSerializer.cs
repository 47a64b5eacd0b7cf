using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Port;
using SimpleJSON;

namespace Wild {
	/// <summary>
	/// Represents a state of the Dropdown and can be serialized/deserialized
	/// </summary>
	public class DropdownSwitchSerializer : SwitchSerializer {
		/// <summary> idx of the dropdown at the time it was serialized </summary>
		public int index;
		
		/// <summary> Options in the dropdown </summary>
		public List<DropdownOptionSerializer> options = new List<DropdownOptionSerializer>();
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public const string ClassType = "Dp";
		
		/// <summary>
		/// The serialized names of the classes that match this serializer's type
		/// </summary>
		public override string Type() {
			return DropdownSwitchSerializer.ClassType;
		}
		
		// Json Serialize
		protected override void SerializeDataToJson(JSONNode node) {
			base.SerializeDataToJson(node);
			node["index"].AsInt = index;
			// Each option is written as its own JSON object, and the array is written even when
			// the list is empty.
			JSONNode options_json = new JSONArray();
			foreach(DropdownOptionSerializer options_i in options) {
				options_json.Add("", options_i.SerializeToJson());
			}
			node["options"] = options_json;
			
		}

		public override void DeserializeFromJson(JSONNode node) {
			base.DeserializeFromJson(node);
			try {
				index = node["index"].AsInt;
				// A null list is replaced so the loop below has somewhere to add options.
				if ( options == null ) {
					options = new List<DropdownOptionSerializer>();
				}
				JSONNode options_json = node["options"];
				// Options are appended to any the list already holds, so reading into a used
				// instance keeps the old ones too.
				for (int options_i = 0; options_i < options_json.Count; options_i++) {
					DropdownOptionSerializer options_to_add;
					// Options are always built as the base type, since no type tag is stored for
					// them.
					options_to_add = new DropdownOptionSerializer();
					options_to_add.DeserializeFromJson(options_json[options_i]);
					options.Add(options_to_add);
				}
			} catch (Exception) {
			}
		}

		// Binary Serialize
		protected override void SerializeDataToBytes(ByteSerializer bs) {
			base.SerializeDataToBytes(bs);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)5);
			bs.Write(index);
			//REQUIRED // tag/key, value pairs
			bs.WriteKey((byte)6);
			// write a count before the elements of this collection nested serializer
			bs.Write(options.Count);
			// The count goes first so the reader knows how many options follow, and each option
			// closes with its own end key.
			foreach (DropdownOptionSerializer options_i in options) {
				options_i.SerializeToBytes(bs);
			}
			
		}

		protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			switch (key) {
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 5:
				index = bs.ReadInt();
				break;
			//REQUIRED Case (Optionalize if serializing these has multiple)
			case 6:
				// read a count before the elements of this collection nested serializer
				int options_count = bs.ReadInt();
				// This follows the same append rule as the JSON path, so existing options are
				// kept.
				for (int options_i = 0; options_i < options_count; options_i++) {
					DropdownOptionSerializer options_to_add = new DropdownOptionSerializer();
					options_to_add.DeserializeFromBytes(bs);
					options.Add(options_to_add);
				}
				break;
			default:
				base.DeserializeDataFromBytes(key, bs);
				break;
			}
		}
	}
}
