/*
 * Applies shared UI styles to chosen graphics once, at Awake. Each entry names a style id and the
 * graphics that take it. The id is looked up in UIStyle, and the value is applied according to the
 * style's type. Color styles set Graphic.color. Roundedness styles set pixelsPerUnitMultiplier on
 * Image graphics only. Ids that are not found and other style types are skipped silently. Style
 * changes made after Awake do not reach these graphics.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    public class StyleComponentVC : MonoBehaviour
    {
        [System.Serializable]
        public struct styleItem
        {
            [SerializeField]
            public string styleId;
            [SerializeField]
            public Graphic[] graphics;
        }
        
        public styleItem[] items;

        void Awake()
        {
            ApplyStyling();
        }

        void ApplyStyling()
        {
            foreach (var item in items)
            {
                if (UIStyle.TryGetStyleItem(item.styleId, out var styleItem))
                {
                    foreach (var graphic in item.graphics)
                    {
                        switch (styleItem.Style)
                        {
                            case UIStyle.StyleType.Color:
                                // The direct cast throws if StyleItem is another type; the null
                                // check only covers a missing item.
                                StyleItemColor colorItem =  (StyleItemColor) styleItem.StyleItem;
                                if (colorItem != null)
                                    graphic.color = colorItem.ItemValue;
                                break;

                            case UIStyle.StyleType.Roundedness:

                                // Non-Image graphics listed under a roundedness style are left
                                // untouched.
                                if (graphic is Image)
                                {
                                    Image image = graphic as Image; 
                                    
                                    if (image != null)
                                    {
                                        StyleItemFloat floatItem = (StyleItemFloat) styleItem.StyleItem;
                                        if (floatItem != null)
                                        {
                                            // The float becomes pixelsPerUnitMultiplier, which
                                            // scales how large a sliced sprite's borders draw.
                                            image.pixelsPerUnitMultiplier = floatItem.ItemValue;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }
    }
}
