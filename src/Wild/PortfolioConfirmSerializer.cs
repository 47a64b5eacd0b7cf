/*
 * Adds a message string to PortfolioModeSerializer. Each hook runs the base version first, so JSON
 * and binary output hold the base type field and then the message. In binary the message uses key
 * 2, next to the base's key 1.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
	public class PortfolioConfirmSerializer : PortfolioModeSerializer
	{
		public string message;
		
		public const string ClassType = "Pc";
		public override string Type() { return PortfolioConfirmSerializer.ClassType; }
		
		// JSON Functions
		protected override void SerializeDataToJson( JSONNode node ) {
			base.SerializeDataToJson( node );
			
			// Value Types First
			if ( !string.IsNullOrEmpty( message ) ) {
				node["message"] = message;
			}
		}
		
		public override void DeserializeFromJson( JSONNode node ) {
			base.DeserializeFromJson( node );
			
			// Value Types First
			try {
				// This has its own try block, so the message still loads if the base read failed.
				message = node["message"].Value;
			} catch ( Exception ) {
			}
		}
		
		// Binary Functions
		protected override void SerializeDataToBytes( ByteSerializer bs ) {
			base.SerializeDataToBytes( bs );
			
			// Value Types First
			bs.WriteKey((byte) 2);
			bs.Write( message );
		}
		
		protected override void DeserializeDataFromBytes( byte key, ByteSerializer bs ) {
			switch ( key )
			{
				case 2: {
					message = bs.ReadString( );
				} break;
				// Keys other than 2 go to the base reader, which handles key 1.
				default:
					base.DeserializeDataFromBytes( key, bs );
				break;
			};
		}
		
	};
}
