/*
 * Adds no fields of its own. Every JSON and binary hook forwards to ControllerModelSerializer, so
 * the serialized data matches the base class and only the tag returned by Type differs.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
	public class OculusControllerModelSerializer : ControllerModelSerializer
	{
		public const string ClassType = "OCm";
		public override string Type() { return OculusControllerModelSerializer.ClassType; }
		
		// JSON Functions
		protected override void SerializeDataToJson( JSONNode node ) {
			base.SerializeDataToJson( node );
		}
		
		public override void DeserializeFromJson( JSONNode node ) {
			base.DeserializeFromJson( node );
		}
		
		// Binary Functions
		protected override void SerializeDataToBytes( ByteSerializer bs ) {
			base.SerializeDataToBytes( bs );
		}
		
		protected override void DeserializeDataFromBytes( byte key, ByteSerializer bs ) {
			switch ( key )
			{
				// Every key falls through to the base reader; new fields would need their own
				// cases here, ahead of the default.
				default:
					base.DeserializeDataFromBytes( key, bs );
				break;
			};
		}
		
	};
}
