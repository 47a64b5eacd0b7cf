/*
 * Serializes a list of PersonMovingSerializer entries to JSON text or a keyed binary stream. JSON
 * stores them as an array under "people". The binary form writes key 1, the entry count and each
 * entry's keyed block with its own end key, followed by this object's end key. Reading walks the
 * keys until the end key and rebuilds each entry as a new PersonMovingSerializer.
 */
using System;
using System.Collections.Generic;
using Port;
using SimpleJSON;

namespace Wild
{
	public class PeopleMoverSerializer : Port.ISerializer, Port.IBinarySerializer
	{
		public List<PersonMovingSerializer> people = new List<PersonMovingSerializer>();
		
		public const string ClassType = "Pmo";
		public virtual string Type() { return PeopleMoverSerializer.ClassType; }
		
		// Data Functions
		public string Flatten( IKeyFilter filter=null )
		{
			return SerializeToJson(filter).ToString( );
		}
		
		public void Unflatten( string data )
		{
			try {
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
			{
				JSONNode arr = new JSONArray();
				foreach ( var elm in people ) {
					arr.Add( "", elm.SerializeToJson() );
				}
				node["people"] = arr;
			}
		}
		
		public virtual void DeserializeFromJson( JSONNode node )
		{
			try {
				// Loaded entries are appended after any already in the list, because the list is
				// not cleared first.
				if ( people == null ) {
					people = new List<PersonMovingSerializer>();
				}
				{
					JSONNode arr = node["people"];
					for ( var i=0; i < arr.Count; i++ ) {
						var elm = new PersonMovingSerializer();
						elm.DeserializeFromJson( arr[i] );
						people.Add( elm );
					}
				}
			} catch ( Exception ) {
			}
		}
		
		// Binary Functions
		public void SerializeToBytes( ByteSerializer bs )
		{
			SerializeDataToBytes( bs );
			
			bs.WriteEndKey();
		}
		
		protected virtual void SerializeDataToBytes( ByteSerializer bs )
		{
			// Value Types First
			bs.WriteKey((byte) 1);
			{
				// The count tells the reader how many nested blocks follow. For example, count 3
				// means three PersonMovingSerializer blocks, each closed by its own end key.
				bs.Write( people.Count );
				foreach ( var elm in people ) {
					elm.SerializeToBytes( bs );
				}
			}
		}
		
		public void DeserializeFromBytes( ByteSerializer bs )
		{
			byte key;
			while ( (key = bs.ReadKey()) != bs.EndKey )
			{
				DeserializeDataFromBytes( key, bs );
			}
		}
		
		protected virtual void DeserializeDataFromBytes( byte key, ByteSerializer bs )
		{
			switch ( key )
			{
				case 1: {
					int cnt = bs.ReadInt();
					// Like the JSON path, this adds to the existing list rather than replacing it.
					for ( var i=0; i < cnt; i++ ) {
						var elm = new PersonMovingSerializer();
						elm.DeserializeFromBytes( bs );
						people.Add( elm );
					}
				} break;
			};
		}
		
	};
}
