using System.Collections.Generic;

namespace Port
{
    public interface IReadOnlyTypedDocument : IEnumerable<KeyValuePair<string, TypedDocument.Value>>
    {
        int Count { get; }

        bool GetBool(string key);
        int GetInt(string key);
        string GetString(string key);
    }
}
