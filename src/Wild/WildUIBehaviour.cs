/*
 * UI base behaviour that gives access to port and an approximate pixel size.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Port;
using UnityEngine.Profiling;
using WildMath;

namespace Wild
{
  public class WildUIBehaviour : UIBehaviour
  {
    public Api port { get { return Wildspace.port; } }

    /// <summary>
    /// Rough pixel dimensions of the UI element
    /// </summary>
    public Vector2Int LossyPixelDimensions
    {
      // Rect size times lossy scale, then rounded: a 100×50 rect at scale 0.5 gives 50×25. Throws
      // if the transform is not a RectTransform.
      get
      {
        RectTransform rt = (RectTransform)transform;
        return (rt.rect.size * rt.lossyScale.XY()).RountToInt();
      }
    }
  }
}
