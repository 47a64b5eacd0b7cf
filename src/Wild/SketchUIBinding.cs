/*
 * Binds the sketch color radio group directly to the "SK" view's and controller's color index. The
 * mode radio group goes through enum-to-uint adapters because the sketch mode is an enum. Unbind
 * clears the view adapter's source if one was made and always clears both view links; controller
 * links are cleared only when a controller was found.
 */
namespace Wild
{
    internal class SketchUIBinding : UIViewBinder
    {
        [UnityEngine.SerializeField, UnityEngine.Header("Radio Groups")]
        private RadioGroupVC colorGroup;
        [UnityEngine.SerializeField]
        private RadioGroupVC modeGroup;

        private ISketchView sketchView;
        private ISketchController sketchController;

        // Adapters
        private EnumToUIntViewAdapter<Wildspace.SketchMode> adapterViewSketchMode;
        private EnumToUIntControllerAdapter<Wildspace.SketchMode> adapterControllerSketchMode;

        public override void Bind(IUIViewContext context)
        {
            if(context.TryGetView("SK", out sketchView))
            {
                colorGroup.View = sketchView.colorIndex;

                // The view adapter exists only if the "SK" view was found, which is why Unbind
                // checks it for null.
                adapterViewSketchMode = new EnumToUIntViewAdapter<Wildspace.SketchMode>();
                adapterViewSketchMode.Source = sketchView.mode;
                modeGroup.View = adapterViewSketchMode;

                if (context.TryGetController("SK", out sketchController))
                {
                    colorGroup.Controller = sketchController.colorIndex;

                    adapterControllerSketchMode = new EnumToUIntControllerAdapter<Wildspace.SketchMode>();
                    adapterControllerSketchMode.Source = sketchController.mode;
                    modeGroup.Controller = adapterControllerSketchMode;
                }
            }
        }

        public override void Unbind()
        {
            if (adapterViewSketchMode != null)
                adapterViewSketchMode.Source = null;
            colorGroup.View = null;
            modeGroup.View = null;

            // The controller adapter is created in the same branch that found sketchController, so
            // this check covers it.
            if (sketchController != null)
            {
                adapterControllerSketchMode.Source = null;
                colorGroup.Controller = null;
                modeGroup.Controller = null;
            }
        }
    }
}
