/*
 * Serializes a single color index to JSON text or to a keyed binary stream. Flatten and Unflatten
 * wrap the JSON methods. SerializeToBytes writes key 1 with the integer and then an end key, and
 * DeserializeFromBytes reads keys until that end key, dispatching each one to a virtual hook that
 * subclasses can extend.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
	public class PaintSerializer : Port.ISerializer, Port.IBinarySerializer
	{
		public int colorindex;
		
		public const string ClassType = "PAS";
		public virtual string Type() { return PaintSerializer.ClassType; }
		
		// Data Functions
		public string Flatten( IKeyFilter filter=null )
		{
			return SerializeToJson(filter).ToString( );
		}
		
		public void Unflatten( string data )
		{
			try {
				// Malformed text is ignored and leaves colorindex unchanged.
				DeserializeFromJson( JSON.Parse( data ) );
			} catch ( Exception ) {
			}
		}

		// JSON Functions
		public JSONNode SerializeToJson( IKeyFilter filter=null )
		{
			JSONNode node = JSONNode.Parse( "{}" );
			
			SerializeDataToJson( node );
			
			return node;
		}
		
		protected virtual void SerializeDataToJson( JSONNode node )
		{
			// Value Types First
			node["colorindex"].AsInt = colorindex;
		}
		
		public virtual void DeserializeFromJson( JSONNode node )
		{
			try {
				colorindex = node["colorindex"].AsInt;
			} catch ( Exception ) {
			}
		}
		
		// Binary Functions
		public void SerializeToBytes( ByteSerializer bs )
		{
			SerializeDataToBytes( bs );
			
			// The end key marks where this object's data stops, which lets the block sit inside a
			// larger stream.
			bs.WriteEndKey();
		}
		
		protected virtual void SerializeDataToBytes( ByteSerializer bs )
		{
			// Value Types First
			bs.WriteKey((byte) 1);
			bs.Write( colorindex );
		}
		
		public void DeserializeFromBytes( ByteSerializer bs )
		{
			byte key;
			while ( (key = bs.ReadKey()) != bs.EndKey )
			{
				DeserializeDataFromBytes( key, bs );
			}
		}
		
		/// <summary>
		/// Only key 1 is handled here; overrides add cases and pass the rest down.
		/// </summary>
		protected virtual void DeserializeDataFromBytes( byte key, ByteSerializer bs )
		{
			switch ( key )
			{
				case 1: {
					colorindex = bs.ReadInt();
				} break;
			};
		}
		
	};
}
