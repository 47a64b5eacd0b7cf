using System;
using UnityEngine;

namespace Wild
{
    public class CombinedNodeData : MonoBehaviour
    {
        /// <summary>
        ///     The list of layers attached to this combined node.
        ///     Not needed or fetched for regular node objects.
        /// </summary>
        [NonSerialized]
        public int[] layerIndices = null;
    }
}
