using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;


namespace Port
{
	/// <summary>
	/// This a read-only interface to a TypedDocument so that external users don't accidentally modify it.
	/// </summary>
	/// <remarks>
	/// This interface and the implementation class need to be in sync.
	/// </remarks>
	public interface IReadOnlyTypedDocument : IEnumerable<KeyValuePair<string, TypedDocument.Value>>
	{
		int Count { get; }

		bool GetBool(string key);

		int GetInt(string key);

		string GetString(string key);
	}


	/// <summary>
	/// A plain Dictionary like data structure (key to value) where the values are limited to standard
	/// types like booleans, strings and numbers and JSON serializable.
	/// </summary>
	/// <remarks>
	/// In general, this should be used for simple data types, such as when defining the settings for
	/// being used with the generic-vusermod like @unity-settings-ui. It is intended to serialize and
	/// deserialize simple data types into something that Unity/UI could easily use.
	/// </remarks>
	public class TypedDocument : IReadOnlyTypedDocument
	{
		public int Count { get { return Values.Count; } }

		public static Value NewSet(bool value)
		{
			return AttributeValue.NewSet(Value.From(value));
		}

		public static Value NewSet(int value)
		{
			return AttributeValue.NewSet(Value.From(value));
		}

		public static Value NewSet(string value)
		{
			return AttributeValue.NewSet(Value.From(value));
		}

		public static Value NewDelete()
		{
			return AttributeValue.NewDelete();
		}

		public static Value NewNotExists(bool value)
		{
			return AttributeValue.NewNotExists(Value.From(value));
		}

		public static Value NewNotExists(int value)
		{
			return AttributeValue.NewNotExists(Value.From(value));
		}

		public static Value NewNotExists(string value)
		{
			return AttributeValue.NewNotExists(Value.From(value));
		}

		public IEnumerator<KeyValuePair<string, Value>> GetEnumerator()
		{
			return Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public abstract class Value
		{
			public enum ValueTypes
			{
				Attribute,
				Bool,
				Int,
				String,
				INTEGER = Int
			}

			public abstract ValueTypes ValueType { get; }

			public abstract JSONNode SerializeToJson();

			/// <summary>
			/// Exact bool, int and string arguments bind to the overloads below. Any other type,
			/// such as long or double, lands here and throws.
			/// </summary>
			public static Value From<T>(T v)
			{
				throw new Exception("Unimplemented conversion");
			}

			public static Value From(bool v)
			{
				return new BoolValue { V = v };
			}

			public static Value From(int v)
			{
				return new IntValue { V = v };
			}

			public static Value From(string v)
			{
				return new StringValue { V = v };
			}

			/// <summary>
			/// Process a JSON value into the APIValue format.
			/// </summary>
			/// <remarks>
			/// There are limited checks on if the format is correct or will
			/// work properly.
			///
			/// This does not support embedded arrays or objects, only simple Bool, Int, and String types.
			/// </remarks>
			/// <param name="n">The json value to parse</param>
			public static Value FromJson(JSONNode n)
			{
				switch (n.Tag)
				{
					case JSONBinaryTag.BoolValue:
						return new BoolValue { V = n.AsBool };

					case JSONBinaryTag.IntValue:
					// Fractional JSON numbers are read through AsInt, so they come back as whole
					// numbers.
					case JSONBinaryTag.DoubleValue:
					case JSONBinaryTag.FloatValue:
						return new IntValue { V = n.AsInt };

					case JSONBinaryTag.Value:
						return new StringValue { V = n.Value };

					// Arrays, objects and anything else return null, and DeserializeFromJson then
					// skips the key. Attribute objects therefore do not survive a round trip.
					default:
						return null;
				}
			}

			/// <summary>
			/// Each subclass overrides only its own type's getter, so asking for another type
			/// throws instead of converting. AttributeValue overrides none of them.
			/// </summary>
			public virtual bool AsBool()
			{
				throw new Exception("Unimplemented conversion");
			}

			public virtual int AsInt()
			{
				throw new Exception("Unimplemented conversion");
			}

			public virtual string AsString()
			{
				throw new Exception("Unimplemented conversion");
			}
		}

		/// <summary>
		/// Serializes as an object: a set has only "value", a delete has only "rule", and
		/// not-exists has both.
		/// </summary>
		private class AttributeValue : Value
		{
			public override ValueTypes ValueType { get { return ValueTypes.Attribute; } }

			public string Rule;
			public Value V;

			public static Value NewDelete()
			{
				return new AttributeValue { Rule = "del" };
			}

			public static Value NewNotExists(Value v)
			{
				return new AttributeValue { Rule = "ne", V = v };
			}

			public static Value NewSet(Value v)
			{
				return new AttributeValue { V = v };
			}

			public override JSONNode SerializeToJson()
			{
				var o = new JSONClass();

				if (!String.IsNullOrEmpty(Rule))
					o["rule"] = Rule;

				if (V != null)
				{
					var n = V.SerializeToJson();
					if (n != null)
						o["value"] = n;
				}

				return o;
			}
		}

		private class BoolValue : Value
		{
			public override ValueTypes ValueType { get { return ValueTypes.Bool; } }

			public bool V;

			public override bool AsBool()
			{
				return V;
			}

			public override JSONNode SerializeToJson()
			{
				return new JSONData(V);
			}
		}

		private class IntValue : Value
		{
			public override ValueTypes ValueType { get { return ValueTypes.Int; } }

			public int V;

			public override int AsInt()
			{
				return V;
			}

			public override JSONNode SerializeToJson()
			{
				return new JSONData(V);
			}
		}

		private class StringValue : Value
		{
			public override ValueTypes ValueType { get { return ValueTypes.String; } }

			public string V;

			public override string AsString()
			{
				return V;
			}

			public override JSONNode SerializeToJson()
			{
				return new JSONData(V);
			}
		}

		/// <summary>
		/// Keys use the default ordinal comparer and are case-sensitive. Set replaces any existing
		/// entry.
		/// </summary>
		private readonly Dictionary<string, Value> Values = new Dictionary<string, Value>();

		public void Set(string key, bool value)
		{
			var v = Value.From(value);
			Values[key] = v;
		}

		public void Set(string key, int value)
		{
			var v = Value.From(value);
			Values[key] = v;
		}

		public void Set(string key, string value)
		{
			var v = Value.From(value);
			Values[key] = v;
		}

		public void Set(string key, Value v)
		{
			Values[key] = v;
		}

		/// <summary>
		/// A missing key gives false, 0 or null, which looks the same as a stored default.
		/// </summary>
		public bool GetBool(string key)
		{
			var v = GetValue(key);
			if (v == null)
				return false;

			return v.AsBool();
		}

		public int GetInt(string key)
		{
			var v = GetValue(key);
			if (v == null)
				return 0;

			return v.AsInt();
		}

		public string GetString(string key)
		{
			var v = GetValue(key);
			if (v == null)
				return null;

			return v.AsString();
		}

		private Value GetValue(string key)
		{
			Value v;
			// Dictionary throws on a null key, so a null key fails in every getter.
			if (Values.TryGetValue(key, out v))
				return v;

			return null;
		}

		/// <summary>
		/// This only supports the limited TypedDocument structure, it is
		/// not the same as the more general Metadata value, which allows the
		/// the serialization of arbitrary JSON values. The embedded values in a TypedDocument
		/// can only be Bool, Int or String values.
		/// 
		/// This is the low level routine that, as a result, does not do
		/// any extra parsing of the embedded values (such as making sure
		/// strings are valid Base64 for example.)
		/// </summary>
		public JSONNode SerializeToJson()
		{
			var o = new JSONClass();

			foreach (var p in Values)
			{
				o[p.Key] = p.Value.SerializeToJson();
			}

			return o;
		}

		/// <summary>
		/// This only supports the limited TypedDocument structure, it is
		/// not the same as the more general Metadata value, which allows the
		/// the serialization of arbitrary JSON values. The embedded values in a TypedDocument
		/// can only be Bool, Int or String values.
		/// 
		/// This is the low level routine that, as a result, does not do
		/// any extra parsing of the embedded values (such as making sure
		/// strings are valid Base64 for example.)
		/// </summary>
		public void DeserializeFromJson(JSONNode _n)
		{
			// The document is cleared first, so null or non-object input leaves it empty rather
			// than unchanged.
			Values.Clear();

			if (_n == null)
				return;

			var o = _n.AsObject;
			if (o == null)
				return;

			foreach (KeyValuePair<string, JSONNode> p in o)
			{
				var k = p.Key;
				if (String.IsNullOrEmpty(k))
					continue;

				var n = p.Value;
				var v = Value.FromJson(n);
				if (v == null)
					continue;

				Values[k] = v;
			}
		}
	}
}
