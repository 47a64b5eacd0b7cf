/*
 * Serializes a portal's state to JSON or a keyed binary stream: angular and linear velocity
 * vectors, entrance and exit ids, an open flag, a spawn id and a nested transform. Vectors go
 * through the shared Serializer helpers, the flag is stored as 1 or 0 in JSON, and empty strings
 * are left out of the JSON. The binary form uses keys 1 to 7 in field order. The transform key
 * carries a null marker, 1 for null and 2 for present, followed when present by its type string
 * and its own keyed block.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
	public class PortalSerializer : Port.ISerializer, Port.IBinarySerializer
	{
		public UnityEngine.Vector3 angularVelocity;
		public string entranceId;
		public string exitId;
		public bool open;
		public int spawnId;
		/// <summary>
		/// Starts as a plain instance; loading may replace it with a subclass chosen by its stored
		/// type tag, or with null.
		/// </summary>
		public TransformSerializer transform = new TransformSerializer( );
		public UnityEngine.Vector3 velocity;
		
		public const string ClassType = "Po";
		public virtual string Type() { return PortalSerializer.ClassType; }
		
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
			node["angularVelocity"] = Serializer.JsonFrom( angularVelocity );
			if ( !string.IsNullOrEmpty( entranceId ) ) {
				node["entranceId"] = entranceId;
			}
			if ( !string.IsNullOrEmpty( exitId ) ) {
				node["exitId"] = exitId;
			}
			// Stored as an integer and read back as true for any value above zero.
			node["open"].AsInt = open ? 1 : 0;
			node["spawnId"].AsInt = spawnId;
			
			// Custom Types Second
			if ( transform != null ) {
				node["transform"] = transform.SerializeToJson();
				node["transform_t"] = transform.Type();
			}
			node["velocity"] = Serializer.JsonFrom( velocity );
		}
		
		public virtual void DeserializeFromJson( JSONNode node )
		{
			// One try block covers every field, so an exception partway through leaves the
			// remaining fields at their earlier values.
			try {
				// Value Types First
				angularVelocity = Serializer.Vector3FromJson( node["angularVelocity"] );
				entranceId = node["entranceId"].Value;
				exitId = node["exitId"].Value;
				open = node["open"].AsInt > 0;
				spawnId = node["spawnId"].AsInt;
				
				// Custom Types Second
				{
					var obj = node["transform"];
					// A missing transform key compares equal to null and clears the field. A
					// present one without a tag becomes a plain TransformSerializer.
					if ( obj == null ) {
						transform = null;
					} else {
						var tyNode = node["transform_t"];
						TransformSerializer ser = null;
						if ( !string.IsNullOrEmpty( tyNode ) ) {
							ser = Api.CreateSerializer<TransformSerializer>( tyNode );
						} else {
							ser = new TransformSerializer( );
						}
						ser.DeserializeFromJson( obj );
						transform = ser;
					}
				}
				velocity = Serializer.Vector3FromJson( node["velocity"] );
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
			Serializer.Vector3ToBytes( angularVelocity, bs );
			bs.WriteKey((byte) 2);
			bs.Write( entranceId );
			bs.WriteKey((byte) 3);
			bs.Write( exitId );
			bs.WriteKey((byte) 4);
			bs.Write( open );
			bs.WriteKey((byte) 5);
			bs.Write( spawnId );
			
			// Custom Types Second
			bs.WriteKey((byte) 6);
			// For example, a null transform writes key 6 and then marker 1, and the reader sets
			// transform to null and moves straight on to key 7.
			if ( transform == null ) {
				bs.WriteKey( (byte) 1 ); // Null
			} else {
				bs.WriteKey( (byte) 2 ); // Not Null
				bs.Write( transform.Type() );
				transform.SerializeToBytes( bs );
			}
			bs.WriteKey((byte) 7);
			Serializer.Vector3ToBytes( velocity, bs );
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
			byte nullKey = 0;
			switch ( key )
			{
				case 1: {
					angularVelocity = Serializer.Vector3FromBytes( bs );
				} break;
				case 2: {
					entranceId = bs.ReadString( );
				} break;
				case 3: {
					exitId = bs.ReadString( );
				} break;
				case 4: {
					open = bs.ReadBool( );
				} break;
				case 5: {
					spawnId = bs.ReadInt( );
				} break;
				case 6: {
					nullKey = bs.ReadKey( );
					switch ( nullKey ) {
						case 1: {
							transform = null;
						} break;
						case 2: {
							transform = Api.CreateSerializer<TransformSerializer>( bs.ReadString() );
							transform.DeserializeFromBytes( bs );
						} break;
						default:
							// An unexpected marker throws, because the bytes that follow could not
							// be interpreted.
							throw new Exception("Unknown null/not null key");
					};
				} break;
				case 7: {
					velocity = Serializer.Vector3FromBytes( bs );
				} break;
			};
		}
		
	};
}
