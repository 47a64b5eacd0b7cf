/*
 * Extends the base tool serializer with the full state of one VR tool: a cursor hit point and
 * normal, tooltip texts and flags, a ray value and seven nested serializers for cursor, drag,
 * grab, input, controller model, teleport and UI. Both forms write the base fields first, then
 * these fields in a fixed order. Each nested serializer is written with its type code so that
 * reading can build the right subclass through Api.CreateSerializer. In the byte form a null
 * nested serializer is recorded as absent rather than skipped. The byte reader handles keys 1 to
 * 17 and hands any other key to the base.
 */
namespace Wild {
	using System;
	using UnityEngine;
	using Port;
	using SimpleJSON;

	public class VRToolSerializer : BaseToolSerializer {

		// Begin Fields

		public CursorSerializer cursor = new CursorSerializer();
		public Vector3 cursorNrm;
		public Vector3 cursorPos;
		public DragToolSerializer drag = new DragToolSerializer();
		public GrabToolSerializer grab = new GrabToolSerializer();
		public InputSerializer input = new InputSerializer();
		public string libraryTooltip;
		public ControllerModelSerializer mdl = new ControllerModelSerializer();
		public float rayz;
		public bool showLibraryTooltip;
		public bool showTooltips;
		public bool showVirtualMenu;
		public bool showWristTurnTooltip;
		public TeleportToolSerializer teleport = new TeleportToolSerializer();
		public string triggerTooltip;
		public VRToolUISerializer ui = new VRToolUISerializer();
		public string wristTooltip;

		// End Fields

		public new const string ClassType = "VRt";
		public override string Type() { return ClassType; }

		protected override void SerializeDataToJson(JSONNode node) {
			// The base fields go into the same node first, and this method then adds its own keys.
			base.SerializeDataToJson(node);

			// Serialise Fields

			if (cursor != null) {
				node["cursor"] = cursor.SerializeToJson(null);
				node["cursor_t"] = cursor.Type();
			}
			node["cursorNrm"] = Serializer.JsonFrom(cursorNrm);
			node["cursorPos"] = Serializer.JsonFrom(cursorPos);
			if (drag != null) {
				node["drag"] = drag.SerializeToJson(null);
				node["drag_t"] = drag.Type();
			}
			if (grab != null) {
				node["grab"] = grab.SerializeToJson(null);
				node["grab_t"] = grab.Type();
			}
			if (input != null) {
				node["input"] = input.SerializeToJson(null);
				node["input_t"] = input.Type();
			}
			// Empty or null tooltip strings are left out, as are the other two tooltip fields
			// below.
			if (!string.IsNullOrEmpty(libraryTooltip)) {node["libraryTooltip"] = libraryTooltip;}
			if (mdl != null) {
				node["mdl"] = mdl.SerializeToJson(null);
				node["mdl_t"] = mdl.Type();
			}
			node["rayz"].AsFloat = rayz;
			// Flags are stored as 1 or 0, and the reader treats any positive number as true.
			node["showLibraryTooltip"].AsInt = showLibraryTooltip ? 1 : 0;
			node["showTooltips"].AsInt = showTooltips ? 1 : 0;
			node["showVirtualMenu"].AsInt = showVirtualMenu ? 1 : 0;
			node["showWristTurnTooltip"].AsInt = showWristTurnTooltip ? 1 : 0;
			if (teleport != null) {
				node["teleport"] = teleport.SerializeToJson(null);
				node["teleport_t"] = teleport.Type();
			}
			if (!string.IsNullOrEmpty(triggerTooltip)) {node["triggerTooltip"] = triggerTooltip;}
			if (ui != null) {
				node["ui"] = ui.SerializeToJson(null);
				node["ui_t"] = ui.Type();
			}
			if (!string.IsNullOrEmpty(wristTooltip)) {node["wristTooltip"] = wristTooltip;}

		}
		public override void DeserializeFromJson(JSONNode node) {
			base.DeserializeFromJson(node);
			// An exception at any step is swallowed by the catch below, so the fields after the
			// failing one keep their previous values.
			try {

				// Deserialise Fields

				var cur = node["cursor"];
				// A missing cursor entry reads as null and clears the field. Otherwise the type
				// code in cursor_t picks the class, with CursorSerializer used when the code is
				// empty.
				if (cur == null) {
					cursor = null;
				}
				else {
					var typeCursor = (string)node["cursor_t"];
					CursorSerializer curCur;
					if (!string.IsNullOrEmpty(typeCursor)) {
						curCur = Api.CreateSerializer<CursorSerializer>(typeCursor);
					}
					else {
						curCur = new CursorSerializer();
					}
					curCur.DeserializeFromJson(cur);
					cursor = curCur;
				}
				cursorNrm = Serializer.Vector3FromJson(node["cursorNrm"]);
				cursorPos = Serializer.Vector3FromJson(node["cursorPos"]);
				var dra = node["drag"];
				if (dra == null) {
					drag = null;
				}
				else {
					var typeDrag = (string)node["drag_t"];
					DragToolSerializer draDra;
					if (!string.IsNullOrEmpty(typeDrag)) {
						draDra = Api.CreateSerializer<DragToolSerializer>(typeDrag);
					}
					else {
						draDra = new DragToolSerializer();
					}
					draDra.DeserializeFromJson(dra);
					drag = draDra;
				}
				var gra = node["grab"];
				if (gra == null) {
					grab = null;
				}
				else {
					var typeGrab = (string)node["grab_t"];
					GrabToolSerializer graGra;
					if (!string.IsNullOrEmpty(typeGrab)) {
						graGra = Api.CreateSerializer<GrabToolSerializer>(typeGrab);
					}
					else {
						graGra = new GrabToolSerializer();
					}
					graGra.DeserializeFromJson(gra);
					grab = graGra;
				}
				var inp = node["input"];
				if (inp == null) {
					input = null;
				}
				else {
					var typeInput = (string)node["input_t"];
					InputSerializer inpInp;
					if (!string.IsNullOrEmpty(typeInput)) {
						inpInp = Api.CreateSerializer<InputSerializer>(typeInput);
					}
					else {
						inpInp = new InputSerializer();
					}
					inpInp.DeserializeFromJson(inp);
					input = inpInp;
				}
				libraryTooltip = node["libraryTooltip"].Value;
				// The local named mdl shadows the field, which is why the field is reached through
				// this.mdl here.
				var mdl = node["mdl"];
				if (mdl == null) {
					this.mdl = null;
				}
				else {
					var typeMdl = (string)node["mdl_t"];
					ControllerModelSerializer mdlMdl;
					if (!string.IsNullOrEmpty(typeMdl)) {
						mdlMdl = Api.CreateSerializer<ControllerModelSerializer>(typeMdl);
					}
					else {
						mdlMdl = new ControllerModelSerializer();
					}
					mdlMdl.DeserializeFromJson(mdl);
					this.mdl = mdlMdl;
				}
				rayz = node["rayz"].AsFloat;
				showLibraryTooltip = node["showLibraryTooltip"].AsInt > 0;
				showTooltips = node["showTooltips"].AsInt > 0;
				showVirtualMenu = node["showVirtualMenu"].AsInt > 0;
				showWristTurnTooltip = node["showWristTurnTooltip"].AsInt > 0;
				var tel = node["teleport"];
				if (tel == null) {
					teleport = null;
				}
				else {
					var typeTeleport = (string)node["teleport_t"];
					TeleportToolSerializer telTel;
					if (!string.IsNullOrEmpty(typeTeleport)) {
						telTel = Api.CreateSerializer<TeleportToolSerializer>(typeTeleport);
					}
					else {
						telTel = new TeleportToolSerializer();
					}
					telTel.DeserializeFromJson(tel);
					teleport = telTel;
				}
				triggerTooltip = node["triggerTooltip"].Value;
				var uiu = node["ui"];
				if (uiu == null) {
					ui = null;
				}
				else {
					var typeUi = (string)node["ui_t"];
					VRToolUISerializer uiuUi;
					if (!string.IsNullOrEmpty(typeUi)) {
						uiuUi = Api.CreateSerializer<VRToolUISerializer>(typeUi);
					}
					else {
						uiuUi = new VRToolUISerializer();
					}
					// The nested data is read into the new instance before it is assigned, so the
					// field is replaced only once that read has finished without throwing.
					uiuUi.DeserializeFromJson(uiu);
					ui = uiuUi;
				}
				wristTooltip = node["wristTooltip"].Value;

			} catch (Exception) {
			}
		}
		protected override void SerializeDataToBytes(ByteSerializer bs) {
			base.SerializeDataToBytes(bs);

			// Serialise Fields

			bs.WriteKey(1);
			if (cursor == null) {
				bs.WriteKey(1);
			}
			else {
				bs.WriteKey(2);
				bs.Write(cursor.Type());
				cursor.SerializeToBytes(bs);
			}

			// Keys 2 and 3 carry the vectors directly, with no null marker, because value types
			// cannot be null.
			bs.WriteKey(2);
			Serializer.Vector3ToBytes(cursorNrm, bs);
			bs.WriteKey(3);
			Serializer.Vector3ToBytes(cursorPos, bs);
			bs.WriteKey(4);
			if (drag == null) {
				bs.WriteKey(1);
			}
			else {
				bs.WriteKey(2);
				bs.Write(drag.Type());
				drag.SerializeToBytes(bs);
			}

			bs.WriteKey(5);
			if (grab == null) {
				bs.WriteKey(1);
			}
			else {
				bs.WriteKey(2);
				bs.Write(grab.Type());
				grab.SerializeToBytes(bs);
			}

			bs.WriteKey(6);
			if (input == null) {
				bs.WriteKey(1);
			}
			else {
				bs.WriteKey(2);
				bs.Write(input.Type());
				input.SerializeToBytes(bs);
			}

			// Strings are written whatever their value, unlike the JSON form, which leaves out
			// empty ones.
			bs.WriteKey(7);
			bs.Write(libraryTooltip);
			bs.WriteKey(8);
			if (mdl == null) {
				bs.WriteKey(1);
			}
			else {
				bs.WriteKey(2);
				bs.Write(mdl.Type());
				mdl.SerializeToBytes(bs);
			}

			bs.WriteKey(9);
			bs.Write(rayz);
			bs.WriteKey(10);
			bs.Write(showLibraryTooltip);
			bs.WriteKey(11);
			bs.Write(showTooltips);
			bs.WriteKey(12);
			bs.Write(showVirtualMenu);
			bs.WriteKey(13);
			bs.Write(showWristTurnTooltip);
			bs.WriteKey(14);
			if (teleport == null) {
				bs.WriteKey(1);
			}
			else {
				bs.WriteKey(2);
				bs.Write(teleport.Type());
				teleport.SerializeToBytes(bs);
			}

			bs.WriteKey(15);
			bs.Write(triggerTooltip);
			bs.WriteKey(16);
			if (ui == null) {
				bs.WriteKey(1);
			}
			else {
				bs.WriteKey(2);
				bs.Write(ui.Type());
				ui.SerializeToBytes(bs);
			}

			bs.WriteKey(17);
			bs.Write(wristTooltip);
		}

		protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs) {
			// Holds the null-or-value marker read after a nested field's key. Each case assigns it
			// before testing it, so its starting 0 is never tested.
			byte __key = 0;
			switch (key) {

			case 1:
				// Marker 1 sets the field to null. Marker 2 reads a type string, builds that class
				// and lets it read its own keys up to its end key. Any other marker throws an
				// exception out of DeserializeFromBytes.
				__key = bs.ReadKey();
				if (__key == 1) {
					cursor = null;
				}
				else if (__key == 2) {
					cursor = Api.CreateSerializer<CursorSerializer>(bs.ReadString());
					cursor.DeserializeFromBytes(bs);
				}
				else {
					throw (new Exception("Unknown null/not null key"));
				}
				break;

			case 2:
				cursorNrm = Serializer.Vector3FromBytes(bs);
				break;
			case 3:
				cursorPos = Serializer.Vector3FromBytes(bs);
				break;
			case 4:
				__key = bs.ReadKey();
				if (__key == 1) {
					drag = null;
				}
				else if (__key == 2) {
					drag = Api.CreateSerializer<DragToolSerializer>(bs.ReadString());
					drag.DeserializeFromBytes(bs);
				}
				else {
					throw (new Exception("Unknown null/not null key"));
				}
				break;

			case 5:
				__key = bs.ReadKey();
				if (__key == 1) {
					grab = null;
				}
				else if (__key == 2) {
					grab = Api.CreateSerializer<GrabToolSerializer>(bs.ReadString());
					grab.DeserializeFromBytes(bs);
				}
				else {
					throw (new Exception("Unknown null/not null key"));
				}
				break;

			case 6:
				__key = bs.ReadKey();
				if (__key == 1) {
					input = null;
				}
				else if (__key == 2) {
					input = Api.CreateSerializer<InputSerializer>(bs.ReadString());
					input.DeserializeFromBytes(bs);
				}
				else {
					throw (new Exception("Unknown null/not null key"));
				}
				break;

			case 7:
				libraryTooltip = bs.ReadString();
				break;
			case 8:
				__key = bs.ReadKey();
				if (__key == 1) {
					mdl = null;
				}
				else if (__key == 2) {
					mdl = Api.CreateSerializer<ControllerModelSerializer>(bs.ReadString());
					mdl.DeserializeFromBytes(bs);
				}
				else {
					throw (new Exception("Unknown null/not null key"));
				}
				break;

			case 9:
				rayz = bs.ReadFloat();
				break;
			case 10:
				showLibraryTooltip = bs.ReadBool();
				break;
			case 11:
				showTooltips = bs.ReadBool();
				break;
			case 12:
				showVirtualMenu = bs.ReadBool();
				break;
			case 13:
				showWristTurnTooltip = bs.ReadBool();
				break;
			case 14:
				__key = bs.ReadKey();
				if (__key == 1) {
					teleport = null;
				}
				else if (__key == 2) {
					teleport = Api.CreateSerializer<TeleportToolSerializer>(bs.ReadString());
					teleport.DeserializeFromBytes(bs);
				}
				else {
					throw (new Exception("Unknown null/not null key"));
				}
				break;

			case 15:
				triggerTooltip = bs.ReadString();
				break;
			case 16:
				__key = bs.ReadKey();
				if (__key == 1) {
					ui = null;
				}
				else if (__key == 2) {
					ui = Api.CreateSerializer<VRToolUISerializer>(bs.ReadString());
					ui.DeserializeFromBytes(bs);
				}
				else {
					throw (new Exception("Unknown null/not null key"));
				}
				break;

			case 17:
				wristTooltip = bs.ReadString();
				break;
			// Any key not listed here goes to the base class's reader, because the base wrote its
			// fields into the same stream first.
			default:
				base.DeserializeDataFromBytes(key, bs);
				break;

			}
		}
	}
}
