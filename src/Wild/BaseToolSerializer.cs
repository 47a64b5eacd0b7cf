/*
 * Provides a serializer with no fields of its own. It keeps the JSON and keyed binary steps in
 * public methods and leaves the protected virtual hooks empty for subclasses to fill in.
 */
using System;
using Port;

namespace Wild
{
    /// <summary>
    /// Serializer class for BaseTool.
    /// </summary>
    public class BaseToolSerializer : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Tag returned by Type() unless a subclass overrides it.
        /// </summary>
        public const string ClassType = "Bt";

        // ISerializer interface ///////////////////////////////////////////////////////////////////////////////////////
        public virtual string Type()
        {
            return ClassType;
        }

        /// <summary>
        /// Generate the string representation of the serializer.
        /// </summary>
        /// <returns>The serializer's string representation.</returns>
        public string Flatten(IKeyFilter filter = null)
        {
            return SerializeToJson(filter).ToString();
        }

        /// <summary>
        /// Reconstruct the serializer from its string form.
        /// </summary>
        /// <param name="data">This serializer's string form.</param>
        public void Unflatten(string data)
        {
            // Any exception from parsing is caught and dropped.
            try
            {
                DeserializeFromJson(SimpleJSON.JSON.Parse(data));
            }
            catch (Exception)
            {
            }
        }

        public SimpleJSON.JSONNode SerializeToJson(IKeyFilter filter = null)
        {
            // With the empty hook, this produces an empty JSON object.
            SimpleJSON.JSONNode node = SimpleJSON.JSONNode.Parse("{}");
            SerializeDataToJson(node);
            return node;
        }

        protected virtual void SerializeDataToJson(SimpleJSON.JSONNode node)
        {
        }

        /// <summary>
        /// Does nothing here; overriding classes supply the fields.
        /// </summary>
        public virtual void DeserializeFromJson(SimpleJSON.JSONNode node)
        {
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            SerializeDataToBytes(bs);
            // With the empty hook, the binary record is just the end key.
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            // Reads keys until the end key. With the empty hook below, every key is dropped
            // without reading a value, so a subclass that writes fields must also override the
            // reader.
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
        }
    }
}
