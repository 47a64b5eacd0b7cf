/*
 * Serializes a portfolio item record to JSON text or a keyed binary stream: six string fields, a
 * nested transform, a type and type flags. JSON omits empty strings and pairs the transform with a
 * "transform_t" type tag. The binary form writes keys 1 to 9 in field order, with the transform
 * key followed by a null marker and, when present, its type string and keyed block. Reading
 * dispatches each key until the end key, so fields absent from a stream keep their current values.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
	public class PortfolioItemSerializer : Port.ISerializer, Port.IBinarySerializer
	{
		public string assetThumbnailId;
		public string id;
		public string layerKey;
		public string name;
		public string srcid;
		public string thumbId;
		/// <summary>
		/// Created up front so a new item serializes a transform; loading may set it to a subclass
		/// or to null.
		/// </summary>
		public TransformSerializer transform = new TransformSerializer( );
		public int type;
		public int typeFlags;
		
		public const string ClassType = "Pt";
		public virtual string Type() { return PortfolioItemSerializer.ClassType; }
		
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
			if ( !string.IsNullOrEmpty( assetThumbnailId ) ) {
				node["assetThumbnailId"] = assetThumbnailId;
			}
			if ( !string.IsNullOrEmpty( id ) ) {
				node["id"] = id;
			}
			if ( !string.IsNullOrEmpty( layerKey ) ) {
				node["layerKey"] = layerKey;
			}
			if ( !string.IsNullOrEmpty( name ) ) {
				node["name"] = name;
			}
			if ( !string.IsNullOrEmpty( srcid ) ) {
				node["srcid"] = srcid;
			}
			if ( !string.IsNullOrEmpty( thumbId ) ) {
				node["thumbId"] = thumbId;
			}
			
			// Custom Types Second
			if ( transform != null ) {
				node["transform"] = transform.SerializeToJson();
				node["transform_t"] = transform.Type();
			}
			// Both integers are written even when zero, so they are always present in the JSON.
			node["type"].AsInt = type;
			node["typeFlags"].AsInt = typeFlags;
		}
		
		public virtual void DeserializeFromJson( JSONNode node )
		{
			try {
				// Value Types First
				assetThumbnailId = node["assetThumbnailId"].Value;
				id = node["id"].Value;
				layerKey = node["layerKey"].Value;
				name = node["name"].Value;
				srcid = node["srcid"].Value;
				thumbId = node["thumbId"].Value;
				
				// Custom Types Second
				{
					var obj = node["transform"];
					// A missing transform key compares equal to null, which clears transform. A
					// present one without a tag becomes a plain TransformSerializer.
					if ( obj == null ) {
						transform = null;
					} else {
						var tyNode = node["transform_t"];
						TransformSerializer ser = null;
						if ( !string.IsNullOrEmpty( tyNode ) ) {
							// The tag is passed to Api.CreateSerializer to build the matching
							// TransformSerializer type before its fields are read.
							ser = Api.CreateSerializer<TransformSerializer>( tyNode );
						} else {
							ser = new TransformSerializer( );
						}
						ser.DeserializeFromJson( obj );
						transform = ser;
					}
				}
				type = node["type"].AsInt;
				typeFlags = node["typeFlags"].AsInt;
			} catch ( Exception ) {
			}
		}
		
		// Binary Functions
		public void SerializeToBytes( ByteSerializer bs )
		{
			SerializeDataToBytes( bs );
			
			bs.WriteEndKey();
		}
		
		/// <summary>
		/// Strings are written with their keys even when empty, unlike in JSON, so the binary form
		/// holds every key from 1 to 9.
		/// </summary>
		protected virtual void SerializeDataToBytes( ByteSerializer bs )
		{
			// Value Types First
			bs.WriteKey((byte) 1);
			bs.Write( assetThumbnailId );
			bs.WriteKey((byte) 2);
			bs.Write( id );
			bs.WriteKey((byte) 3);
			bs.Write( layerKey );
			bs.WriteKey((byte) 4);
			bs.Write( name );
			bs.WriteKey((byte) 5);
			bs.Write( srcid );
			bs.WriteKey((byte) 6);
			bs.Write( thumbId );
			
			// Custom Types Second
			bs.WriteKey((byte) 7);
			// For example, a present transform writes key 7, marker 2, its type string, its own
			// keys and its end key, and key 8 follows.
			if ( transform == null ) {
				bs.WriteKey( (byte) 1 ); // Null
			} else {
				bs.WriteKey( (byte) 2 ); // Not Null
				bs.Write( transform.Type() );
				transform.SerializeToBytes( bs );
			}
			bs.WriteKey((byte) 8);
			bs.Write( type );
			bs.WriteKey((byte) 9);
			bs.Write( typeFlags );
		}
		
		public void DeserializeFromBytes( ByteSerializer bs )
		{
			byte key;
			// Keys may arrive in any order; each is handled on its own until the end key.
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
					assetThumbnailId = bs.ReadString( );
				} break;
				case 2: {
					id = bs.ReadString( );
				} break;
				case 3: {
					layerKey = bs.ReadString( );
				} break;
				case 4: {
					name = bs.ReadString( );
				} break;
				case 5: {
					srcid = bs.ReadString( );
				} break;
				case 6: {
					thumbId = bs.ReadString( );
				} break;
				case 7: {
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
							// Markers other than 1 or 2 abort the read with an exception.
							throw new Exception("Unknown null/not null key");
					};
				} break;
				case 8: {
					type = bs.ReadInt( );
				} break;
				case 9: {
					typeFlags = bs.ReadInt( );
				} break;
			};
		}
		
	};
}
