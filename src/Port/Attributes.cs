/*
 * Stores string key/value pairs and converts them to and from one flat text of the form
 * key:value;key:value. Typed setters format ints with the invariant culture and vectors with their
 * ToString. Typed getters parse the text back and return the caller's fallback when a key is
 * absent. Set checks keys so they never contain a separator. Values are escaped by EncodeValue in
 * ToString and restored by DecodeValue in FromString, so a value such as "a:b" survives a round
 * trip.
 */
using Port.Parse;
using System.Collections.Generic;
using System.Globalization;

namespace Port
{
    public class Attributes
    {
        /// <summary>
        /// Separators of the text form. ValidateKey rejects keys that contain any of them, and
        /// EncodeValue escapes them inside values.
        /// </summary>
        private const string Colon = ":";
        private const string Quote = "\"";
        private const string Semi = ";";

        /// <summary>
        /// Char forms of the separators, used by FromString when splitting.
        /// </summary>
        private const char ColonChar = (char)0x3A;
        private const char SemiChar = (char)0x3B;

        /// <summary>
        /// Escape tokens that replace the three separator characters in values; DecodeValue swaps
        /// them back.
        /// </summary>
        private const string ColonEnc = "U+003A";
        private const string QuoteEnc = "U+0022";
        private const string SemiEnc = "U+003B";

        /// <summary>
        /// Setting an existing key overwrites it, and lookups use the default case-sensitive string
        /// comparison.
        /// </summary>
        private readonly Dictionary<string, string> _data = new Dictionary<string, string>();

        public Attributes()
        {
        }

        /// <summary>
        /// Throws for any key that fails ValidateKey. Returns this so calls can be chained, e.g.
        /// attr.Set("a", "1").SetInt("b", 2).
        /// </summary>
        public Attributes Set(string k, string v)
        {
            if (!ValidateKey(k))
            {
                throw new System.Exception("Invalid key: " + k);
            }

            _data[k] = v;
            return this;
        }

        public Attributes SetInt(string k, int v)
        {
            Set(k, v.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        public Attributes SetVec3(string k, Vec3 v)
        {
            Set(k, v.ToString());
            return this;
        }

        public Attributes SetVec4(string k, Vec4 v)
        {
            Set(k, v.ToString());
            return this;
        }

        public string Get(string key)
        {
            string result;
            return _data.TryGetValue(key, out result) ? result : null;
        }

        /// <summary>
        /// Returns errorvalue both for a missing key and for text that isn't an invariant-culture
        /// integer, so "abc" and an absent key both give -1 by default.
        /// </summary>
        public int GetInt(string key, int errorvalue = -1)
        {
            var v = Get(key);
            if (v != null)
            {
                if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
                {
                    return result;
                }
            }

            return errorvalue;
        }

        /// <summary>
        /// A present key is always handed to Vec3.FromString; errorvalue covers only a missing key.
        /// </summary>
        public Vec3 GetVec3(string key, Vec3 errorvalue)
        {
            var v = Get(key);
            if (v != null)
            {
                return Vec3.FromString(v);
            }

            return errorvalue;
        }

        public Vec4 GetVec4(string key, Vec4 errorValue)
        {
            var v = Get(key);
            if (v != null)
            {
                return Vec4.FromString(v);
            }

            return errorValue;
        }

        public void Remove(string key)
        {
            _data.Remove(key);
        }

        public int Count => _data.Count;

        /// <summary>
        /// Rejects null, empty, and any key containing ':', '"' or ';', since such a key would
        /// corrupt the text that FromString splits.
        /// </summary>
        private bool ValidateKey(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }

            if (s.Contains(Colon))
            {
                return false;
            }

            if (s.Contains(Quote))
            {
                return false;
            }

            if (s.Contains(Semi))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits on ';' and then each piece on ':', keeping only pieces with exactly one colon, so
        /// "a:1;b;c:x:y" yields only a=1. Keys are not run through ValidateKey here, so ":x" stores
        /// x under the empty key, which ToString later skips.
        /// </summary>
        public static Attributes FromString(string s)
        {
            var array = s.Split(SemiChar);

            var attr = new Attributes();
            if (array == null)
            {
                return attr;
            }

            foreach (var kv in array)
            {
                var bits = kv.Split(ColonChar);
                if (bits.Length == 2)
                {
                    attr._data[bits[0]] = DecodeValue(bits[1]);
                }
            }

            return attr;
        }

        public override string ToString()
        {
            // Pooled builder from StringBuilderCache, handed back through GetStringAndRelease at
            // the end.
            var result = StringBuilderCache.Acquire();
            bool first = true;
            foreach (var kv in _data)
            {
                // Empty keys are skipped. The first flag keeps a ';' from leading the text, so
                // {a:1, b:2} becomes "a:1;b:2".
                if (!string.IsNullOrEmpty(kv.Key))
                {
                    if (!first)
                    {
                        result.Append(Semi);
                    }

                    result.Append(kv.Key);
                    result.Append(Colon);
                    result.Append(EncodeValue(kv.Value));
                    first = false;
                }
            }

            return StringBuilderCache.GetStringAndRelease(result);
        }

        /// <summary>
        /// Null and empty values pass through unchanged. ToString appends nothing for a null value,
        /// so after FromString it reads back as the empty string.
        /// </summary>
        private static string EncodeValue(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            s = s.Replace(Colon, ColonEnc);
            s = s.Replace(Quote, QuoteEnc);
            s = s.Replace(Semi, SemiEnc);
            return s;
        }

        private static string DecodeValue(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            s = s.Replace(ColonEnc, Colon);
            s = s.Replace(QuoteEnc, Quote);
            s = s.Replace(SemiEnc, Semi);
            return s;
        }
    }
}
