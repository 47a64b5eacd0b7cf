/*
 * Base serializer holding one integer type, written as JSON "type" or as binary key 1, followed by
 * an end key. Subclasses add fields by overriding the protected virtual hooks and calling base
 * first. The public entry points are not virtual, and each binary write ends with the end key
 * after all subclass fields.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
	public class PortfolioModeSerializer : Port.ISerializer, Port.IBinarySerializer
	{
		public int type;
		
		public const string ClassType = "Pm";
		public virtual string Type() { return PortfolioModeSerializer.ClassType; }
		
		// Data Functions
		public string Flatten( IKeyFilter filter=null )
		{
			return SerializeToJson(filter).ToString( );
		}
		
		public void Unflatten( string data )
		{
			try {
				// Malformed text is ignored, and the type keeps its previous value.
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
			node["type"].AsInt = type;
		}
		
		public virtual void DeserializeFromJson( JSONNode node )
		{
			try {
				// Value Types First
				type = node["type"].AsInt;
			} catch ( Exception ) {
			}
		}
		
		// Binary Functions
		public void SerializeToBytes( ByteSerializer bs )
		{
			SerializeDataToBytes( bs );
			
			// Written here rather than in the hook, so fields added by subclass overrides come
			// before it.
			bs.WriteEndKey();
		}
		
		protected virtual void SerializeDataToBytes( ByteSerializer bs )
		{
			// Value Types First
			bs.WriteKey((byte) 1);
			bs.Write( type );
		}
		
		public void DeserializeFromBytes( ByteSerializer bs )
		{
			byte key;
			// Dispatch goes through the virtual hook, so subclass keys are handled in the same
			// loop.
			while ( (key = bs.ReadKey()) != bs.EndKey )
			{
				DeserializeDataFromBytes( key, bs );
			}
		}
		
		protected virtual void DeserializeDataFromBytes( byte key, ByteSerializer bs )
		{
			// Subclasses send the keys they don't handle here; only key 1 is read.
			switch ( key )
			{
				case 1: {
					type = bs.ReadInt();
				} break;
			};
		}
		
	};
}
