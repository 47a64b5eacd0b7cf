/*
 * A growable list of Vec3 points with JSON, text and keyed binary forms. JSON loading appends to
 * the existing points instead of replacing them, while binary loading overwrites points by index
 * and appends any beyond the current count. SerializeToJsonFrom writes only the tail starting at a
 * given index.
 */
using System;
using System.Collections.Generic;
using SimpleJSON;

namespace Port
{
	public class Vec3List : ISerializer, IBinarySerializer
	{
		public List<Vec3> points = new List<Vec3>();

		public Vec3List()
		{
		}

		public Vec3List(JSONNode n)
		{
			DeserializeFromJson(n);
		}

		public string Type() { return "Vec3List"; }

		public string Flatten(IKeyFilter filter = null)
		{
			var json = SerializeToJson(filter);
			return json != null ? json.ToJSON(0) : "";
		}

		public void Unflatten(string data)
		{
			try
			{
				DeserializeFromJson(JSON.Parse(data));
			}
			catch (Exception)
			{
			}
		}

		public JSONNode SerializeToJson(IKeyFilter filter = null)
		{
			var json = new SimpleJSON.JSONArray();

			foreach (var p in points)
			{
				json.Add(p.SerializeToJson());
			}

			return json;
		}

		public JSONNode SerializeToJsonFrom(int index)
		{
			var json = new SimpleJSON.JSONArray();

			// With 5 points and index 3 this writes points 3 and 4; an index at or past Count
			// gives an empty array.
			for (int i = index; i < points.Count; ++i)
			{
				json.Add(points[i].SerializeToJson());
			}

			return json;
		}

		public void DeserializeFromJson(JSONNode n)
		{
			for (var i = 0; i < n.Count; ++i)
			{
				// Nothing is cleared first, so loading the same JSON twice doubles the list.
				points.Add(new Vec3(n[i]));
			}
		}

		public static Vec3List FromJson(JSONNode n)
		{
			var corners = new Vec3List();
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
			bs.Write(points.Count);
			foreach (var p in points)
			{
				p.SerializeToBytes(bs);
			}
		}

		public void DeserializeFromBytes(ByteSerializer bs)
		{
			byte key;
			// Reads key blocks until the end key that SerializeToBytes writes.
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
						// With 3 stored points and len 5, points 0 to 2 are overwritten and two
						// are appended; with len smaller than Count, the later points stay.
						var point = i < points.Count ? points[i] : new Vec3();
						point.DeserializeFromBytes(bs);
						if( i >= points.Count)
							points.Add(point);
						else
							points[i] = point;
					}
				}
					break;
			}
		}
	}
}
