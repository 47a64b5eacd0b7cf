// Stand-in for UnityEngine.Serialization: FormerlySerializedAs names a field's earlier name for Unity's
// serializer; nothing here reads serialized data, so it only carries the name.
using System;

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
        public string oldName { get; }
    }
}
