using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Wild.Avatars;
using Xunit;

namespace Tests.UIView
{
    // The panels joined to what they show: a setting whose value is a Config entry, and the space's units reaching
    // the measurements shown in the space.
    public class PanelJoinTests : IDisposable
    {
        public PanelJoinTests()
        {
            Player.Reset();
            new GameObject("PortSdk").AddComponent<PortSdk>(); // Wildspace.port, whose msg router carries the messages
        }

        public void Dispose() => Player.Reset();


        // The avatar editor, opened from the desktop nav bar as NavBarScreenVR.ToggleAvatarEditor opens it (its own
        // UIViewVCLocalHost, the views and controllers of WildspaceController's registry): its "legacy avatar"
        // checkbox is the setting Config.Avatar.CustomAvatar (inverted), and a toggle in the panel reaches it.
        [Fact]
        public void AvatarEditorCheckboxReachesItsConfigValue()
        {
            RuntimeHelpers.RunClassConstructor(typeof(PlayerController).TypeHandle); // it registers Config.Avatar.CustomAvatar
            var config = Assert.IsType<ConfigBool>(Config.GetVariable("Config.Avatar.CustomAvatar"));
            config.Value = true;

            var wildspace = new GameObject("WildspaceController").AddComponent<WildspaceController>();
            wildspace.globalAssets = ScriptableObject.CreateInstance<WildAssets>();
            wildspace.globalAssets.customAvatarParts = ScriptableObject.CreateInstance<PartList>();

            // the editor's prefab: a page per part category, the legacy checkbox, the tabs
            var template = new GameObject("AED");
            template.SetActive(false);
            template.AddComponent<UIViewVC>();
            var binding = template.AddComponent<AvatarCustomizationUIBinding>();
            foreach (var page in new[] { "bodyPage", "clothingPage", "eyesPage", "browPage", "mouthPage", "hairPage", "facialHairPage", "glassesPage" })
            {
                var p = UIViewTests.Child<AvatarCategoryPage>(template.transform, page);
                UIViewTests.Set(p, "partTileGroup", UIViewTests.Child<RadioGroupVC>(p.transform, "parts"));
                UIViewTests.Set(p, "swatchGroup", UIViewTests.Child<RadioGroupVC>(p.transform, "swatches"));
                UIViewTests.Set(binding, page, p);
            }
            UIViewTests.Set(binding, "legacyAvatarCheckbox", UIViewTests.Child<CheckboxVC>(template.transform, "legacy"));
            UIViewTests.Set(binding, "tabSwitch", UIViewTests.Child<UIViewSerializableSwitch>(template.transform, "tabs"));
            wildspace.globalAssets.avatarCustomizationUIViewVC = template;

            // PlayerController.Init registers the editor's controller (and view) under "AVUI"
            wildspace.RegisterInterface("AVUI", new AvatarCustomizationUI(new AvatarDescription()));

            var host = new UIViewVCLocalHost("navuivc");
            var shownObject = UnityEngine.Object.Instantiate(wildspace.globalAssets.avatarCustomizationUIViewVC, new GameObject("nav").transform);
            shownObject.SetActive(true);
            wildspace.RegisterInterfaceAlias(host.id, "AVUI");
            host.VC = shownObject.GetComponent<UIViewVC>();
            host.Update(); // as NavBarScreenVR.Update

            var legacy = shownObject.transform.Find("legacy").GetComponent<CheckboxVC>();
            var shown = new List<bool>();
            ((BoolEvent)typeof(CheckboxVC).GetField("ViewOnValue", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(legacy)).AddListener(shown.Add);

            // a toggle in the panel reaches the setting, and is shown
            legacy.ControllerToggleValue();
            Assert.False(config.Value);
            Assert.Equal(new[] { true }, shown.ToArray());

            // the setting changed elsewhere (the config console) reaches the panel
            config.Value = true;
            Assert.Equal(new[] { true, false }, shown.ToArray());

            // closed, the panel no longer follows the setting
            host.VC = null;
            config.Value = false;
            Assert.Equal(new[] { true, false }, shown.ToArray());
            config.Value = true;
        }

        // A measurement box shows lengths in the space's units; when the space's units switch (Units.UpdateUnits
        // sends "ws_SwitchUnits"), the box's labels follow.
        [Fact]
        public void MeasurementsFollowTheSpaceUnits()
        {
            var distance = new GameObject("distance");
            UIViewTests.Child<TextMeshPro>(distance.transform, "label");
            UIViewTests.Child<Jalvofen.LineObject>(distance.transform, "line");
            var distanceTemplate = distance.AddComponent<DistanceVC>();

            var boxObject = new GameObject("measurement");
            boxObject.SetActive(false);
            var box = boxObject.AddComponent<MeasurementBoxVC>();
            box.distanceTemplate = distanceTemplate;
            var target = new GameObject("target").transform;
            target.localScale = new Vector3(2, 1, 1);
            box.autoFollowTarget = target;
            boxObject.SetActive(true);

            var units = new GameObject("units").AddComponent<Units>();
            string[] Labels() => boxObject.GetComponentsInChildren<TextMeshPro>().Select(t => t.text).ToArray();

            units.UpdateUnits(Port.Units.Meters);
            Player.Frame();
            Assert.Equal(new[] { "2.00 m", "1.00 m", "1.00 m" }, Labels());

            units.UpdateUnits(Port.Units.Feet);
            Player.Frame();
            Assert.Equal(new[] { "6.56 ft", "3.28 ft", "3.28 ft" }, Labels());

            // a box taken away hears no more
            boxObject.SetActive(false);
            units.UpdateUnits(Port.Units.Meters);
            boxObject.SetActive(true);
            Player.Frame();
            Assert.Equal(new[] { "6.56 ft", "3.28 ft", "3.28 ft" }, Labels());
        }
    }
}
