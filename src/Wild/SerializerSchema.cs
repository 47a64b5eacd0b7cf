/*
 * Saves tool, UI and tour state as JSON (through SimpleJSON) and as a keyed binary stream read and
 * written by Port.ByteSerializer. Every class has the same two paths: public entry points
 * (Flatten, SerializeToJson, SerializeToBytes) call protected virtual hooks that write each field,
 * and the readers call matching hooks that fill the fields back in. In binary, each field is a
 * small key byte followed by its value, and an end key closes the object; the reader loops over
 * keys until that end key and hands each one to a switch. Subclasses override the hooks and call
 * the base first. Keys a subclass does not know fall through to its base. Nested serializers are
 * written with their Type() tag so the reader can rebuild the same class through
 * Api.CreateSerializer.
 */
using System;
using System.Collections.Generic;
using SimpleJSON;
using Port;
using UnityEngine;

namespace Wild
{
	/// <summary>
	/// Holds two flags, an int and a float. It writes them as binary keys 1 to 4, and in JSON it
	/// stores the flags as 0/1 ints.
	/// </summary>
	public class SwitchSerializer : ISerializer, IBinarySerializer
	{
		public bool active;
		public bool focused;
		public int type;
		public float value;
		/// <summary>
		/// Tag returned by Type(). A parent that nests this object writes the tag next to it, so
		/// the reader can pick this class again.
		/// </summary>
		public const string ClassType = "Sw";
		public virtual string Type() { return ClassType; }

		public string Flatten( Port.IKeyFilter filter = null ) { return SerializeToJson( filter ).ToString(); }
		/// <summary>
		/// Any parse or read exception is swallowed. The object keeps whatever fields were assigned
		/// before the failure.
		/// </summary>
		public void Unflatten( string data ) {
			try {
				DeserializeFromJson( JSON.Parse( data ) );
			} catch( Exception e ) {
				// Do nothing.
			}
		}

		public JSONNode SerializeToJson( Port.IKeyFilter filter = null )
		{
			// Starts from an empty JSON object so that the indexer assignments in
			// SerializeDataToJson add new keys to it.
			JSONNode n = JSONNode.Parse( "{}" );
			SerializeDataToJson( n );
			return n;
		}

		/// <summary>
		/// Protected virtual hook. An override calls the base first and then adds its own keys to
		/// the same node, giving one flat JSON object per instance.
		/// </summary>
		protected virtual void SerializeDataToJson( JSONNode node ) {
			node["active"].AsInt = this.active ? 1 : 0;
			node["focused"].AsInt = this.focused ? 1 : 0;
			node["type"].AsInt = this.type;
			node["value"].AsFloat = this.value;
		}
		public virtual void DeserializeFromJson( JSONNode node ) {
			try {
				// Any value above zero reads as true. The 1 and 0 written by SerializeDataToJson
				// round-trip to true and false.
				this.active = node["active"].AsInt > 0;
				this.focused = node["focused"].AsInt > 0;
				this.type = node["type"].AsInt;
				this.value = node["value"].AsFloat;
			} catch( Exception e ) {
			}
		}

		/// <summary>
		/// The data is followed by one end key. That key marks where DeserializeFromBytes stops, so
		/// this object's bytes can sit inside a parent's stream.
		/// </summary>
		public void SerializeToBytes( Port.ByteSerializer bs )
		{
			this.SerializeDataToBytes( bs );
			bs.WriteEndKey();
		}
		/// <summary>
		/// Writes key/value pairs with keys 1 to 4. The switch in DeserializeDataFromBytes must use
		/// the same key numbers and read the same value type for each.
		/// </summary>
		protected virtual void SerializeDataToBytes( Port.ByteSerializer bs ) {
			bs.WriteKey((byte) 1);
			bs.Write(this.active);
			bs.WriteKey((byte) 2);
			bs.Write(this.focused);
			bs.WriteKey((byte) 3);
			bs.Write(this.type);
			bs.WriteKey((byte) 4);
			bs.Write(this.value);
		}
		/// <summary>
		/// Keeps reading keys until EndKey and dispatches each one. Each key is handled on its own,
		/// so the order of keys in the stream does not change the result.
		/// </summary>
		public void DeserializeFromBytes( Port.ByteSerializer bs )
		{
			byte key;
			while( ( key = bs.ReadKey() ) != bs.EndKey ) {
				DeserializeDataFromBytes( key, bs );
			}
		}
		/// <summary>
		/// A key outside 1 to 4 matches no case, and no value is read for it here.
		/// </summary>
		protected virtual void DeserializeDataFromBytes( byte key, Port.ByteSerializer bs ) {
			switch( key ) {
				case 1:
					this.active = bs.ReadBool();
					break;
				case 2:
					this.focused = bs.ReadBool();
					break;
				case 3:
					this.type = bs.ReadInt();
					break;
				case 4:
					this.value = bs.ReadFloat();
					break;
			}
		}
	}

	/// <summary>
	/// Holds ten teleport values, four of them Vector3. It uses the same JSON and binary scheme,
	/// with keys 1 to 10 in field order.
	/// </summary>
	public class TeleportToolSerializer : ISerializer, IBinarySerializer
	{
		public Vector3 arcEndPos;
		public float arcHeight;
		public int curveType;
		public bool enabled;
		public Vector3 endNormal;
		public Vector3 endPos;
		public float endSize;
		public bool hitFrame;
		public Vector3 start;
		public int state;
		public const string ClassType = "Te";
		public virtual string Type() { return ClassType; }

		public string Flatten( Port.IKeyFilter filter = null ) { return SerializeToJson( filter ).ToString(); }
		public void Unflatten( string data ) {
			try {
				DeserializeFromJson( JSON.Parse( data ) );
			} catch( Exception e ) {
				// Do nothing.
			}
		}

		public JSONNode SerializeToJson( Port.IKeyFilter filter = null )
		{
			JSONNode n = JSONNode.Parse( "{}" );
			SerializeDataToJson( n );
			return n;
		}

		protected virtual void SerializeDataToJson( JSONNode node ) {
			// Vectors are stored as nested JSON built by Serializer.JsonFrom and read back by
			// Serializer.Vector3FromJson, so those two helpers set their layout.
			node["arcEndPos"] = Serializer.JsonFrom( this.arcEndPos );
			node["arcHeight"].AsFloat = this.arcHeight;
			node["curveType"].AsInt = this.curveType;
			node["enabled"].AsInt = this.enabled ? 1 : 0;
			node["endNormal"] = Serializer.JsonFrom( this.endNormal );
			node["endPos"] = Serializer.JsonFrom( this.endPos );
			node["endSize"].AsFloat = this.endSize;
			node["hitFrame"].AsInt = this.hitFrame ? 1 : 0;
			node["start"] = Serializer.JsonFrom( this.start );
			node["state"].AsInt = this.state;
		}
		public virtual void DeserializeFromJson( JSONNode node ) {
			try {
				// All fields are read inside one try. If a read throws, the fields after it keep
				// their old values.
				this.arcEndPos = Serializer.Vector3FromJson( node["arcEndPos"] );
				this.arcHeight = node["arcHeight"].AsFloat;
				this.curveType = node["curveType"].AsInt;
				this.enabled = node["enabled"].AsInt > 0;
				this.endNormal = Serializer.Vector3FromJson( node["endNormal"] );
				this.endPos = Serializer.Vector3FromJson( node["endPos"] );
				this.endSize = node["endSize"].AsFloat;
				this.hitFrame = node["hitFrame"].AsInt > 0;
				this.start = Serializer.Vector3FromJson( node["start"] );
				this.state = node["state"].AsInt;
			} catch( Exception e ) {
			}
		}

		public void SerializeToBytes( Port.ByteSerializer bs )
		{
			this.SerializeDataToBytes( bs );
			bs.WriteEndKey();
		}
		/// <summary>
		/// Vector fields go through Serializer.Vector3ToBytes, and their bytes must be read back
		/// with Serializer.Vector3FromBytes under the same key.
		/// </summary>
		protected virtual void SerializeDataToBytes( Port.ByteSerializer bs ) {
			bs.WriteKey((byte) 1);
			Serializer.Vector3ToBytes( this.arcEndPos, bs );
			bs.WriteKey((byte) 2);
			bs.Write(this.arcHeight);
			bs.WriteKey((byte) 3);
			bs.Write(this.curveType);
			bs.WriteKey((byte) 4);
			bs.Write(this.enabled);
			bs.WriteKey((byte) 5);
			Serializer.Vector3ToBytes( this.endNormal, bs );
			bs.WriteKey((byte) 6);
			Serializer.Vector3ToBytes( this.endPos, bs );
			bs.WriteKey((byte) 7);
			bs.Write(this.endSize);
			bs.WriteKey((byte) 8);
			bs.Write(this.hitFrame);
			bs.WriteKey((byte) 9);
			Serializer.Vector3ToBytes( this.start, bs );
			bs.WriteKey((byte) 10);
			bs.Write(this.state);
		}
		public void DeserializeFromBytes( Port.ByteSerializer bs )
		{
			byte key;
			while( ( key = bs.ReadKey() ) != bs.EndKey ) {
				DeserializeDataFromBytes( key, bs );
			}
		}
		protected virtual void DeserializeDataFromBytes( byte key, Port.ByteSerializer bs ) {
			switch( key ) {
				case 1:
					this.arcEndPos = Serializer.Vector3FromBytes( bs );
					break;
				case 2:
					this.arcHeight = bs.ReadFloat();
					break;
				case 3:
					this.curveType = bs.ReadInt();
					break;
				case 4:
					this.enabled = bs.ReadBool();
					break;
				case 5:
					this.endNormal = Serializer.Vector3FromBytes( bs );
					break;
				case 6:
					this.endPos = Serializer.Vector3FromBytes( bs );
					break;
				case 7:
					this.endSize = bs.ReadFloat();
					break;
				case 8:
					this.hitFrame = bs.ReadBool();
					break;
				case 9:
					this.start = Serializer.Vector3FromBytes( bs );
					break;
				case 10:
					this.state = bs.ReadInt();
					break;
			}
		}
	}

	/// <summary>
	/// Extends ToolHeadSerializer with a Quaternion color, so its binary stream holds the base's
	/// keys 1 and 2 plus key 3.
	/// </summary>
	public class TemplateToolSerializer : ToolHeadSerializer
	{
		public Quaternion color;
		public const string ClassType = "Tts";
		/// <summary>
		/// Overriding Type makes a parent write "Tts" for a nested instance. Api.CreateSerializer
		/// can then rebuild this subclass instead of a plain ToolHeadSerializer.
		/// </summary>
		public override string Type() { return ClassType; }

		protected override void SerializeDataToJson( JSONNode node ) {
			// The base writes its keys first, then color is added to the same node.
			base.SerializeDataToJson( node );
			node["color"] = Serializer.JsonFrom( this.color );
		}
		public override void DeserializeFromJson( JSONNode node ) {
			// The base reads its fields in its own try. A failure there still lets color be read
			// by the try below.
			base.DeserializeFromJson( node );
			try {
				this.color = Serializer.QuaternionFromJson( node["color"] );
			} catch( Exception e ) {
			}
		}

		/// <summary>
		/// The base hook writes keys 1 and 2 with no end key. Key 3 follows, and the public
		/// SerializeToBytes adds the single end key after everything.
		/// </summary>
		protected override void SerializeDataToBytes( Port.ByteSerializer bs ) {
			base.SerializeDataToBytes( bs );
			bs.WriteKey((byte) 3);
			Serializer.QuaternionToBytes( this.color, bs );
		}
		/// <summary>
		/// Only key 3 is handled here; every other key goes to ToolHeadSerializer. For that reason
		/// key 3 must not reuse a base key number.
		/// </summary>
		protected override void DeserializeDataFromBytes( byte key, Port.ByteSerializer bs ) {
			switch( key ) {
				case 3:
					this.color = Serializer.QuaternionFromBytes( bs );
					break;
				default:
					base.DeserializeDataFromBytes( key, bs );
					break;
			}
		}
	}

	/// <summary>
	/// Extends VRToolSerializer with cursor, tooltip-video and controller settings and two nested
	/// serializers. Its own binary keys are 18 to 27, and any other key is handed to
	/// VRToolSerializer.
	/// </summary>
	public class ToolBodySerializer : VRToolSerializer
	{
		public bool forceDefaultCursor;
		public bool showControllerModel;
		public bool showVRUICursor;
		public bool showVidButtonTooltip;
		public Quaternion tooltipVidButtonRot;
		public bool tooltipVidOpen;
		public string tooltipVidUrl;
		public float vruiCursorScale;
		/// <summary>
		/// Both nested fields start as new instances, so a freshly built object writes them as
		/// present rather than null.
		/// </summary>
		public ToolHeadSerializer toolHead = new ToolHeadSerializer();
		public TransformSerializer tooltipVidTransform = new TransformSerializer();
		public const string ClassType = "Tb";
		public override string Type() { return ClassType; }

		protected override void SerializeDataToJson( JSONNode node ) {
			base.SerializeDataToJson( node );
			node["forceDefaultCursor"].AsInt = this.forceDefaultCursor ? 1 : 0;
			node["showControllerModel"].AsInt = this.showControllerModel ? 1 : 0;
			node["showVRUICursor"].AsInt = this.showVRUICursor ? 1 : 0;
			node["showVidButtonTooltip"].AsInt = this.showVidButtonTooltip ? 1 : 0;
			// A null toolHead writes no key at all. On reading, the missing key sets toolHead back
			// to null. The "_t" key carries the Type() tag that picks the class when reading.
			if( this.toolHead != null ) {
				node["toolHead"] = this.toolHead.SerializeToJson();
				node["toolHead_t"] = this.toolHead.Type();
			}
			node["tooltipVidButtonRot"] = Serializer.JsonFrom( this.tooltipVidButtonRot );
			node["tooltipVidOpen"].AsInt = this.tooltipVidOpen ? 1 : 0;
			if( this.tooltipVidTransform != null ) {
				node["tooltipVidTransform"] = this.tooltipVidTransform.SerializeToJson();
				node["tooltipVidTransform_t"] = this.tooltipVidTransform.Type();
			}
			// A null or empty url writes no JSON key, unlike the binary path, which writes the
			// string unconditionally.
			if( !string.IsNullOrEmpty( this.tooltipVidUrl ) ) {
				node["tooltipVidUrl"] = this.tooltipVidUrl;
			}
			node["vruiCursorScale"].AsFloat = this.vruiCursorScale;
		}
		public override void DeserializeFromJson( JSONNode node ) {
			base.DeserializeFromJson( node );
			try {
				this.forceDefaultCursor = node["forceDefaultCursor"].AsInt > 0;
				this.showControllerModel = node["showControllerModel"].AsInt > 0;
				this.showVRUICursor = node["showVRUICursor"].AsInt > 0;
				this.showVidButtonTooltip = node["showVidButtonTooltip"].AsInt > 0;
				// A node that is absent here means the field was null when written, so the field
				// is set to null. Otherwise the "_t" tag picks the class, and a missing or empty
				// tag falls back to a plain ToolHeadSerializer. For example, a
				// TemplateToolSerializer written with tag "Tts" is rebuilt as that subclass, with
				// its color.
				JSONNode toolHeadData = node["toolHead"];
				if( toolHeadData == null ) {
					this.toolHead = null;
				} else {
					string toolHead_t = node["toolHead_t"];
					ToolHeadSerializer toolHeadSerializer;
					if( !string.IsNullOrEmpty( toolHead_t ) ) {
						toolHeadSerializer = Api.CreateSerializer<ToolHeadSerializer>( toolHead_t );
					} else {
						toolHeadSerializer = new ToolHeadSerializer();
					}
					toolHeadSerializer.DeserializeFromJson( toolHeadData );
					// The field is replaced only after the new serializer has read its data, so an
					// exception inside it leaves the old toolHead in place.
					this.toolHead = toolHeadSerializer;
				}
				this.tooltipVidButtonRot = Serializer.QuaternionFromJson( node["tooltipVidButtonRot"] );
				this.tooltipVidOpen = node["tooltipVidOpen"].AsInt > 0;
				// Same null, tag and fallback handling as toolHead, this time for the nested
				// transform.
				JSONNode tooltipVidTransformData = node["tooltipVidTransform"];
				if( tooltipVidTransformData == null ) {
					this.tooltipVidTransform = null;
				} else {
					string tooltipVidTransform_t = node["tooltipVidTransform_t"];
					TransformSerializer tooltipVidTransformSerializer;
					if( !string.IsNullOrEmpty( tooltipVidTransform_t ) ) {
						tooltipVidTransformSerializer = Api.CreateSerializer<TransformSerializer>( tooltipVidTransform_t );
					} else {
						tooltipVidTransformSerializer = new TransformSerializer();
					}
					tooltipVidTransformSerializer.DeserializeFromJson( tooltipVidTransformData );
					this.tooltipVidTransform = tooltipVidTransformSerializer;
				}
				this.tooltipVidUrl = node["tooltipVidUrl"].Value;
				this.vruiCursorScale = node["vruiCursorScale"].AsFloat;
			} catch( Exception e ) {
			}
		}

		/// <summary>
		/// After the base keys, a nullable nested field is written as its key, then marker 1 for
		/// null, or marker 2 followed by the Type() string and the child's whole stream including
		/// its own end key. For example, a plain toolHead produces 22, 2, "The", 1, flag, 2, flag,
		/// end key.
		/// </summary>
		protected override void SerializeDataToBytes( Port.ByteSerializer bs ) {
			base.SerializeDataToBytes( bs );
			bs.WriteKey((byte) 18);
			bs.Write(this.forceDefaultCursor);
			bs.WriteKey((byte) 19);
			bs.Write(this.showControllerModel);
			bs.WriteKey((byte) 20);
			bs.Write(this.showVRUICursor);
			bs.WriteKey((byte) 21);
			bs.Write(this.showVidButtonTooltip);
			bs.WriteKey((byte) 22);
			// The marker is written with WriteKey, so the reader reads it back with ReadKey.
			if ( this.toolHead == null ) {
				bs.WriteKey((byte) 1);
			} else {
				bs.WriteKey((byte) 2);
				bs.Write(this.toolHead.Type());
				this.toolHead.SerializeToBytes(bs);
			}
			bs.WriteKey((byte) 23);
			Serializer.QuaternionToBytes( this.tooltipVidButtonRot, bs );
			bs.WriteKey((byte) 24);
			bs.Write(this.tooltipVidOpen);
			bs.WriteKey((byte) 25);
			if ( this.tooltipVidTransform == null ) {
				bs.WriteKey((byte) 1);
			} else {
				bs.WriteKey((byte) 2);
				bs.Write(this.tooltipVidTransform.Type());
				this.tooltipVidTransform.SerializeToBytes(bs);
			}
			bs.WriteKey((byte) 26);
			bs.Write(this.tooltipVidUrl);
			bs.WriteKey((byte) 27);
			bs.Write(this.vruiCursorScale);
		}
		/// <summary>
		/// b holds the null/not-null marker read for a nested field.
		/// </summary>
		protected override void DeserializeDataFromBytes( byte key, Port.ByteSerializer bs ) {
			byte b = 0;
			switch( key ) {
				case 18:
					this.forceDefaultCursor = bs.ReadBool();
					break;
				case 19:
					this.showControllerModel = bs.ReadBool();
					break;
				case 20:
					this.showVRUICursor = bs.ReadBool();
					break;
				case 21:
					this.showVidButtonTooltip = bs.ReadBool();
					break;
				case 22:
					// The marker is 1 for null and 2 for present, as written by
					// SerializeDataToBytes.
					b = bs.ReadKey();
					if (b == 1) {
						this.toolHead = null;
					} else if(b == 2) {
						// The type string comes first so Api.CreateSerializer can pick the class.
						// The child's DeserializeFromBytes then reads up to its own end key,
						// leaving the stream at this object's next key.
						this.toolHead = Api.CreateSerializer<ToolHeadSerializer>( bs.ReadString() );
						this.toolHead.DeserializeFromBytes(bs);
					} else {
						// Any marker other than 1 or 2 throws. No catch exists on the binary path,
						// so the exception leaves DeserializeFromBytes.
						throw new System.Exception("Unknown null/not null key");
					}
					
					break;
				case 23:
					this.tooltipVidButtonRot = Serializer.QuaternionFromBytes( bs );
					break;
				case 24:
					this.tooltipVidOpen = bs.ReadBool();
					break;
				case 25:
					// Same marker handling as key 22, for the nested transform.
					b = bs.ReadKey();
					if (b == 1) {
						this.tooltipVidTransform = null;
					} else if(b == 2) {
						this.tooltipVidTransform = Api.CreateSerializer<TransformSerializer>( bs.ReadString() );
						this.tooltipVidTransform.DeserializeFromBytes(bs);
					} else {
						throw new System.Exception("Unknown null/not null key");
					}
					
					break;
				case 26:
					this.tooltipVidUrl = bs.ReadString();
					break;
				case 27:
					this.vruiCursorScale = bs.ReadFloat();
					break;
				default:
					// Keys not in 18 to 27 belong to VRToolSerializer.
					base.DeserializeDataFromBytes( key, bs );
					break;
			}
		}
	}

	/// <summary>
	/// Extends VRToolSerializer with cursor ray, library and offhand UI state and three nullable
	/// nested serializers. Its own binary keys are 18 to 29, and other keys go to the base. These
	/// numbers overlap ToolBodySerializer's, but each class has its own switch.
	/// </summary>
	public class ToolHandSerializer : VRToolSerializer
	{
		public int activeOffhandUI;
		public Vector3 cursorRayDir;
		public Vector3 cursorRayStart;
		public float cursorSize;
		public Quaternion libraryButtonRot;
		public bool libraryOpen;
		public int localTimezone;
		public bool showOffhandUI;
		public bool showVRUICursor;
		/// <summary>
		/// The nested fields start as new instances, so they are written as present unless set to
		/// null.
		/// </summary>
		public AccordionUISerializer accordionData = new AccordionUISerializer();
		public DynamicVCSerializer toolSettingsUI = new DynamicVCSerializer();
		public VisibilityUISerializer visibilityData = new VisibilityUISerializer();
		public const string ClassType = "Th";
		public override string Type() { return ClassType; }

		protected override void SerializeDataToJson( JSONNode node ) {
			base.SerializeDataToJson( node );
			// Absent nested objects write no key, and the reader turns a missing key back into
			// null. The "_t" tag records the class.
			if( this.accordionData != null ) {
				node["accordionData"] = this.accordionData.SerializeToJson();
				node["accordionData_t"] = this.accordionData.Type();
			}
			node["activeOffhandUI"].AsInt = this.activeOffhandUI;
			node["cursorRayDir"] = Serializer.JsonFrom( this.cursorRayDir );
			node["cursorRayStart"] = Serializer.JsonFrom( this.cursorRayStart );
			node["cursorSize"].AsFloat = this.cursorSize;
			node["libraryButtonRot"] = Serializer.JsonFrom( this.libraryButtonRot );
			node["libraryOpen"].AsInt = this.libraryOpen ? 1 : 0;
			node["localTimezone"].AsInt = this.localTimezone;
			node["showOffhandUI"].AsInt = this.showOffhandUI ? 1 : 0;
			node["showVRUICursor"].AsInt = this.showVRUICursor ? 1 : 0;
			if( this.toolSettingsUI != null ) {
				node["toolSettingsUI"] = this.toolSettingsUI.SerializeToJson();
				node["toolSettingsUI_t"] = this.toolSettingsUI.Type();
			}
			if( this.visibilityData != null ) {
				node["visibilityData"] = this.visibilityData.SerializeToJson();
				node["visibilityData_t"] = this.visibilityData.Type();
			}
		}
		public override void DeserializeFromJson( JSONNode node ) {
			base.DeserializeFromJson( node );
			try {
				// Each nested node is read the same way: absent means null, otherwise the tag
				// picks the class, with the base class as the fallback when the tag is empty.
				JSONNode accordionDataData = node["accordionData"];
				if( accordionDataData == null ) {
					this.accordionData = null;
				} else {
					string accordionData_t = node["accordionData_t"];
					AccordionUISerializer accordionDataSerializer;
					if( !string.IsNullOrEmpty( accordionData_t ) ) {
						accordionDataSerializer = Api.CreateSerializer<AccordionUISerializer>( accordionData_t );
					} else {
						accordionDataSerializer = new AccordionUISerializer();
					}
					accordionDataSerializer.DeserializeFromJson( accordionDataData );
					this.accordionData = accordionDataSerializer;
				}
				this.activeOffhandUI = node["activeOffhandUI"].AsInt;
				this.cursorRayDir = Serializer.Vector3FromJson( node["cursorRayDir"] );
				this.cursorRayStart = Serializer.Vector3FromJson( node["cursorRayStart"] );
				this.cursorSize = node["cursorSize"].AsFloat;
				this.libraryButtonRot = Serializer.QuaternionFromJson( node["libraryButtonRot"] );
				this.libraryOpen = node["libraryOpen"].AsInt > 0;
				this.localTimezone = node["localTimezone"].AsInt;
				this.showOffhandUI = node["showOffhandUI"].AsInt > 0;
				this.showVRUICursor = node["showVRUICursor"].AsInt > 0;
				JSONNode toolSettingsUIData = node["toolSettingsUI"];
				if( toolSettingsUIData == null ) {
					this.toolSettingsUI = null;
				} else {
					string toolSettingsUI_t = node["toolSettingsUI_t"];
					DynamicVCSerializer toolSettingsUISerializer;
					if( !string.IsNullOrEmpty( toolSettingsUI_t ) ) {
						toolSettingsUISerializer = Api.CreateSerializer<DynamicVCSerializer>( toolSettingsUI_t );
					} else {
						toolSettingsUISerializer = new DynamicVCSerializer();
					}
					toolSettingsUISerializer.DeserializeFromJson( toolSettingsUIData );
					this.toolSettingsUI = toolSettingsUISerializer;
				}
				// visibilityData is read last inside the shared try. An exception in an earlier
				// field skips it and leaves its old value.
				JSONNode visibilityDataData = node["visibilityData"];
				if( visibilityDataData == null ) {
					this.visibilityData = null;
				} else {
					string visibilityData_t = node["visibilityData_t"];
					VisibilityUISerializer visibilityDataSerializer;
					if( !string.IsNullOrEmpty( visibilityData_t ) ) {
						visibilityDataSerializer = Api.CreateSerializer<VisibilityUISerializer>( visibilityData_t );
					} else {
						visibilityDataSerializer = new VisibilityUISerializer();
					}
					visibilityDataSerializer.DeserializeFromJson( visibilityDataData );
					this.visibilityData = visibilityDataSerializer;
				}
			} catch( Exception e ) {
			}
		}

		/// <summary>
		/// The nested fields use keys 18, 28 and 29, each followed by marker 1 for null, or marker
		/// 2, the Type() string and the child's full stream.
		/// </summary>
		protected override void SerializeDataToBytes( Port.ByteSerializer bs ) {
			base.SerializeDataToBytes( bs );
			bs.WriteKey((byte) 18);
			// The marker makes null round-trip. Without it, the reader could not tell an absent
			// object from one whose stream starts at once.
			if ( this.accordionData == null ) {
				bs.WriteKey((byte) 1);
			} else {
				bs.WriteKey((byte) 2);
				bs.Write(this.accordionData.Type());
				this.accordionData.SerializeToBytes(bs);
			}
			bs.WriteKey((byte) 19);
			bs.Write(this.activeOffhandUI);
			bs.WriteKey((byte) 20);
			Serializer.Vector3ToBytes( this.cursorRayDir, bs );
			bs.WriteKey((byte) 21);
			Serializer.Vector3ToBytes( this.cursorRayStart, bs );
			bs.WriteKey((byte) 22);
			bs.Write(this.cursorSize);
			bs.WriteKey((byte) 23);
			Serializer.QuaternionToBytes( this.libraryButtonRot, bs );
			bs.WriteKey((byte) 24);
			bs.Write(this.libraryOpen);
			bs.WriteKey((byte) 25);
			bs.Write(this.localTimezone);
			bs.WriteKey((byte) 26);
			bs.Write(this.showOffhandUI);
			bs.WriteKey((byte) 27);
			bs.Write(this.showVRUICursor);
			bs.WriteKey((byte) 28);
			if ( this.toolSettingsUI == null ) {
				bs.WriteKey((byte) 1);
			} else {
				bs.WriteKey((byte) 2);
				bs.Write(this.toolSettingsUI.Type());
				this.toolSettingsUI.SerializeToBytes(bs);
			}
			bs.WriteKey((byte) 29);
			if ( this.visibilityData == null ) {
				bs.WriteKey((byte) 1);
			} else {
				bs.WriteKey((byte) 2);
				bs.Write(this.visibilityData.Type());
				this.visibilityData.SerializeToBytes(bs);
			}
		}
		protected override void DeserializeDataFromBytes( byte key, Port.ByteSerializer bs ) {
			byte b = 0;
			switch( key ) {
				case 18:
					// Reads the marker for accordionData. On 2, the type string and the nested
					// stream follow; on 1, nothing follows.
					b = bs.ReadKey();
					if (b == 1) {
						this.accordionData = null;
					} else if(b == 2) {
						// Api.CreateSerializer builds the class named by the string, and the child
						// reads up to its own end key.
						this.accordionData = Api.CreateSerializer<AccordionUISerializer>( bs.ReadString() );
						this.accordionData.DeserializeFromBytes(bs);
					} else {
						// An unknown marker throws out of the read loop.
						throw new System.Exception("Unknown null/not null key");
					}
					
					break;
				case 19:
					this.activeOffhandUI = bs.ReadInt();
					break;
				case 20:
					this.cursorRayDir = Serializer.Vector3FromBytes( bs );
					break;
				case 21:
					this.cursorRayStart = Serializer.Vector3FromBytes( bs );
					break;
				case 22:
					this.cursorSize = bs.ReadFloat();
					break;
				case 23:
					this.libraryButtonRot = Serializer.QuaternionFromBytes( bs );
					break;
				case 24:
					this.libraryOpen = bs.ReadBool();
					break;
				case 25:
					this.localTimezone = bs.ReadInt();
					break;
				case 26:
					this.showOffhandUI = bs.ReadBool();
					break;
				case 27:
					this.showVRUICursor = bs.ReadBool();
					break;
				case 28:
					// Same marker handling, for the settings UI.
					b = bs.ReadKey();
					if (b == 1) {
						this.toolSettingsUI = null;
					} else if(b == 2) {
						this.toolSettingsUI = Api.CreateSerializer<DynamicVCSerializer>( bs.ReadString() );
						this.toolSettingsUI.DeserializeFromBytes(bs);
					} else {
						throw new System.Exception("Unknown null/not null key");
					}
					
					break;
				case 29:
					// Same marker handling, for visibility data.
					b = bs.ReadKey();
					if (b == 1) {
						this.visibilityData = null;
					} else if(b == 2) {
						this.visibilityData = Api.CreateSerializer<VisibilityUISerializer>( bs.ReadString() );
						this.visibilityData.DeserializeFromBytes(bs);
					} else {
						throw new System.Exception("Unknown null/not null key");
					}
					
					break;
				default:
					// Keys outside 18 to 29 are passed to VRToolSerializer.
					base.DeserializeDataFromBytes( key, bs );
					break;
			}
		}
	}

	/// <summary>
	/// Holds two flags under keys 1 and 2. TemplateToolSerializer extends it, and
	/// ToolBodySerializer nests it as toolHead.
	/// </summary>
	public class ToolHeadSerializer : ISerializer, IBinarySerializer
	{
		public bool showOffhandUI;
		public bool showTooltips;
		public const string ClassType = "The";
		/// <summary>
		/// Virtual so that subclasses report their own tag. ToolBodySerializer writes this value
		/// next to the nested data.
		/// </summary>
		public virtual string Type() { return ClassType; }

		public string Flatten( Port.IKeyFilter filter = null ) { return SerializeToJson( filter ).ToString(); }
		public void Unflatten( string data ) {
			try {
				DeserializeFromJson( JSON.Parse( data ) );
			} catch( Exception e ) {
				// Do nothing.
			}
		}

		public JSONNode SerializeToJson( Port.IKeyFilter filter = null )
		{
			JSONNode n = JSONNode.Parse( "{}" );
			SerializeDataToJson( n );
			return n;
		}

		protected virtual void SerializeDataToJson( JSONNode node ) {
			node["showOffhandUI"].AsInt = this.showOffhandUI ? 1 : 0;
			node["showTooltips"].AsInt = this.showTooltips ? 1 : 0;
		}
		public virtual void DeserializeFromJson( JSONNode node ) {
			try {
				this.showOffhandUI = node["showOffhandUI"].AsInt > 0;
				this.showTooltips = node["showTooltips"].AsInt > 0;
			} catch( Exception e ) {
			}
		}

		public void SerializeToBytes( Port.ByteSerializer bs )
		{
			this.SerializeDataToBytes( bs );
			bs.WriteEndKey();
		}
		/// <summary>
		/// A subclass appends its keys after key 2 and leaves the end key to SerializeToBytes.
		/// </summary>
		protected virtual void SerializeDataToBytes( Port.ByteSerializer bs ) {
			bs.WriteKey((byte) 1);
			bs.Write(this.showOffhandUI);
			bs.WriteKey((byte) 2);
			bs.Write(this.showTooltips);
		}
		public void DeserializeFromBytes( Port.ByteSerializer bs )
		{
			byte key;
			while( ( key = bs.ReadKey() ) != bs.EndKey ) {
				DeserializeDataFromBytes( key, bs );
			}
		}
		/// <summary>
		/// Keys other than 1 and 2 match no case. A subclass override handles its own keys before
		/// defaulting here.
		/// </summary>
		protected virtual void DeserializeDataFromBytes( byte key, Port.ByteSerializer bs ) {
			switch( key ) {
				case 1:
					this.showOffhandUI = bs.ReadBool();
					break;
				case 2:
					this.showTooltips = bs.ReadBool();
					break;
			}
		}
	}

	/// <summary>
	/// Holds three ints under binary keys 1 to 3 and matching JSON keys, with no nested objects.
	/// </summary>
	public class ToolUISerializer : ISerializer, IBinarySerializer
	{
		public int focus;
		public int mode;
		public int submode;
		public const string ClassType = "Tui";
		public virtual string Type() { return ClassType; }

		public string Flatten( Port.IKeyFilter filter = null ) { return SerializeToJson( filter ).ToString(); }
		public void Unflatten( string data ) {
			try {
				DeserializeFromJson( JSON.Parse( data ) );
			} catch( Exception e ) {
				// Do nothing.
			}
		}

		public JSONNode SerializeToJson( Port.IKeyFilter filter = null )
		{
			JSONNode n = JSONNode.Parse( "{}" );
			SerializeDataToJson( n );
			return n;
		}

		protected virtual void SerializeDataToJson( JSONNode node ) {
			node["focus"].AsInt = this.focus;
			node["mode"].AsInt = this.mode;
			node["submode"].AsInt = this.submode;
		}
		public virtual void DeserializeFromJson( JSONNode node ) {
			try {
				this.focus = node["focus"].AsInt;
				this.mode = node["mode"].AsInt;
				this.submode = node["submode"].AsInt;
			} catch( Exception e ) {
			}
		}

		public void SerializeToBytes( Port.ByteSerializer bs )
		{
			this.SerializeDataToBytes( bs );
			bs.WriteEndKey();
		}
		protected virtual void SerializeDataToBytes( Port.ByteSerializer bs ) {
			bs.WriteKey((byte) 1);
			bs.Write(this.focus);
			bs.WriteKey((byte) 2);
			bs.Write(this.mode);
			bs.WriteKey((byte) 3);
			bs.Write(this.submode);
		}
		public void DeserializeFromBytes( Port.ByteSerializer bs )
		{
			byte key;
			while( ( key = bs.ReadKey() ) != bs.EndKey ) {
				DeserializeDataFromBytes( key, bs );
			}
		}
		protected virtual void DeserializeDataFromBytes( byte key, Port.ByteSerializer bs ) {
			switch( key ) {
				case 1:
					this.focus = bs.ReadInt();
					break;
				case 2:
					this.mode = bs.ReadInt();
					break;
				case 3:
					this.submode = bs.ReadInt();
					break;
			}
		}
	}

	/// <summary>
	/// Holds two ints and a list of strings. The list is written as a JSON array, and in binary as
	/// a count followed by the strings.
	/// </summary>
	public class ToursSerializer : ISerializer, IBinarySerializer
	{
		public int activeView;
		public int tourState;
		/// <summary>
		/// The list starts empty, so a new object writes an empty array or a zero count.
		/// </summary>
		public List<string> viewThumbs = new List<string>();
		public const string ClassType = "TOS";
		public virtual string Type() { return ClassType; }

		public string Flatten( Port.IKeyFilter filter = null ) { return SerializeToJson( filter ).ToString(); }
		public void Unflatten( string data ) {
			try {
				DeserializeFromJson( JSON.Parse( data ) );
			} catch( Exception e ) {
				// Do nothing.
			}
		}

		public JSONNode SerializeToJson( Port.IKeyFilter filter = null )
		{
			JSONNode n = JSONNode.Parse( "{}" );
			SerializeDataToJson( n );
			return n;
		}

		protected virtual void SerializeDataToJson( JSONNode node ) {
			node["activeView"].AsInt = this.activeView;
			node["tourState"].AsInt = this.tourState;
			// Each string is added with an empty key, so it is appended to the array in list
			// order.
			JSONArray view_thumbs_arr = new JSONArray();
			foreach (string obj in this.viewThumbs) {
				view_thumbs_arr.Add("", obj);
			}
			node["viewThumbs"] = view_thumbs_arr;
		}
		public virtual void DeserializeFromJson( JSONNode node ) {
			try {
				this.activeView = node["activeView"].AsInt;
				this.tourState = node["tourState"].AsInt;
				// A null list is replaced before Clear, so reading still works after the field was
				// set to null. Any old entries are discarded rather than merged.
				if( this.viewThumbs == null ) {
					this.viewThumbs = new List<string>();
				}
				this.viewThumbs.Clear();
				JSONNode view_thumbs_arr = node["viewThumbs"];
				// Each element's Value string is appended in array order, so the list matches the
				// written order.
				for( int n = 0; n < view_thumbs_arr.Count; n++ ) {
					this.viewThumbs.Add(view_thumbs_arr[n].Value);
				}
			} catch( Exception e ) {
			}
		}

		public void SerializeToBytes( Port.ByteSerializer bs )
		{
			this.SerializeDataToBytes( bs );
			bs.WriteEndKey();
		}
		protected virtual void SerializeDataToBytes( Port.ByteSerializer bs ) {
			bs.WriteKey((byte) 1);
			bs.Write(this.activeView);
			bs.WriteKey((byte) 2);
			bs.Write(this.tourState);
			bs.WriteKey((byte) 3);
			 // Writes the count first, then each string. For example, a list of "a" and "b"
			 // becomes key 3, 2, "a", "b", and the reader uses the count to know how many strings
			 // to read.
			 bs.Write(this.viewThumbs.Count); foreach (string obj in this.viewThumbs){ bs.Write(obj); }
		}
		public void DeserializeFromBytes( Port.ByteSerializer bs )
		{
			byte key;
			while( ( key = bs.ReadKey() ) != bs.EndKey ) {
				DeserializeDataFromBytes( key, bs );
			}
		}
		protected virtual void DeserializeDataFromBytes( byte key, Port.ByteSerializer bs ) {
			switch( key ) {
				case 1:
					this.activeView = bs.ReadInt();
					break;
				case 2:
					this.tourState = bs.ReadInt();
					break;
				case 3:
					// The list is cleared first so that the stream's strings replace the old list
					// instead of being added to it.
					this.viewThumbs.Clear();
					 {int obj_num = bs.ReadInt(); for (int obj_n = 0; obj_n < obj_num; obj_n++) {this.viewThumbs.Add(bs.ReadString());}}
					break;
			}
		}
	}
}
