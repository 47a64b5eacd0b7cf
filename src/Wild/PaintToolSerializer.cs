/*
 * Extends ToolHeadSerializer with a color, held as a Quaternion, and a material id. Each hook runs
 * the base version first and then writes or reads its own two fields. The binary form uses keys 3
 * and 4, and any other key is passed to the base reader.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
	public class PaintToolSerializer : ToolHeadSerializer
	{
		public UnityEngine.Quaternion color;
		public string materialId;
		
		public const string ClassType = "Pa";
		public override string Type() { return PaintToolSerializer.ClassType; }
		
		// JSON Functions
		protected override void SerializeDataToJson( JSONNode node ) {
			base.SerializeDataToJson( node );
			
			// Value Types First
			node["color"] = Serializer.JsonFrom( color );
			if ( !string.IsNullOrEmpty( materialId ) ) {
				node["materialId"] = materialId;
			}
		}
		
		public override void DeserializeFromJson( JSONNode node ) {
			base.DeserializeFromJson( node );
			
			// Value Types First
			try {
				color = Serializer.QuaternionFromJson( node["color"] );
				materialId = node["materialId"].Value;
			} catch ( Exception ) {
			}
		}
		
		// Binary Functions
		protected override void SerializeDataToBytes( ByteSerializer bs ) {
			base.SerializeDataToBytes( bs );
			
			// Value Types First
			bs.WriteKey((byte) 3);
			Serializer.QuaternionToBytes( color, bs );
			bs.WriteKey((byte) 4);
			bs.Write( materialId );
		}
		
		protected override void DeserializeDataFromBytes( byte key, ByteSerializer bs ) {
			switch ( key )
			{
				case 3: {
					color = Serializer.QuaternionFromBytes( bs );
				} break;
				case 4: {
					materialId = bs.ReadString( );
				} break;
				// Keys not claimed above, including the base's own, are handed to
				// ToolHeadSerializer.
				default:
					base.DeserializeDataFromBytes( key, bs );
				break;
			};
		}
		
	};
}
