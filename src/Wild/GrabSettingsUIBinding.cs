/*
 * Binds the grab snapping widgets (two radio groups and three checkboxes) to the "UGRS" view and
 * controller. Separately, it listens to the units setting of the "UGS" view to relabel the grid
 * snapping options. The labels are rewritten once at bind time and again on every units change, so
 * they match the current unit system from the start. Unbind clears all widget links, and it
 * unsubscribes from units only if that view was found.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    internal class GrabSettingsUIBinding : UIViewBinder
    {
        [SerializeField, Header("Radio Groups")]
        private RadioGroupVC radioGroupGridSnapping;
        [SerializeField]
        private RadioGroupVC radioGroupRotationSnapping;
        [SerializeField, Header("Toggles")]
        private CheckboxVC surfaceSnap;
        [SerializeField]
        private CheckboxVC stayupright;
        [SerializeField]
        private CheckboxVC axisalign;
        /// <summary>
        /// Each array holds every text element that shows that option's label, so one label can
        /// appear in several places.
        /// </summary>
        [SerializeField, Header("Radio Group Grid Text Options")]
        private TextMeshProUGUI[] option1Text;
        [SerializeField]
        private TextMeshProUGUI[] option2Text;
        [SerializeField]
        private TextMeshProUGUI[] option3Text;

        private IGrabSettingsView grabSettingsView;
        private IGrabSettingsController grabSettingsController;

        private IGeneralSettingsView generalSettingsView;

        public override void Bind(IUIViewContext context)
        {
            if(context.TryGetView("UGRS", out grabSettingsView))
            {
                radioGroupGridSnapping.View = grabSettingsView.gridSnapping;
                radioGroupRotationSnapping.View = grabSettingsView.rotationSnapping;
                surfaceSnap.View = grabSettingsView.surfaceSnap;
                stayupright.View = grabSettingsView.stayUpRight;
                axisalign.View = grabSettingsView.axisAlign;

                if (context.TryGetController("UGRS", out grabSettingsController))
                {
                    radioGroupGridSnapping.Controller = grabSettingsController.gridSnapping;
                    radioGroupRotationSnapping.Controller = grabSettingsController.rotationSnapping;
                    surfaceSnap.Controller = grabSettingsController.surfaceSnap;
                    stayupright.Controller = grabSettingsController.stayUpRight;
                    axisalign.Controller = grabSettingsController.axisAlign;
                }
            }

            // The units subscription does not depend on the UGRS lookup, so the labels still
            // update when the grab settings view is missing.
            if(context.TryGetView("UGS", out generalSettingsView))
            {
                generalSettingsView.units.OnChanged += UnitsOnChanged;
                UnitsOnChanged(generalSettingsView.units.Value);
            }
        }

        /// <summary>
        /// Maps the units value to the three grid option labels: 0 gives ".1m", ".5m" and "1m", and
        /// 1 gives "1''", "1/2'" and "1'". Any other value leaves the current labels as they are.
        /// </summary>
        private void UnitsOnChanged(uint obj)
        {
            switch(obj)
            {
                // Metric
                case 0:
                    SetText(option1Text, ".1m");
                    SetText(option2Text, ".5m");
                    SetText(option3Text, "1m");
                    break;
                // Imperial
                case 1:
                    SetText(option1Text, "1''");
                    SetText(option2Text, "1/2'");
                    SetText(option3Text, "1'");
                    break;
            }
        }

        private void SetText(TextMeshProUGUI[] guiText, string value)
        {
            foreach(var ui in guiText)
            {
                ui.text = value;
            }
        }

        public override void Unbind()
        {
            radioGroupGridSnapping.View = null;
            radioGroupRotationSnapping.View = null;

            surfaceSnap.View = null;
            stayupright.View = null;
            axisalign.View = null;

            radioGroupGridSnapping.Controller = null;
            radioGroupRotationSnapping.Controller = null;

            surfaceSnap.Controller = null;
            stayupright.Controller = null;
            axisalign.Controller = null;

            // generalSettingsView is set to null after unsubscribing, so a repeated Unbind skips
            // this block.
            if (generalSettingsView != null)
            {
                generalSettingsView.units.OnChanged -= UnitsOnChanged;
                generalSettingsView = null;
            }
        }
    }
}
