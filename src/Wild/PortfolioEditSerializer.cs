/*
 * Extends PortfolioModeSerializer with an item's id, name, thumbnail id, item type and state.
 * Every hook calls the base first, so the output carries the base type field under key 1 followed
 * by these fields under keys 2 to 6. Reading checks those keys and hands any other key to the
 * base.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
	public class PortfolioEditSerializer : PortfolioModeSerializer
	{
		public string itemId;
		public string itemName;
		public string itemThumbId;
		public int itemType;
		public int state;
		
		public const string ClassType = "Pe";
		public override string Type() { return PortfolioEditSerializer.ClassType; }
		
		// JSON Functions
		protected override void SerializeDataToJson( JSONNode node ) {
			base.SerializeDataToJson( node );
			
			// Value Types First
			if ( !string.IsNullOrEmpty( itemId ) ) {
				node["itemId"] = itemId;
			}
			if ( !string.IsNullOrEmpty( itemName ) ) {
				node["itemName"] = itemName;
			}
			if ( !string.IsNullOrEmpty( itemThumbId ) ) {
				node["itemThumbId"] = itemThumbId;
			}
			node["itemType"].AsInt = itemType;
			node["state"].AsInt = state;
		}
		
		public override void DeserializeFromJson( JSONNode node ) {
			base.DeserializeFromJson( node );
			
			// Value Types First
			try {
				itemId = node["itemId"].Value;
				itemName = node["itemName"].Value;
				itemThumbId = node["itemThumbId"].Value;
				itemType = node["itemType"].AsInt;
				state = node["state"].AsInt;
			} catch ( Exception ) {
			}
		}
		
		// Binary Functions
		protected override void SerializeDataToBytes( ByteSerializer bs ) {
			// Base fields are written first, then keys 2 to 6 in field order, before
			// SerializeToBytes adds the end key.
			base.SerializeDataToBytes( bs );
			
			// Value Types First
			bs.WriteKey((byte) 2);
			bs.Write( itemId );
			bs.WriteKey((byte) 3);
			bs.Write( itemName );
			bs.WriteKey((byte) 4);
			bs.Write( itemThumbId );
			bs.WriteKey((byte) 5);
			bs.Write( itemType );
			bs.WriteKey((byte) 6);
			bs.Write( state );
		}
		
		protected override void DeserializeDataFromBytes( byte key, ByteSerializer bs ) {
			switch ( key )
			{
				case 2: {
					itemId = bs.ReadString( );
				} break;
				case 3: {
					itemName = bs.ReadString( );
				} break;
				case 4: {
					itemThumbId = bs.ReadString( );
				} break;
				case 5: {
					itemType = bs.ReadInt( );
				} break;
				case 6: {
					state = bs.ReadInt( );
				} break;
				// The key numbers above must not overlap the base's key 1, or the base field would
				// never be read.
				default:
					base.DeserializeDataFromBytes( key, bs );
				break;
			};
		}
		
	};
}
