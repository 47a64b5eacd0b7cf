/*
 * Binds the measure type and units radio groups to the "ME" view and controller. The underlying
 * properties are Wildspace enums, so each one is wrapped in an enum-to-uint adapter for the radio
 * groups. Adapters are created fresh on each Bind, and Unbind clears their sources.
 */
namespace Wild
{
    internal class MeasureUIBinding : UIViewBinder
    {
        [UnityEngine.SerializeField, UnityEngine.Header("Radio Groups")]
        private RadioGroupVC measureTypeGroup;
        [UnityEngine.SerializeField]
        private RadioGroupVC unitsGroup;

        private IMeasureView measureView;
        private IMeasureController measureController;

        // Adapters
        private EnumToUIntViewAdapter<Wildspace.MeasureMode> adapterViewMeasureMode;
        private EnumToUIntViewAdapter<Wildspace.MeasureUnits> adapterViewMeasureUnits;
        private EnumToUIntControllerAdapter<Wildspace.MeasureMode> adapterControllerMeasureMode;
        private EnumToUIntControllerAdapter<Wildspace.MeasureUnits> adapterControllerMeasureUnits;

        public override void Bind(IUIViewContext context)
        {
            if(context.TryGetView("ME", out measureView))
            {
                // The view adapters are created only when the view exists. Unbind checks
                // adapterViewMeasureMode for null to tell whether both view adapters were made.
                adapterViewMeasureMode = new EnumToUIntViewAdapter<Wildspace.MeasureMode>();
                adapterViewMeasureMode.Source = measureView.measureType;
                measureTypeGroup.View = adapterViewMeasureMode;

                adapterViewMeasureUnits = new EnumToUIntViewAdapter<Wildspace.MeasureUnits>();
                adapterViewMeasureUnits.Source = measureView.units;
                unitsGroup.View = adapterViewMeasureUnits;

                if (context.TryGetController("ME", out measureController))
                {
                    adapterControllerMeasureMode = new EnumToUIntControllerAdapter<Wildspace.MeasureMode>();
                    adapterControllerMeasureMode.Source = measureController.measureType;
                    measureTypeGroup.Controller = adapterControllerMeasureMode;

                    adapterControllerMeasureUnits = new EnumToUIntControllerAdapter<Wildspace.MeasureUnits>();
                    adapterControllerMeasureUnits.Source = measureController.units;
                    unitsGroup.Controller = adapterControllerMeasureUnits;
                }
            }
        }

        /// <summary>
        /// The view block checks only the mode adapter, because both view adapters are created
        /// together. The controller block is keyed on measureController, since the controller
        /// adapters are created only in the branch that found it.
        /// </summary>
        public override void Unbind()
        {
            if (adapterViewMeasureMode != null)
            {
                adapterViewMeasureMode.Source = null;
                measureTypeGroup.View = null;

                adapterViewMeasureUnits.Source = null;
                unitsGroup.View = null;
            }

            if (measureController != null)
            {
                adapterControllerMeasureMode.Source = null;
                adapterControllerMeasureUnits.Source = null;
                measureTypeGroup.Controller = null;
                unitsGroup.Controller = null;
            }
        }
    }
}
