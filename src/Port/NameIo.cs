/*
 * Converts Name values to and from JSON, using "wf" for the first part and "wl" for the last. It
 * also converts them to and from a keyed byte stream through ByteSerializer.
 */
using SimpleJSON;

namespace Port
{
    internal static class NameIo
    {
        public static JSONNode ToJson(Name name, bool empty_becomes_null = false)
        {
            // With empty_becomes_null an empty name gives null. Otherwise the result is always an
            // object with empty parts left out, so an empty name gives {}.
            if (empty_becomes_null && name.IsEmpty)
                return null;

            JSONNode n = new JSONClass();

            if (!string.IsNullOrEmpty(name.First))
                n["wf"] = name.First;

            if (!string.IsNullOrEmpty(name.Last))
                n["wl"] = name.Last;

            return n;
        }

        public static Name FromJson(JSONNode n)
        {
            // null gives an empty Name, never null.
            if (n == null)
                return new Name();

            Name name = new Name();

            JSONNode value;
            if ((value = n["wf"]) != null)
                name.First = (string)value;

            if ((value = n["wl"]) != null)
                name.Last = (string)value;

            return name;
        }

        /// <summary>
        /// Key 1 carries First and key 2 carries Last, followed by the end key.
        /// DeserializeFromBytes relies on these same numbers and reads until the end key, so the
        /// two methods must change together.
        /// </summary>
        public static void SerializeToBytes(Name name, ByteSerializer bs)
        {
            bs.WriteKey(1);
            bs.Write(name.First);
            bs.WriteKey(2);
            bs.Write(name.Last);
            bs.WriteEndKey();
        }

        public static Name DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            Name name = new Name();

            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                switch (key)
                {
                    case 1:
                        name.First = bs.ReadString();
                        break;
                    case 2:
                        name.Last = bs.ReadString();
                        break;
                }
            }

            return name;
        }
    }
}
