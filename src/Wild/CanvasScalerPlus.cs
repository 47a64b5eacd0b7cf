using UnityEngine;
using UnityEngine.UI;

namespace Wild {
	/// <summary>
	/// Responsible for scaling resolution on canvas.
	/// Derived from stock Unity CanvasScaler.
	/// </summary>
	[RequireComponent(typeof(Canvas))]
	[RequireComponent(typeof (RectTransform))]
	public class CanvasScalerPlus : CanvasScaler {

		protected float currentWidth;
		protected float currentHeight;
		
		protected Canvas canvas;

    	public CanvasEvent OnResize;

		protected override void Start() {
			base.Start();
			canvas = GetComponent<Canvas>();
		}

		/// <summary>
		/// Handle scaling, and run custom event for size change if needed.
		/// </summary>
		protected override void Handle() {
			bool widthChanged = false;
        	bool heightChanged = false;

			RectTransform rt = (RectTransform)transform;
			Rect rect = rt.rect;

			// Checked before base.Handle so a change coming from the RectTransform itself is
			// caught and the stored size is updated.
			widthChanged = currentWidth != rect.width || currentHeight != rect.height;

			if (widthChanged) {
				currentWidth = rect.width;
				currentHeight = rect.height;
			}
				

			base.Handle();

			// Read again after base.Handle, since scaling may change the rect. A change from
			// either step fires OnResize only once.
			rect = rt.rect;
			heightChanged = currentWidth != rect.width || currentHeight != rect.height;

			if (heightChanged) {
				currentWidth = rect.width;
				currentHeight = rect.height;
			}

			if ((widthChanged || heightChanged) && OnResize != null)
				OnResize.Invoke(canvas);
		}
	}
}
