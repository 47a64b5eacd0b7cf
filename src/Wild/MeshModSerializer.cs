/*
 * Holds an active flag, a mode number and a list of MeshHandleSerializer entries, and converts
 * them to and from JSON text or a keyed binary stream. The public entry points delegate to
 * protected virtual hooks that write or read the fields, so subclasses can add fields by
 * overriding the hooks and calling base. Binary output is a sequence of one-byte keys, each
 * followed by its value, closed by an end key. Reading loops over keys until that end key.
 */
using System;
using System.Collections.Generic;
using Port;
using SimpleJSON;

namespace Wild
{
	public class MeshModSerializer : Port.ISerializer, Port.IBinarySerializer
	{
		/// <summary>
		/// Initialised so that serialising a fresh instance writes an empty list instead of failing
		/// on Count.
		/// </summary>
		public List<MeshHandleSerializer> handles = new List<MeshHandleSerializer>();
		public bool active;
		public int mode;
		
		public const string ClassType = "Mm";
		public virtual string Type() { return MeshModSerializer.ClassType; }
		
		// Data Functions
		public string Flatten( IKeyFilter filter=null )
		{
			return SerializeToJson(filter).ToString( );
		}
		
		public void Unflatten( string data )
		{
			// Parse or read errors are swallowed, and fields set before the failure keep their new
			// values.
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
			node["active"].AsInt = active ? 1 : 0;
			{
				JSONNode arr = new JSONArray();
				foreach ( var elm in handles ) {
					// Each handle becomes a nested JSON object, appended in list order.
					arr.Add( "", elm.SerializeToJson() );
				}
				node["handles"] = arr;
			}
			node["mode"].AsInt = mode;
		}
		
		public virtual void DeserializeFromJson( JSONNode node )
		{
			try {
				active = node["active"].AsInt > 0;
				// The list is rebuilt if null and then cleared, so loading replaces the handles
				// instead of adding to them.
				if ( handles == null ) {
					handles = new List<MeshHandleSerializer>();
				}
				handles.Clear();
				{
					JSONNode arr = node["handles"];
					for ( var i=0; i < arr.Count; i++ ) {
						var elm = new MeshHandleSerializer();
						elm.DeserializeFromJson( arr[i] );
						handles.Add( elm );
					}
				}
				mode = node["mode"].AsInt;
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
			bs.Write( active );
			bs.WriteKey((byte) 2);
			{
				// Key 2 carries a count followed by each handle's own keyed block and end key. For
				// example, two handles give count 2 and then two blocks.
				bs.Write( handles.Count );
				foreach ( var elm in handles ) {
					elm.SerializeToBytes( bs );
				}
			}
			bs.WriteKey((byte) 3);
			bs.Write( mode );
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
					active = bs.ReadBool( );
				} break;
				case 2: {
					int cnt = bs.ReadInt();
					// As in the JSON path, existing handles are dropped before the counted entries
					// are read.
					handles.Clear();
					for ( var i=0; i < cnt; i++ ) {
						var elm = new MeshHandleSerializer();
						elm.DeserializeFromBytes( bs );
						handles.Add( elm );
					}
				} break;
				case 3: {
					mode = bs.ReadInt( );
				} break;
			};
		}
		
	};
}
