/*
 * Serializes one moving person to JSON or a keyed binary stream: a current and a landing
 * transform, plus an id and a target id. Strings are written to JSON only when non-empty. Each
 * transform is written with a companion "_t" entry holding its Type tag, so the reader can rebuild
 * the right serializer through Api.CreateSerializer. In binary, each transform key is followed by
 * a marker byte, 1 for null and 2 for present, and a present transform adds its type string and
 * its own keyed block.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
	public class PersonMovingSerializer : Port.ISerializer, Port.IBinarySerializer
	{
		/// <summary>
		/// Both transforms start as plain instances, so a new object serializes them as present;
		/// loading can replace either with a subclass or with null.
		/// </summary>
		public TransformSerializer currentTransform = new TransformSerializer( );
		public string id;
		public TransformSerializer landingTransform = new TransformSerializer( );
		public string targetId;
		
		public const string ClassType = "Pmi";
		public virtual string Type() { return PersonMovingSerializer.ClassType; }
		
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
			// Custom Types Second
			if ( currentTransform != null ) {
				node["currentTransform"] = currentTransform.SerializeToJson();
				node["currentTransform_t"] = currentTransform.Type();
			}
			if ( !string.IsNullOrEmpty( id ) ) {
				node["id"] = id;
			}
			if ( landingTransform != null ) {
				node["landingTransform"] = landingTransform.SerializeToJson();
				node["landingTransform_t"] = landingTransform.Type();
			}
			if ( !string.IsNullOrEmpty( targetId ) ) {
				node["targetId"] = targetId;
			}
		}
		
		public virtual void DeserializeFromJson( JSONNode node )
		{
			try {
				// Custom Types Second
				{
					var obj = node["currentTransform"];
					// A key absent from the JSON compares equal to null here, so the transform
					// becomes null instead of keeping its default instance.
					if ( obj == null ) {
						currentTransform = null;
					} else {
						var tyNode = node["currentTransform_t"];
						TransformSerializer ser = null;
						// The stored type tag picks the serializer through Api.CreateSerializer;
						// without a tag a plain TransformSerializer is used.
						if ( !string.IsNullOrEmpty( tyNode ) ) {
							ser = Api.CreateSerializer<TransformSerializer>( tyNode );
						} else {
							ser = new TransformSerializer( );
						}
						ser.DeserializeFromJson( obj );
						currentTransform = ser;
					}
				}
				id = node["id"].Value;
				{
					var obj = node["landingTransform"];
					if ( obj == null ) {
						landingTransform = null;
					} else {
						var tyNode = node["landingTransform_t"];
						TransformSerializer ser = null;
						if ( !string.IsNullOrEmpty( tyNode ) ) {
							ser = Api.CreateSerializer<TransformSerializer>( tyNode );
						} else {
							ser = new TransformSerializer( );
						}
						ser.DeserializeFromJson( obj );
						landingTransform = ser;
					}
				}
				targetId = node["targetId"].Value;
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
			// Custom Types Second
			bs.WriteKey((byte) 1);
			// For example, a present transform with tag T writes key 1, marker 2, the string T,
			// then the transform's keys and end key. A null one writes only key 1 and marker 1.
			if ( currentTransform == null ) {
				bs.WriteKey( (byte) 1 ); // Null
			} else {
				bs.WriteKey( (byte) 2 ); // Not Null
				bs.Write( currentTransform.Type() );
				currentTransform.SerializeToBytes( bs );
			}
			bs.WriteKey((byte) 2);
			bs.Write( id );
			bs.WriteKey((byte) 3);
			if ( landingTransform == null ) {
				bs.WriteKey( (byte) 1 ); // Null
			} else {
				bs.WriteKey( (byte) 2 ); // Not Null
				bs.Write( landingTransform.Type() );
				landingTransform.SerializeToBytes( bs );
			}
			bs.WriteKey((byte) 4);
			bs.Write( targetId );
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
					nullKey = bs.ReadKey( );
					switch ( nullKey ) {
						case 1: {
							currentTransform = null;
						} break;
						case 2: {
							// The type string must be read right after marker 2 and before the
							// transform's block, matching the write order.
							currentTransform = Api.CreateSerializer<TransformSerializer>( bs.ReadString() );
							currentTransform.DeserializeFromBytes( bs );
						} break;
						default:
							// Any other marker byte means the stream no longer lines up with the
							// layout, so reading stops with an exception instead of misreading the
							// rest.
							throw new Exception("Unknown null/not null key");
					};
				} break;
				case 2: {
					id = bs.ReadString( );
				} break;
				case 3: {
					nullKey = bs.ReadKey( );
					switch ( nullKey ) {
						case 1: {
							landingTransform = null;
						} break;
						case 2: {
							landingTransform = Api.CreateSerializer<TransformSerializer>( bs.ReadString() );
							landingTransform.DeserializeFromBytes( bs );
						} break;
						default:
							throw new Exception("Unknown null/not null key");
					};
				} break;
				case 4: {
					targetId = bs.ReadString( );
				} break;
			};
		}
		
	};
}
