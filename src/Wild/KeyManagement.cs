/*
 * Binds in-memory settings values to stored per-user settings, and defines the general settings
 * (central menu, tooltips, handedness, units, version). Each SetupCloudKey helper copies one key's
 * stored value into a value object. It then subscribes to that value, so every later change is
 * written back as a one-entry document. GeneralSettingsController reads its keys at Init and binds
 * them only if the read succeeds. GeneralSettingsView instead fills its values from a received
 * serializer.
 */
using Port;
using System;
using UnityEngine;
using Wild;

namespace Wild {

    class CloudKeyManagement {
        /// <summary>
        /// With flip, the stored value is the inverse of the in-memory one: a stored true loads as
        /// false, and a later local true is written as false. The listener is attached after the
        /// load, so loading never writes the value straight back. Calling this twice for one value
        /// adds a second listener, and each change is then written twice.
        /// </summary>
        public static void SetupCloudKeyBool(UserSettingsResponse response, BoolVC boolVC, IBoolView boolView, string key, bool flip=false) {
            bool val = response.doc.GetBool(key);
            if (flip)
                val = !val;
            if (boolVC.Value != val)
                boolVC.Value = val;

            boolView.OnChanged += (bool newVal) => {
                TypedDocument cloudData = new TypedDocument();
                if (flip)
                    newVal = !newVal;
                cloudData.Set(key, newVal);
                Wildspace.port.WriteUserSettings(cloudData);
            };
        }
        /// <summary>
        /// Stored ints are cast to uint, so a stored -1 loads as 4294967295. Writes cast back to
        /// int, which turns it into -1 again.
        /// </summary>
        public static void SetupCloudKeyInt(UserSettingsResponse response, UIntVC uintVC, IUIntView uintView, string key) {
            int val = response.doc.GetInt(key);
            if ((int)uintVC.Value != val)
                uintVC.Value = (uint)val;

            uintView.OnChanged += (uint newVal) => {
                TypedDocument cloudData = new TypedDocument();
                cloudData.Set(key, (int)newVal);
                Wildspace.port.WriteUserSettings(cloudData);
            };
        }
        /// <summary>
        /// The stored int is boxed and then unboxed as T. This succeeds only when T is int or has
        /// int as its underlying type, such as a default enum. Any other T throws
        /// InvalidCastException. Comparisons and writes use the value's ToInt32 form.
        /// </summary>
        public static void SetupCloudKeyInt<T>(UserSettingsResponse response, SimpleValueVC<T> simpleValueVC, IValueView<T> valueView, string key) where T : struct, IConvertible{
            int val = response.doc.GetInt(key);
            if (simpleValueVC.Value.ToInt32(null) != val) {
                simpleValueVC.Value = (T)((object)val);
            }
            valueView.OnChanged += (T newVal) => {
                TypedDocument cloudData = new TypedDocument();
                cloudData.Set(key, newVal.ToInt32(null));
                Wildspace.port.WriteUserSettings(cloudData);
            };
        }
    }

    // Controller

    class GeneralSettingsController : IGeneralSettingsController, IGeneralSettingsView {
        /// <summary>
        /// One object serves as both controller and view. The explicit members give write access,
        /// and the public ones give read-only access to the same value objects.
        /// </summary>
        IBoolController IGeneralSettingsController.showCentralMenu { get { return _showCentralMenu; } }
        public IBoolView showCentralMenu => _showCentralMenu;

        IBoolController IGeneralSettingsController.showTooltips { get { return _showTooltips; } }
        public IBoolView showTooltips => _showTooltips;

        IUIntController IGeneralSettingsController.handedness { get { return _handedness; } }
        public IUIntView handedness => _handedness;
        IUIntController IGeneralSettingsController.units { get { return _units; } }
        public IUIntView units => _units;
        IStringController IGeneralSettingsController.version { get { return _version; } }
        public IStringView version => _version;

        BoolVC _showCentralMenu = new BoolVC();
        /// <summary>
        /// Tooltips start as true until the stored value loads.
        /// </summary>
        BoolVC _showTooltips = new BoolVC(true);
        UIntVC _handedness = new UIntVC();
        UIntVC _units = new UIntVC();
        StringVC _version = new StringVC();

        /// <summary>
        /// The version comes from Application.version and is never read from or written to user
        /// settings.
        /// </summary>
        public void Init() {
            DefaultCloudUserGeneralSettings();
            _version.Value = Application.version;
        }

        /// <summary>
        /// The two hide keys load with flip, because the stored flags mean hide while the values
        /// mean show. If the read fails, the exception is logged, no key is bound, and later
        /// changes are not written back.
        /// </summary>
        void DefaultCloudUserGeneralSettings() {
            string[] keys = { "GeneralSettings_HideCM", "gts_hidetips", "gts_handedness", "gts_units" };
            
            Wildspace.port.ReadUserSettings(keys, response => {
                if (response.exception == null) {
                    CloudKeyManagement.SetupCloudKeyInt(response, _handedness, handedness, "gts_handedness");
                    CloudKeyManagement.SetupCloudKeyInt(response, _units, units, "gts_units");
                    CloudKeyManagement.SetupCloudKeyBool(response, _showCentralMenu, showCentralMenu, "GeneralSettings_HideCM", flip: true);
                    CloudKeyManagement.SetupCloudKeyBool(response, _showTooltips, showTooltips, "gts_hidetips", flip: true);
                } else {
                    Debug.LogException(response.exception);
                }
            });
        }

        /// <summary>
        /// 0 maps to Metric and 1 to Imperial. Any other value falls back to Inches, so 2 returns
        /// Inches.
        /// </summary>
        public Port.Units GetCurrentUnit() {
            var units = Port.Units.Inches;
            switch ((uint)this.units.Value) {
                case 0:
                    units = Port.Units.Metric;
                    break;
                case 1:
                    units = Port.Units.Imperial;
                    break;
            }
            return units;
        }

        /// <summary>
        /// Only 1 gives Left. 0 and every other value give Right.
        /// </summary>
        public GeneralSettings.Handedness GetCurrentHandedness() {
            var handedness = GeneralSettings.Handedness.Right;
            switch ((uint)this.handedness.Value) {
                case 0:
                    handedness = GeneralSettings.Handedness.Right;
                    break;
                case 1:
                    handedness = GeneralSettings.Handedness.Left;
                    break;
            }
            return handedness;
        }
    }

    // View

    class GeneralSettingsView : IGeneralSettingsView {
        public IBoolView showCentralMenu { get { return _showCentralMenu; } }
        public IBoolView showTooltips { get { return _showTooltips; } }
        public IUIntView handedness { get { return _handedness; } }
        public IUIntView units { get { return _units; } }
        public IStringView version { get { return _version; } }

        private readonly BoolVC _showCentralMenu;
        private readonly BoolVC _showTooltips;
        private readonly UIntVC _handedness;
        private readonly UIntVC _units;
        private readonly StringVC _version;

        public GeneralSettingsView() {
            _showCentralMenu = new BoolVC();
            _showTooltips = new BoolVC();
            _handedness = new UIntVC();
            _units = new UIntVC();
            _version = new StringVC();
        }

        /// <summary>
        /// Data that isn't a GeneralSettingsSerializer is ignored. These values are never bound to
        /// user settings.
        /// </summary>
        public void OnGeneralSettingsView(ISerializer data) {
            var generalSettingsSerializer = data as GeneralSettingsSerializer;
            if (generalSettingsSerializer != null) {
                _showCentralMenu.Value = generalSettingsSerializer.showcm;
                _showTooltips.Value = generalSettingsSerializer.showtt;
                _handedness.Value = (uint) generalSettingsSerializer.handedness;
                _units.Value = (uint) generalSettingsSerializer.units;
                _version.Value = generalSettingsSerializer.version;
            }
        }
    }
}
