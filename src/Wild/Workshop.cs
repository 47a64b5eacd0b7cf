/*
 * Builds the layer-manager key for a space by prefixing its id.
 */
using UnityEngine;
using Port;

namespace Wild
{
    public static class Workshop
    {
        static readonly string KEY = "WS_";

        public static string LayerKey(string spaceId) => KEY + spaceId;
    }
}
