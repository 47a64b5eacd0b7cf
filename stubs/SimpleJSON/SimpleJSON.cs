// Stand-in for SimpleJSON, the old API (JSONNode/JSONClass/JSONArray/JSONData, JSON.Parse), written from its callers.
// JSONBinaryTag is the one in src/SimpleJSON/SimpleJSON.cs, compiled in here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
    public class JSONNode
    {
        public virtual void Add(string aKey, JSONNode aItem) { }
        public virtual void Add(JSONNode aItem) { Add("", aItem); }
        public virtual JSONNode this[int aIndex] { get { return null; } set { } }
        public virtual JSONNode this[string aKey] { get { return null; } set { } }
        public virtual string Value { get { return ""; } set { } }
        public virtual int Count { get { return 0; } }
        public virtual JSONBinaryTag Tag { get; set; }
        public virtual JSONNode Remove(string aKey) { return null; }
        public virtual JSONNode Remove(int aIndex) { return null; }
        public virtual JSONNode Remove(JSONNode aNode) { return aNode; }
        public virtual IEnumerable<JSONNode> Childs { get { yield break; } }

        public override string ToString() { return ToJSON(0); }
        public virtual string ToJSON(int prefix) { return "JSONNode"; }
        public string ToJSON() { return ToJSON(0); }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public virtual int AsInt
        {
            // A value that is not a whole number is read through AsDouble and truncated, so "2.7"
            // gives 2 and "-2.7" gives -2; the old SimpleJSON returns 0 whenever int.TryParse
            // fails.
            get { int v; if (int.TryParse(Value, NumberStyles.Integer, Inv, out v)) return v; return (int)AsDouble; }
            set { Value = value.ToString(Inv); Tag = JSONBinaryTag.IntValue; }
        }
        public virtual float AsFloat
        {
            get { float v; return float.TryParse(Value, NumberStyles.Float, Inv, out v) ? v : 0f; }
            set { Value = value.ToString("R", Inv); Tag = JSONBinaryTag.FloatValue; }
        }
        public virtual double AsDouble
        {
            get { double v; return double.TryParse(Value, NumberStyles.Float, Inv, out v) ? v : 0.0; }
            set { Value = value.ToString("R", Inv); Tag = JSONBinaryTag.DoubleValue; }
        }
        public virtual bool AsBool
        {
            get { bool v; if (bool.TryParse(Value, out v)) return v; return !string.IsNullOrEmpty(Value); }
            set { Value = value ? "true" : "false"; Tag = JSONBinaryTag.BoolValue; }
        }
        public virtual JSONArray AsArray { get { return this as JSONArray; } }
        public virtual JSONClass AsObject { get { return this as JSONClass; } }

        public static implicit operator JSONNode(string s) { return new JSONData(s); }
        public static implicit operator string(JSONNode d) { return (d == null) ? null : d.Value; }
        public static bool operator ==(JSONNode a, object b)
        {
            if (b == null && (object)a is JSONLazyCreator) return true;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(JSONNode a, object b) { return !(a == b); }
        public override bool Equals(object obj) { return ReferenceEquals(this, obj); }
        public override int GetHashCode() { return base.GetHashCode(); }

        internal static string Escape(string aText)
        {
            var sb = new StringBuilder();
            foreach (char c in aText)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        public static JSONNode Parse(string aJSON)
        {
            if (aJSON == null) return null;
            int i = 0;
            var node = ParseValue(aJSON, ref i);
            SkipWs(aJSON, ref i);
            if (i < aJSON.Length) throw new Exception("JSON Parse: unexpected '" + aJSON[i] + "' at " + i);
            return node;
        }

        static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static JSONNode ParseValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '{')
            {
                var obj = new JSONClass();
                i++;
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return obj; }
                while (true)
                {
                    SkipWs(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw new Exception("JSON Parse: expected a key at " + i);
                    string key = ParseString(s, ref i);
                    SkipWs(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new Exception("JSON Parse: expected ':' at " + i);
                    i++;
                    var v = ParseValue(s, ref i);
                    if (v != null) obj.Add(key, v);
                    SkipWs(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return obj; }
                    throw new Exception("JSON Parse: expected ',' or '}' at " + i);
                }
            }
            if (c == '[')
            {
                var arr = new JSONArray();
                i++;
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return arr; }
                while (true)
                {
                    var v = ParseValue(s, ref i);
                    arr.Add(v ?? new JSONLazyCreator(null));
                    SkipWs(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return arr; }
                    throw new Exception("JSON Parse: expected ',' or ']' at " + i);
                }
            }
            if (c == '"') return new JSONData(ParseString(s, ref i));
            int start = i;
            while (i < s.Length && ",]} \t\r\n".IndexOf(s[i]) < 0) i++;
            string tok = s.Substring(start, i - start);
            if (tok == "null") return null;
            // The literals true and false become data tagged BoolValue, so they are written back
            // unquoted; the old SimpleJSON parser keeps every unquoted token as plain string data.
            if (tok == "true" || tok == "false") return new JSONData(tok == "true");
            if (tok.Length == 0) throw new Exception("JSON Parse: unexpected '" + c + "' at " + start);
            double d;
            if (!double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new Exception("JSON Parse: bad token '" + tok + "' at " + start);
            var data = new JSONData(tok);
            // A number with no '.', 'e' or 'E', such as 12, is tagged IntValue, and one like 1.5e3
            // is tagged DoubleValue, so ToJSON writes either back bare; the old SimpleJSON parser
            // leaves numbers untagged and quotes them on output.
            data.Tag = tok.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 ? JSONBinaryTag.IntValue : JSONBinaryTag.DoubleValue;
            return data;
        }

        static string ParseString(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
            if (i >= s.Length) throw new Exception("JSON Parse: unterminated string");
            i++;
            return sb.ToString();
        }
    }

    public class JSONArray : JSONNode, IEnumerable<JSONNode>
    {
        private List<JSONNode> m_List = new List<JSONNode>();
        public override JSONBinaryTag Tag { get { return JSONBinaryTag.Array; } set { } }
        public override JSONNode this[int aIndex]
        {
            get { return aIndex < 0 || aIndex >= m_List.Count ? new JSONLazyCreator(this) : m_List[aIndex]; }
            set { if (aIndex < 0 || aIndex >= m_List.Count) m_List.Add(value); else m_List[aIndex] = value; }
        }
        public override JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(this); }
            set { m_List.Add(value); }
        }
        public override int Count { get { return m_List.Count; } }
        public override void Add(string aKey, JSONNode aItem) { m_List.Add(aItem); }
        public override JSONNode Remove(int aIndex)
        {
            if (aIndex < 0 || aIndex >= m_List.Count) return null;
            var tmp = m_List[aIndex];
            m_List.RemoveAt(aIndex);
            return tmp;
        }
        public override JSONNode Remove(JSONNode aNode) { m_List.Remove(aNode); return aNode; }
        public override IEnumerable<JSONNode> Childs { get { return m_List; } }
        public IEnumerator<JSONNode> GetEnumerator() { return m_List.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public override string ToJSON(int prefix)
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < m_List.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(m_List[i] == null ? "null" : m_List[i].ToJSON(prefix + 1));
            }
            return sb.Append(']').ToString();
        }
    }

    public class JSONClass : JSONNode, IEnumerable<KeyValuePair<string, JSONNode>>
    {
        private Dictionary<string, JSONNode> m_Dict = new Dictionary<string, JSONNode>();
        public override JSONBinaryTag Tag { get { return JSONBinaryTag.Class; } set { } }
        public override JSONNode this[string aKey]
        {
            get { JSONNode n; return m_Dict.TryGetValue(aKey, out n) ? n : new JSONLazyCreator(this, aKey); }
            set { m_Dict[aKey] = value; }
        }
        public override JSONNode this[int aIndex]
        {
            get
            {
                if (aIndex < 0 || aIndex >= m_Dict.Count) return null;
                int i = 0;
                foreach (var kv in m_Dict) if (i++ == aIndex) return kv.Value;
                return null;
            }
            set
            {
                if (aIndex < 0 || aIndex >= m_Dict.Count) return;
                int i = 0;
                foreach (var kv in m_Dict) if (i++ == aIndex) { m_Dict[kv.Key] = value; return; }
            }
        }
        public override int Count { get { return m_Dict.Count; } }
        public override void Add(string aKey, JSONNode aItem)
        {
            if (string.IsNullOrEmpty(aKey)) aKey = Guid.NewGuid().ToString();
            m_Dict[aKey] = aItem;
        }
        public override JSONNode Remove(string aKey)
        {
            JSONNode n;
            if (!m_Dict.TryGetValue(aKey, out n)) return null;
            m_Dict.Remove(aKey);
            return n;
        }
        public override JSONNode Remove(int aIndex)
        {
            var n = this[aIndex];
            foreach (var kv in m_Dict) if (ReferenceEquals(kv.Value, n)) { m_Dict.Remove(kv.Key); break; }
            return n;
        }
        public override JSONNode Remove(JSONNode aNode)
        {
            foreach (var kv in m_Dict) if (ReferenceEquals(kv.Value, aNode)) { m_Dict.Remove(kv.Key); return aNode; }
            return null;
        }
        public override IEnumerable<JSONNode> Childs { get { return m_Dict.Values; } }
        public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator() { return m_Dict.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public override string ToJSON(int prefix)
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in m_Dict)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(Escape(kv.Key)).Append("\":");
                sb.Append(kv.Value == null ? "null" : kv.Value.ToJSON(prefix + 1));
            }
            return sb.Append('}').ToString();
        }
    }

    public class JSONData : JSONNode
    {
        private string m_Data;
        private JSONBinaryTag m_Tag = JSONBinaryTag.Value;
        public override string Value { get { return m_Data; } set { m_Data = value; m_Tag = JSONBinaryTag.Value; } }
        public override JSONBinaryTag Tag { get { return m_Tag; } set { m_Tag = value; } }
        public JSONData(string aData) { m_Data = aData; }
        public JSONData(float aData) { AsFloat = aData; }
        public JSONData(double aData) { AsDouble = aData; }
        public JSONData(bool aData) { AsBool = aData; }
        public JSONData(int aData) { AsInt = aData; }
        public override string ToJSON(int prefix)
        {
            // Values tagged as numbers or booleans are written unquoted, so AsInt = 5 gives 5 and
            // AsBool = true gives true; the old SimpleJSON's JSONData quotes every value and would
            // write "5".
            switch (m_Tag)
            {
                case JSONBinaryTag.IntValue:
                case JSONBinaryTag.DoubleValue:
                case JSONBinaryTag.FloatValue:
                case JSONBinaryTag.BoolValue:
                    return m_Data;
                default:
                    return m_Data == null ? "null" : "\"" + Escape(m_Data) + "\"";
            }
        }
    }

    // What an indexer hands back for a key or index that isn't there: == null, and writing into it adds it.
    internal class JSONLazyCreator : JSONNode
    {
        private JSONNode m_Node;
        private string m_Key;
        public JSONLazyCreator(JSONNode aNode) { m_Node = aNode; }
        public JSONLazyCreator(JSONNode aNode, string aKey) { m_Node = aNode; m_Key = aKey; }

        private void Set(JSONNode aVal)
        {
            if (m_Node == null) return;
            if (m_Key == null) m_Node.Add(aVal); else m_Node.Add(m_Key, aVal);
            m_Node = null;
        }
        public override JSONNode this[int aIndex]
        {
            get { return new JSONLazyCreator(this); }
            set { var tmp = new JSONArray(); tmp.Add(value); Set(tmp); }
        }
        public override JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(this, aKey); }
            set { var tmp = new JSONClass(); tmp.Add(aKey, value); Set(tmp); }
        }
        public override void Add(JSONNode aItem) { var tmp = new JSONArray(); tmp.Add(aItem); Set(tmp); }
        public override void Add(string aKey, JSONNode aItem) { var tmp = new JSONClass(); tmp.Add(aKey, aItem); Set(tmp); }
        public override string Value { get { return ""; } set { Set(new JSONData(value)); } }
        public override JSONBinaryTag Tag { get { return 0; } set { } }
        public override int AsInt { get { return 0; } set { Set(new JSONData(value)); } }
        public override float AsFloat { get { return 0f; } set { Set(new JSONData(value)); } }
        public override double AsDouble { get { return 0.0; } set { Set(new JSONData(value)); } }
        public override bool AsBool { get { return false; } set { Set(new JSONData(value)); } }
        public override JSONArray AsArray { get { var tmp = new JSONArray(); Set(tmp); return tmp; } }
        public override JSONClass AsObject { get { var tmp = new JSONClass(); Set(tmp); return tmp; } }
        public override bool Equals(object obj) { return obj == null || ReferenceEquals(this, obj); }
        public override int GetHashCode() { return 0; }
        public override string ToJSON(int prefix) { return "null"; }
    }

    public static class JSON
    {
        public static JSONNode Parse(string aJSON) { return JSONNode.Parse(aJSON); }
    }
}
