/*
 * Transform holds a position, scale and rotation and converts to and from JSON under the keys
 * "pos", "scl" and "rot". TransformUpdate is the sparse form: each part is nullable and is written
 * under "p", "s" or "r" only when set. Both types compare by the value of their three parts and
 * mix those parts into a hash. Unflatten parses a JSON string and passes it to
 * DeserializeFromJson, and Flatten goes the other way through SerializeToJson.
 */
using System;

using SimpleJSON;

#pragma warning disable 0649 // unassigned fields

namespace Port
{
	//
	// Transform
	//

	public struct Transform : ISerializer, IBinarySerializer, System.IEquatable<Transform>
	{
		public Vec3 position;
		public Vec3 scale;
		public Vec4 rotation;
		public const string PositionKey = "pos";
		public const string ScaleKey = "scl";
		public const string RotationKey = "rot";

		public static Transform FromJson(JSONNode n)
		{
			// Starts from a default Transform, so any part missing from n keeps its default value.
			var cs = new Transform();
			cs.DeserializeFromJson(n);
			return cs;
		}

		public string Type() { return "[PortTx"; }

		public static bool operator !=(Transform a, Transform b)
		{
			return !(a == b);
		}

		public static bool operator ==(Transform a, Transform b)
		{
			return a.Equals(b);
		}

		public bool Equals(Transform other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return position.Equals(other.position) && scale.Equals(other.scale) && rotation.Equals(other.rotation);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			return obj.GetType() == GetType() && Equals((Transform) obj);
		}

		public override int GetHashCode()
		{
			// unchecked lets the multiply by 397 wrap around instead of throwing in a checked
			// build. Each step mixes the previous hash with the next part, so swapped parts
			// usually hash differently.
			unchecked
			{
				var hashCode = position.GetHashCode();
				hashCode = (hashCode*397) ^ scale.GetHashCode();
				hashCode = (hashCode*397) ^ rotation.GetHashCode();
				return hashCode;
			}
		}

		//
		// note: client should not call this; it should use binary messages after initial auth
		//
		public string Flatten(IKeyFilter filter=null)
		{
			return SerializeToJson(filter).ToJSON(0);
		}
		
		//
		// note: client should not call this; it should use binary messages after initial auth
		//
		public void Unflatten(string data)
		{
			// Any exception from parsing or reading is caught and dropped. Bad input reports
			// nothing to the caller, and any parts already read stay in place.
			try
			{
				JSONNode n = JSON.Parse(data);
				DeserializeFromJson(n);
			}
			catch(Exception)
			{
			}
		}
		
		public JSONNode SerializeToJson(IKeyFilter filter=null)
		{
			// All three parts are always written, unlike TransformUpdate, which writes only the
			// parts that are set.
			JSONNode n = new JSONClass {
				[PositionKey] = position.SerializeToJson(),
				[ScaleKey] = scale.SerializeToJson(),
				[RotationKey] = rotation.SerializeToJson()
			};
			
			return n;
		}
		
		public void DeserializeFromJson(JSONNode n)
		{
			// A part whose lookup gives null keeps its current value, so deserializing into an
			// existing Transform changes only the parts present.
			JSONNode v = n[PositionKey];
			if (v != null)
				position.DeserializeFromJson(v);
			
			v = n[ScaleKey];
			if (v != null)
				scale.DeserializeFromJson(v);
			
			v = n[RotationKey];
			if (v != null)
				rotation.DeserializeFromJson(v);
		}
		
		//
		// Fast binary serialization
		//
		
		public void SerializeToBytes(ByteSerializer bs)
		{
			throw new Exception("Unimplemented");
		}
		
		public void DeserializeFromBytes(ByteSerializer bs)
		{
			throw new Exception("Unimplemented");
		}
	}

	//
	// TransformUpdate
	//

	public struct TransformUpdate : ISerializer, IBinarySerializer, System.IEquatable<Transform>
	{
		/// <summary>
		/// Nullable so an update carries only the parts that changed. Null means unchanged and is
		/// not serialized.
		/// </summary>
		public Vec3? position;
		public Vec3? scale;
		public Vec4? rotation;
		public const string PositionKey = "p";
		public const string ScaleKey = "s";
		public const string RotationKey = "r";
		
		public string Type() { return "[WsTxu"; }
		
		public static bool operator !=(TransformUpdate a, TransformUpdate b)
		{
			return !(a == b);
		}
		
		public static bool operator ==(TransformUpdate a, TransformUpdate b)
		{
			return a.Equals(b);
		}
		
		public bool Equals(Transform other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return position.Equals(other.position) && scale.Equals(other.scale) && rotation.Equals(other.rotation);
		}
		
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			var other = (TransformUpdate) obj;
			return position.Equals(other.position) && scale.Equals(other.scale) && rotation.Equals(other.rotation);
		}
		
		public override int GetHashCode()
		{
			unchecked
			{
				// Nullable GetHashCode gives 0 for an unset part, so an update with no parts set
				// hashes to 0*397 ^ 0 = 0.
				var hashCode = position.GetHashCode();
				hashCode = (hashCode*397) ^ scale.GetHashCode();
				hashCode = (hashCode*397) ^ rotation.GetHashCode();
				return hashCode;
			}
		}
		
		//
		// note: client should not call this; it should use binary messages after initial auth
		//
		public string Flatten(IKeyFilter filter=null)
		{
			return SerializeToJson(filter).ToJSON(0);
		}
		
		//
		// note: client should not call this; it should use binary messages after initial auth
		//
		public void Unflatten(string data)
		{
			try
			{
				JSONNode n = JSON.Parse(data);
				DeserializeFromJson(n);
			}
			catch(Exception)
			{
			}
		}
		
		public JSONNode SerializeToJson(IKeyFilter filter=null)
		{
			var n = new JSONClass();
			// Example: an update with only rotation set serializes to an object holding just "r".
			if (position.HasValue)
				n[PositionKey] = position.Value.SerializeToJson();
			
			if (scale.HasValue)
				n [ScaleKey] = scale.Value.SerializeToJson ();
			
			if (rotation.HasValue)
				n[RotationKey] = rotation.Value.SerializeToJson();
			
			return n;
		}
		
		public void DeserializeFromJson(JSONNode n)
		{
			JSONNode v = n[PositionKey];
			if (v != null)
			{
				// A new Vec3 is filled and then assigned, because position.Value returns a copy
				// and the field may be null, so it cannot be filled in place.
				var p = new Vec3();
				p.DeserializeFromJson(v);
				position = p;
			}
			
			v = n[ScaleKey];
			if (v != null)
			{
				var s = new Vec3();
				s.DeserializeFromJson(v);
				scale = s;
			}

			v = n[RotationKey];
			if (v != null)
			{
				var r = new Vec4();
				r.DeserializeFromJson(v);
				rotation = r;
			}
		}
		
		//
		// Fast binary serialization
		//
		
		public void SerializeToBytes(ByteSerializer bs)
		{
			throw new Exception("Unimplemented");
		}
		
		public void DeserializeFromBytes(ByteSerializer bs)
		{
			throw new Exception("Unimplemented");
		}
	}
}
