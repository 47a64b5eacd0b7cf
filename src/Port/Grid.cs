/*
 * A value pairing a size and a rotation, stored in JSON under the keys in SizeKey and RotationKey
 * and compared field by field. Flatten and Unflatten wrap that JSON object as text.
 */
using System;
using SimpleJSON;

namespace Port
{
	public struct Grid : ISerializer, IBinarySerializer, IEquatable<Grid>
	{
		public const string SizeKey = "wsize";

		public const string RotationKey = "wrot";

		public float size;
		public float rotation;

		public static Grid FromJson(JSONNode n)
		{
			var grid = new Grid();
			grid.DeserializeFromJson(n);
			return grid;
		}

		public string Type() { return "[PortGrid"; }

		public static bool operator !=(Grid a, Grid b)
		{
			return !(a == b);
		}

		public static bool operator ==(Grid a, Grid b)
		{
			return a.Equals(b);
		}

		public bool Equals(Grid other)
		{
			if (other == null)
				return false;

			if (ReferenceEquals(this, other))
				return true;

			// float.Equals counts NaN as equal to NaN, unlike the == operator on floats.
			return size.Equals(other.size) && rotation.Equals(other.rotation);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			if (ReferenceEquals(this, obj))
				return true;

			return obj.GetType() == GetType() && Equals((Grid) obj);
		}

		public override int GetHashCode()
		{
			// Multiplying size's hash by 397 before the xor keeps swapped size and rotation values
			// from usually hashing alike.
			return (size.GetHashCode() * 397) ^ rotation.GetHashCode();
		}

		public string Flatten(IKeyFilter filter = null)
		{
			return SerializeToJson(filter).ToJSON(0);
		}

		public void Unflatten(string data)
		{
			try
			{
				// Parse errors are swallowed, leaving both fields as they were.
				DeserializeFromJson(JSON.Parse(data));
			}
			catch (Exception)
			{
			}
		}

		public JSONNode SerializeToJson(IKeyFilter filter = null)
		{
			var json = new JSONClass();
			json[SizeKey].AsFloat = size;
			json[RotationKey].AsFloat = rotation;
			return json;
		}

		public void DeserializeFromJson(JSONNode n)
		{
			// A key absent from n keeps that field's current value, so this can update just one
			// field of an existing Grid.
			var sizeValue = n[SizeKey];
			if (sizeValue != null)
				size = sizeValue.AsFloat;

			var rotValue = n[RotationKey];
			if (rotValue != null)
				rotation = rotValue.AsFloat;
		}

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
