/*
 * Serializable per-icon tweak that holds a tag and a scale factor and can be combined with another
 * tweak.
 */
using System;
using UnityEngine;
using Port;
//using Wild.LowLevel;
using UnityEngine.Rendering;

namespace Wild.VRUI
{
    [Serializable]
    public class ToolUIBuilderIconTweak
    {
        public string tag;
        
        public float finalScale = 1f;

        /// <summary>
        /// The other tweak's tag wins and the scales multiply, so 0.5 composed with 2 gives 1. A
        /// null argument returns this same instance.
        /// </summary>
        public ToolUIBuilderIconTweak Compose(ToolUIBuilderIconTweak other)
        {
            if (other == null) return this;
            return new ToolUIBuilderIconTweak() {
                tag = other.tag,
                finalScale = other.finalScale * this.finalScale
            };
        }
    }
}
