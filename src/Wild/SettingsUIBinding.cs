/*
 * Drives the settings tab switch from the settings menu radio group: Bind resets to the first tab,
 * then forwards each requested selection index as the tab index. No view or controller is looked
 * up.
 */
namespace Wild
{
    internal class SettingsUIBinding : UIViewBinder
    {
        [UnityEngine.SerializeField]
        private RadioGroupVC settingsMenu;
        [UnityEngine.SerializeField]
        private UIViewSerializableSwitch tabSwitch;

        private ISettingsView settingsView;
        private ISettingsController settingsController;

        public override void Bind(IUIViewContext context)
        {
            tabSwitch.ControllerSetValue(0);

            settingsMenu.OnWantSelection += (uint selected) =>
            {
                tabSwitch.ControllerSetValue((int)selected);
            };
        }

        public override void Unbind()
        {
        }
    }
}
