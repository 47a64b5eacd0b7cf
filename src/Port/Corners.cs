/*
 * Holds eight Vec3 corner points in a fixed-size array and converts them to and from a JSON array,
 * a text form and a keyed binary stream. Loading from JSON or bytes fills slots in order and stops
 * at the array's end, so extra input is dropped and missing entries leave the earlier contents.
 * Merge copies another instance's entries into this array.
 */
using System;
using System.Text;
using SimpleJSON;


namespace Port
{
	public class Corners : ISerializer, IBinarySerializer
	{
		/// <summary>
		/// The array length fixes how many points are read, written and merged by every method
		/// below.
		/// </summary>
		public Vec3[] Points = new Vec3[8];

		public Corners()
		{
		}

		public Corners(Corners c)
		{
			Merge(c);
		}

		public Corners(JSONNode n)
		{
			DeserializeFromJson(n);
		}

		public string Type() { return "cr"; }

		public string Flatten(IKeyFilter filter = null)
		{
			var text = new StringBuilder();
			text.Append("[");
			var comma = false;
			foreach (var c in Points)
			{
				if (comma)
				{
					text.Append(",");
				}

				comma = true;
				text.Append(c.Flatten());
			}

			text.Append("]");
			return text.ToString();
		}

		public void Unflatten(string data)
		{
			try
			{
				// Any parse or conversion exception is swallowed, so bad text leaves Points partly
				// or wholly unchanged.
				DeserializeFromJson(JSON.Parse(data));
			}
			catch (Exception)
			{
			}
		}

		public JSONNode SerializeToJson(IKeyFilter filter = null)
		{
			var cs = JSON.Parse("[]");
			var json = cs as JSONArray;

			foreach (var p in Points)
			{
				json.Add(p.SerializeToJson());
			}

			return cs;
		}

		public void DeserializeFromJson(JSONNode n)
		{
			for (var i = 0; i < n.Count; ++i)
			{
				if (i >= Points.Length)
					break;
				Points[i] = new Vec3(n[i]);
			}
		}

		public static Corners FromJson(JSONNode n)
		{
			var corners = new Corners();
			corners.DeserializeFromJson(n);
			return corners;
		}

		public void SerializeToBytes(ByteSerializer bs)
		{
			SerializeDataToBytes(bs);
			bs.WriteEndKey();
		}

		protected virtual void SerializeDataToBytes(ByteSerializer bs)
		{
			bs.WriteKey(1);
			// The count goes before the points so the reader knows how many follow key 1.
			bs.Write(Points.Length);
			foreach (var p in Points)
			{
				p.SerializeToBytes(bs);
			}
		}

		public void DeserializeFromBytes(ByteSerializer bs)
		{
			byte key;
			// Reads key blocks until the end key that SerializeToBytes writes, handing each to the
			// virtual DeserializeDataFromBytes so subclasses can add keys.
			while ((key = bs.ReadKey()) != bs.EndKey)
			{
				DeserializeDataFromBytes(key, bs);
			}
		}

		protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
		{
			switch (key)
			{
				case 1:
				{
					var len = bs.ReadInt();
					for(var i = 0; i < len; ++i) {
						// Only the first Points.Length entries are read into the array.
						if( i >= Points.Length)
							break;
						Points[i].DeserializeFromBytes(bs);
					}
				}
					break;
			}
		}

		public void Merge(Corners c)
		{
			if (c == null)
				return;

			// Copies Points.Length entries, so the source array must be at least that long; a null
			// source leaves this instance unchanged.
			Array.Copy(c.Points, Points, Points.Length);
		}
	}
}
