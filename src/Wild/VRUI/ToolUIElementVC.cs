/*
 * Base for tool UI views; it holds the style asset that subclasses read their colors from.
 */
using UnityEngine;
using TMPro;
using Debug = UnityEngine.Debug;

namespace Wild.VRUI
{
    public class ToolUIElementVC : MonoBehaviour {
		[SerializeField]
        protected ToolUIStyle style;

		public virtual void Init(ToolUIStyle style) { 
			this.style = style;
		}
    }
}
