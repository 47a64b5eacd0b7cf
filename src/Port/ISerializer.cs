/*
 * Extends IBinarySerializer with a type name and with round trips through flat strings and JSON.
 * Both outbound calls take an optional IKeyFilter that defaults to null.
 */
using SimpleJSON;
using System;


namespace Port {
    public interface ISerializer : IBinarySerializer
    {
        string Type();

        string Flatten(IKeyFilter filter = null);
        void Unflatten(string data);

        JSONNode SerializeToJson(IKeyFilter filter = null);
        void DeserializeFromJson(JSONNode n);
    }
}
