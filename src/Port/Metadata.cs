/*
 * A string-to-string map with typed helpers: ints parse with the invariant culture, Attributes and
 * Vec3 go through their own string forms, and JSON is stored as compressed UTF-8 encoded in
 * Base64. The getters return null or a caller's default instead of throwing when a key is missing.
 * Flatten builds a "key - value, " listing for display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Port.Parse;
using SimpleJSON;


namespace Port
{

	public class Metadata : IEnumerable<KeyValuePair<string, string>>
	{
		internal readonly Dictionary<string, string> _data = new Dictionary<string, string>();

		public int Count { get { return _data.Count; } }

		public Metadata()
		{
		}

		public Metadata(Metadata that)
		{
			// Entries go into this instance's own dictionary, so later changes to either instance
			// do not reach the other.
			foreach (var p in that._data)
			{
				_data[p.Key] = p.Value;
			}
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
		{
			return _data.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public bool ContainsKey(string key)
		{
			return _data.ContainsKey(key);
		}

		public void Set(string key, string value)
		{
			_data[key] = value;
		}

		public void SetTo(Metadata that)
		{
			_data.Clear();
			foreach (var p in that._data)
			{
				_data[p.Key] = p.Value;
			}
		}

		public void SetAttributes(string key, Attributes value)
		{
			// Unlike Set, an empty key or null Attributes raises an exception.
			if (String.IsNullOrEmpty(key) || value == null)
				throw new Exception("Bad request");

			Set(key, value.ToString());
		}

		public void SetJson(string key, JSONNode n)
		{
			// A null node leaves any existing value under key untouched.
			if (n == null)
				return;

			// JSON text becomes UTF-8 bytes, is compressed, then is Base64-encoded to fit a string
			// value; GetJson undoes these steps in reverse order.
			var bytes = Encoding.UTF8.GetBytes(n.ToString());
			bytes = Compress.CompressData(bytes);
			_data[key] = Convert.ToBase64String(bytes);
		}

		public void SetVec3(string key, Vec3 v)
		{
			Set(key, v.ToString());
		}

		public string Get(string key)
		{
			string v;
			if (_data.TryGetValue(key, out v))
				return v;

			return null;
		}

		public int GetInt(string key, int errorvalue = -1)
		{
			var v = Get(key);
			if( v == null)
				return errorvalue;

			int i;
			// "42" gives 42, while "4.2", "" or an overflowing number give errorvalue, so a stored
			// -1 looks like a failure under the default.
			if (Int32.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
				return i;

			return errorvalue;
		}

		public Attributes GetAttributes(string key)
		{
			var v = Get(key);
			if (v == null)
				return null;

			return Attributes.FromString(v);
		}

		public JSONNode GetJson(string key)
		{
			// A missing key makes FromBase64String throw on null, so missing keys and bad Base64,
			// compressed data or JSON all end as null.
			try {
				var bytes = Convert.FromBase64String(Get(key));
				bytes = Compress.DecompressData(bytes);
				return JSON.Parse(Encoding.UTF8.GetString(bytes));
			}
			catch (Exception)
			{
				// ignored
			}

			return null;
		}

		public Vec3 GetVec3(string key, Vec3 errorvalue)
		{
			var v = Get(key);
			if (v == null)
				return errorvalue;

			// Only a missing key returns errorvalue; a present but malformed string goes to
			// Vec3.FromString as is.
			return Vec3.FromString(v);
		}

		public void Remove(string key)
		{
			_data.Remove(key);
		}

		public string Flatten()
		{
			// Each pair, including the last, ends with ", ".
			var text = StringBuilderCache.Acquire();
			foreach (var p in _data)
			{
				text.Append(p.Key);
				text.Append(" - ");
				text.Append(p.Value);
				text.Append(", ");
			}

			return StringBuilderCache.GetStringAndRelease(text);
		}
	}
}
