/*
 * A VerticalLayoutGroup that computes its own layout inputs on each axis and then has any
 * self-controlling layout component on the same object resize it at once.
 */
using UnityEngine.UI;

namespace Wild.Unity {
  /// <summary>
  /// This version resizes based on height.
  /// </summary>
  public class FittedVerticalLayoutGroup : VerticalLayoutGroup {
    private ILayoutSelfController fitter;

    protected override void Awake() {
      fitter = GetComponent<ILayoutSelfController>();
    }

    public override void CalculateLayoutInputHorizontal() {
      base.CalculateLayoutInputHorizontal();
      // Awake finds no fitter when none is on the object, and the group then acts like a plain
      // VerticalLayoutGroup.
      if (fitter != null) {
        fitter.SetLayoutHorizontal();
      }
    }

    public override void CalculateLayoutInputVertical() {
      base.CalculateLayoutInputVertical();
      if (fitter != null) {
        fitter.SetLayoutVertical();
      }
    }
  }
}
