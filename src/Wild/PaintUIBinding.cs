/*
 * Binds the color radio group to the "PA" paint view's color index and, when available, to the
 * paint controller's color index, and clears both links on Unbind.
 */
using UnityEngine;

namespace Wild
{
    internal class PaintUIBinding : UIViewBinder
    {
        [SerializeField, Header("Radio Groups")]
        private RadioGroupVC colorGroup;

        private IPaintView paintView;
        private IPaintController paintController;

        public override void Bind(IUIViewContext context)
        {
            if(context.TryGetView("PA", out paintView))
            {
                colorGroup.View = paintView.colorIndex;

                // The controller is looked up only when the view exists.
                if (context.TryGetController("PA", out paintController))
                {
                    colorGroup.Controller = paintController.colorIndex;
                }
            }
        }

        public override void Unbind()
        {
            colorGroup.View = null;
            colorGroup.Controller = null;
        }
    }
}
