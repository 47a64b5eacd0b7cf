/*
 * Connects the general settings widgets (two checkboxes, two radio groups and a version label) to
 * the "UGS" view and, when it is present, to its controller. Without a view nothing is bound.
 * Without a controller the widgets show values but have no controller, and the version label never
 * gets a controller.
 */
using UnityEngine;

namespace Wild
{
    internal class GeneralSettingsUIBinding : UIViewBinder
    {
        [SerializeField]
        private CheckboxVC showCentralMenu;
        [SerializeField]
        private CheckboxVC showTooltips;
        [SerializeField]
        private RadioGroupVC handednessGroup;
        [SerializeField]
        private RadioGroupVC radioGroupUnits;
        [SerializeField]
        private LabelStringVC versionLabel;

        private IGeneralSettingsView settingsView;
        private IGeneralSettingsController settingsController;

        public override void Bind(IUIViewContext context)
        {
            // The controller is looked up only after the view has been found.
            if(context.TryGetView("UGS", out settingsView))
            {
                handednessGroup.View = settingsView.handedness;
                radioGroupUnits.View = settingsView.units;
                showCentralMenu.View = settingsView.showCentralMenu;
                showTooltips.View = settingsView.showTooltips;
                versionLabel.View = settingsView.version;

                if(context.TryGetController("UGS", out settingsController))
                {
                    showCentralMenu.Controller = settingsController.showCentralMenu;
                    showTooltips.Controller = settingsController.showTooltips;
                    handednessGroup.Controller = settingsController.handedness;
                    radioGroupUnits.Controller = settingsController.units;
                }
            }
        }

        /// <summary>
        /// Nulls all nine links whatever Bind set, so no widget keeps a reference to the previous
        /// view or controller.
        /// </summary>
        public override void Unbind()
        {
            showCentralMenu.View = null;
            showTooltips.View = null;
            handednessGroup.View = null;
            radioGroupUnits.View = null;
            versionLabel.View = null;
            showCentralMenu.Controller = null;
            showTooltips.Controller = null;
            handednessGroup.Controller = null;
            radioGroupUnits.Controller = null;
        }
    }
}
