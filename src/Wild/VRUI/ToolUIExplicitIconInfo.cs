/*
 * Supplies an icon's size from two inspector values instead of measuring it.
 */
using UnityEngine;

namespace Wild.VRUI
{
    public class ToolUIExplicitIconInfo : MonoBehaviour, IToolUIIconInfo
    {
        public float width;
        public float height;
        
        public Component component => this;
        public Vector2 size => new Vector2(width, height);
    }
}
