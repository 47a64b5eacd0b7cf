using UnityEngine.UI;

namespace Wild.Unity {
  /// <summary>
  /// This LayoutGroup resizes based on child height. It must be placed on an object with a content fitter that will control
  /// width.
  /// </summary>
  public class FittedHorizontalLayoutGroup : HorizontalLayoutGroup {
    private ILayoutSelfController fitter;

    /// <summary>
    /// The fitter is looked up once here, so a fitter added after Awake is never used.
    /// </summary>
    protected override void Awake() {
      fitter = GetComponent<ILayoutSelfController>();
    }

    public override void CalculateLayoutInputHorizontal() {
      base.CalculateLayoutInputHorizontal();
      // Runs the fitter right after the base pass, so it sizes from the preferred sizes just
      // computed. Without a fitter this is a plain HorizontalLayoutGroup.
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
