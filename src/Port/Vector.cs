/*
 * Vec3 and Vec4 are float vectors with several forms. In JSON they are objects with keys x, y, z
 * and, for Vec4, w; Flatten and Unflatten turn that JSON into a string and back. ToString and
 * FromString use comma-separated invariant-culture text such as "1,2.5,0". The binary form writes
 * one numbered key per component and then an end key. Every reader, whether from JSON, text or
 * bytes, leaves a component unchanged or zero when the input does not supply it.
 */
using System;
using System.Globalization;
using SimpleJSON;
using Port.Parse;

namespace Port
{
public struct Vec3 : ISerializer, IBinarySerializer
{
	public float X;
	public float Y;
	public float Z;

	/// <summary>
	/// Shared constants; as structs, users get copies, so the stored values cannot be changed
	/// through them.
	/// </summary>
	public static readonly Vec3 one = new Vec3(1,1,1);
	public static readonly Vec3 zero = new Vec3(0,0,0);

	public static Vec3 FromJson(JSONNode n)
	{
		Vec3 ret = new Vec3();
		ret.DeserializeFromJson(n);
		return ret;
	}

	/// <summary>
	/// Null or empty text gives zero. A missing or unparseable segment leaves its component at 0,
	/// so "1, x,3" gives (1,0,3). Parsing uses the invariant culture, so the decimal separator is
	/// always a dot.
	/// </summary>
	public static Vec3 FromString(string v)
	{
		if (string.IsNullOrEmpty(v))
			return zero;
		string[] saw = v.Split(new char[]{','});
		Vec3 ret = new Vec3(0);
		for (int i = 0; i < saw.Length; i++)
		{
			float n; string seg = null;
			if (!string.IsNullOrEmpty(saw[i])) seg = saw[i].Trim();
			if (!string.IsNullOrEmpty(seg) && float.TryParse(seg, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) {
				if (i == 0) ret.X = n;
				else if (i == 1) ret.Y = n;
				else if (i == 2) ret.Z = n;
				else break;
			}
		}
		return ret;
	}

	public Vec3(float x = 0, float y = 0, float z = 0)
	{
		X = x; Y = y; Z = z;
	}

	public Vec3(Vec3 that)
	{
		X = that.X; Y = that.Y; Z = that.Z;
	}

	public Vec3(JSONNode n)
	{
		// A struct constructor must assign every field before it can call an instance method such
		// as DeserializeFromJson.
		X = Y = Z = 0;
		DeserializeFromJson(n);
	}

	/// <summary>
	/// Fixed type tag "v3" for this struct.
	/// </summary>
	public string Type()
	{
		return "v3";
	}

	// ISerializer
	public string Flatten(IKeyFilter filter = null)
	{
		// The filter is passed on but SerializeToJson does not use it.
		return SerializeToJson(filter).ToJSON(0);
	}

	public void Unflatten(string data)
	{
		// Parse errors are swallowed, leaving the current components as they were.
		try {
			var n = JSON.Parse(data);
			DeserializeFromJson(n);
		} catch (Exception) {
		}
	}

	public JSONNode SerializeToJson(IKeyFilter filter = null)
	{
		var n = new JSONClass();
		n["x"].AsFloat = X;
		n["y"].AsFloat = Y;
		n["z"].AsFloat = Z;
		return n;
	}

	/// <summary>
	/// Keys absent from the object leave their component unchanged, so {"y":2} on (1,1,1) gives
	/// (1,2,1).
	/// </summary>
	public void DeserializeFromJson(JSONNode n)
	{
		if (n["x"] != null) X = n["x"].AsFloat;
		if (n["y"] != null) Y = n["y"].AsFloat;
		if (n["z"] != null) Z = n["z"].AsFloat;
	}

	// IBinarySerializer
	public void SerializeToBytes(ByteSerializer bs)
	{
		SerializeDataToBytes(bs);
		// The end key lets DeserializeFromBytes stop its loop.
		bs.WriteEndKey();
	}

	private void SerializeDataToBytes(ByteSerializer bs)
	{
		// Keys 1 to 3 map to X, Y, Z and must match DeserializeDataFromBytes.
		bs.WriteKey(1);
		bs.Write(X);

		bs.WriteKey(2);
		bs.Write(Y);

		bs.WriteKey(3);
		bs.Write(Z);
	}

	public void DeserializeFromBytes(ByteSerializer bs)
	{
		byte b;
		// Reads key and value pairs until the end key, so the order of keys in the data does not
		// matter.
		while ((b = bs.ReadKey()) != bs.EndKey)
		{
			DeserializeDataFromBytes(b, bs);
		}
	}

	private void DeserializeDataFromBytes(byte key, ByteSerializer bs)
	{
		switch(key)
		{
		case 1:
			X = bs.ReadFloat();
			break;
		case 2:
			Y = bs.ReadFloat();
			break;
		case 3:
			Z = bs.ReadFloat();
			break;
		}
	}

	/// <summary>
	/// Component-wise arithmetic; (1,2,3) + (1,1,1) gives (2,3,4).
	/// </summary>
	public static Vec3 operator+(Vec3 a, Vec3 b) { return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
	public static Vec3 operator-(Vec3 a, Vec3 b) { return new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }

	// Override the ToString method:
	public override string ToString ()
	{
		// Output uses the invariant culture, so FromString can read it back.
		var sb = StringBuilderCache.Acquire(16);
		sb.Append(X.ToString(CultureInfo.InvariantCulture));
		sb.Append(",");
		sb.Append(Y.ToString(CultureInfo.InvariantCulture));
		sb.Append(",");
		sb.Append(Z.ToString(CultureInfo.InvariantCulture));
		return StringBuilderCache.GetStringAndRelease(sb);
	}
};

public struct Vec4 : ISerializer, IBinarySerializer
{
	public float X;
	public float Y;
	public float Z;
	public float W;

	public static readonly Vec4 one = new Vec4(1,1,1,1);
	public static readonly Vec4 zero = new Vec4(0,0,0,0);

	public static Vec4 FromJson(JSONNode n)
	{
		Vec4 ret = new Vec4();
		ret.DeserializeFromJson(n);
		return ret;
	}

	public Vec4(float x = 0, float y = 0, float z = 0, float w = 0)
	{
		X = x; Y = y; Z = z; W = w;
	}

	public Vec4(Vec4 that)
	{
		X = that.X; Y = that.Y; Z = that.Z; W = that.W;
	}

	/// <summary>
	/// Zeroes all fields first because a struct constructor must assign every field before calling
	/// DeserializeFromJson.
	/// </summary>
	public Vec4(JSONNode n)
	{
		X = Y = Z = W = 0;
		DeserializeFromJson(n);
	}

	public string Type()
	{
		return "v4";
	}

	/// <summary>
	/// 0, 1 and 2 select X, Y and Z; any other index, including negative ones or 4, reads or writes
	/// W.
	/// </summary>
	public float this[int i] {
		get {
			if (i == 0) return X;
			else if (i == 1) return Y;
			else if (i == 2) return Z;
			return W;
		}
		set {
			if (i == 0) X = value;
			else if (i == 1) Y = value;
			else if (i == 2) Z = value;
			else W = value;
		}
	}

	/// <summary>
	/// Exact float comparison with no tolerance, so 0.1+0.2 compared with 0.3 can be false.
	/// </summary>
	public bool SameAs(Vec4 b)
	{
		return X == b.X && Y == b.Y && Z == b.Z && W == b.W;
	}

	// ISerializer
	public string Flatten(IKeyFilter filter = null)
	{
		return SerializeToJson(filter).ToJSON(0);
	}

	public void Unflatten(string data)
	{
		try {
			var n = JSON.Parse(data);
			DeserializeFromJson(n);
		} catch (Exception) {
		}
	}

	public JSONNode SerializeToJson(IKeyFilter filter = null)
	{
		var n = new JSONClass();
		n["x"].AsFloat = X;
		n["y"].AsFloat = Y;
		n["z"].AsFloat = Z;
		n["w"].AsFloat = W;
		return n;
	}

	public void DeserializeFromJson(JSONNode n)
	{
		if (n["x"] != null) X = n["x"].AsFloat;
		if (n["y"] != null) Y = n["y"].AsFloat;
		if (n["z"] != null) Z = n["z"].AsFloat;
		if (n["w"] != null) W = n["w"].AsFloat;
	}

	// IBinarySerializer
	public void SerializeToBytes(ByteSerializer bs)
	{
		SerializeDataToBytes(bs);
		bs.WriteEndKey();
	}

	/// <summary>
	/// Here key 1 is W and keys 2 to 4 are X, Y, Z, unlike Vec3; DeserializeDataFromBytes must keep
	/// the same mapping.
	/// </summary>
	private void SerializeDataToBytes(ByteSerializer bs)
	{
		bs.WriteKey(1);
		bs.Write(W);

		bs.WriteKey(2);
		bs.Write(X);

		bs.WriteKey(3);
		bs.Write(Y);

		bs.WriteKey(4);
		bs.Write(Z);
	}

	public void DeserializeFromBytes(ByteSerializer bs)
	{
		byte b;
		while ((b = bs.ReadKey()) != bs.EndKey)
		{
			DeserializeDataFromBytes(b, bs);
		}
	}

	private void DeserializeDataFromBytes(byte key, ByteSerializer bs)
	{
		switch(key)
		{
		case 1:
			W = bs.ReadFloat();
			break;
		case 2:
			X = bs.ReadFloat();
			break;
		case 3:
			Y = bs.ReadFloat();
			break;
		case 4:
			Z = bs.ReadFloat();
			break;
		}
	}

	public static Vec4 operator+(Vec4 a, Vec4 b) { return new Vec4(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W); }
	public static Vec4 operator-(Vec4 a, Vec4 b) { return new Vec4(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W); }

	/// <summary>
	/// Works like Vec3.FromString with a fourth segment for W; "1,2" gives (1,2,0,0).
	/// </summary>
	public static Vec4 FromString(string v)
	{
		if (string.IsNullOrEmpty(v))
			return zero;
		string[] saw = v.Split(new char[]{','});
		Vec4 ret = new Vec4();
		for (int i = 0; i < saw.Length; i++)
		{
			float n; string seg = null;
			if (!string.IsNullOrEmpty(saw[i])) seg = saw[i].Trim();
			if (!string.IsNullOrEmpty(seg) && float.TryParse(seg, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) {
				if (i == 0) ret.X = n;
				else if (i == 1) ret.Y = n;
				else if (i == 2) ret.Z = n;
				else if (i == 3) ret.W = n;
				else break;
			}
		}
		return ret;
	}

	// Override the ToString method:
	public override string ToString ()
	{
		// Gives four invariant-culture values such as "1,0,0,1", which FromString reads back.
		var sb = StringBuilderCache.Acquire(16);
		sb.Append(X.ToString(CultureInfo.InvariantCulture));
		sb.Append(",");
		sb.Append(Y.ToString(CultureInfo.InvariantCulture));
		sb.Append(",");
		sb.Append(Z.ToString(CultureInfo.InvariantCulture));
		sb.Append(",");
		sb.Append(W.ToString(CultureInfo.InvariantCulture));
		return StringBuilderCache.GetStringAndRelease(sb);
	}
};
}
