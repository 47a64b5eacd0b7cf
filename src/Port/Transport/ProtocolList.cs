/*
 * An ordered list of Protocol entries that equals another list only when both hold matching
 * protocols at every position.
 */
using System.Collections.Generic;

namespace Port.Transport
{
    /// <summary>
    /// The protocols the server offers for the microservices, in its order.
    /// </summary>
    internal class ProtocolList
    {
        public readonly List<Protocol> protocols = new List<Protocol>();

        public void Add(Protocol p)
        {
            protocols.Add(p);
        }

        public bool SameAs(ProtocolList list)
        {
            // Order matters: the same protocols listed in a different order do not make the same
            // list.
            if (list == null || list.protocols.Count != protocols.Count)
                return false;
            for (int i = 0; i < protocols.Count; i++)
            {
                if (!protocols[i].SameAs(list.protocols[i]))
                    return false;
            }
            return true;
        }
    }
}
