using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Xunit;

namespace Tests.UIView
{
    // The in-VR panels: a UIViewController names its view (the prefab DynamicVC.prefabRegistry holds under its
    // uiViewId) and holds the view's values; the player's DynamicVC builds the view and binds it; the view's
    // binders tie its widgets to the views and controllers the player offers.
    public class UIViewTests : IDisposable
    {
        public UIViewTests()
        {
            Player.Reset();
            new GameObject("PortSdk").AddComponent<PortSdk>(); // Wildspace.port, whose msg router the views and controllers talk through
        }

        /// <summary>
        /// Every panel opened is kept here so Dispose unbinds it even when an assertion fails
        /// partway through. A test that unbinds a panel itself removes it first, so it isn't
        /// unbound twice.
        /// </summary>
        readonly List<UIPanelController> panels = new List<UIPanelController>();

        public void Dispose()
        {
            foreach (var panel in panels)
                panel.Unbind();
            // The registry is static and two tests both register "VRS", so it is emptied to keep
            // one test's template from serving another.
            DynamicVC.prefabRegistry.Clear();
            Player.Reset();
        }

        // The player that shows the panel, as PersonVC is for the local player: facets, focus, and the views and
        // controllers registered under interface ids ("UGS", …).
        class LocalPlayer : IFacetRegistry, _IPlayerController
        {
            public readonly Dictionary<string, IFacet> facets = new Dictionary<string, IFacet>();
            public readonly Dictionary<string, object> views = new Dictionary<string, object>();
            public readonly Dictionary<string, object> controllers = new Dictionary<string, object>();
            public bool IsLocal { get; set; } = true;
            public void RegisterFacet(IFacet facet) => facets[facet.facetId] = facet;
            public void UnregisterFacet(IFacet facet) => facets.Remove(facet.facetId);
            /// <summary>
            /// Focus only reaches a facet that is registered and highlightable; an unknown id is
            /// ignored.
            /// </summary>
            public void AddFocus(string id) { if (facets.TryGetValue(id, out var f) && f is IHighlightable h) h.Increment(HighlightState.Focused); }
            public void RemoveFocus(string id) { if (facets.TryGetValue(id, out var f) && f is IHighlightable h) h.Decrement(HighlightState.Focused); }
            public void DoAction(PlayerAction action) { }
            public bool TryGetView<T>(string id, out T view) where T : IView => TryGet(views, id, out view);
            /// <summary>
            /// A player that isn't local offers no controllers, because the lookup goes to an empty
            /// dictionary. Binders still find its views but never a controller, which is what the
            /// remote-panel asserts rely on.
            /// </summary>
            public bool TryGetController<T>(string id, out T controller) where T : IController => TryGet(IsLocal ? controllers : new Dictionary<string, object>(), id, out controller);
            static bool TryGet<T>(Dictionary<string, object> registry, string id, out T value)
            {
                if (registry.TryGetValue(id, out var o) && o is T t) { value = t; return true; }
                value = default;
                return false;
            }
        }

        // a prefab's [SerializeField] set as the editor would
        internal static void Set(object target, string field, object value)
        {
            // The walk goes up the base types with DeclaredOnly because GetField on a derived type
            // doesn't return a base class's private fields. If no class in the chain declares the
            // field, MissingFieldException is thrown, so a renamed field fails the test loudly.
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, value); return; }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        internal static T Child<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name);
            // False keeps the child's local position, rotation and scale instead of its world
            // ones.
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        // a radio group whose items are its children, as the settings prefabs have them (each item takes its
        // index from its place among its siblings when it wakes: the index itself isn't serialized)
        static RadioGroupVC Radio(Transform parent, string name, int count)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // With useChildIndexValue, item i takes index i from its place among its siblings, so
            // "units1" stands for index 1.
            for (int i = 0; i < count; i++)
                Child<RadioItemEventVC>(go.transform, name + i).useChildIndexValue = true;
            return go.AddComponent<RadioGroupVC>();
        }

        static List<bool> Shown(RadioItemEventVC item)
        {
            var shown = new List<bool>();
            ((BoolEvent)typeof(RadioItemEventVC).GetField("radioGroupValueChange", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(item)).AddListener(shown.Add);
            return shown;
        }

        // Opens the panel for uiViewId as the player sees it: the UIPanelController bound under the player's id,
        // its contents built by the player's DynamicVC from the panel data.
        (UIPanelController panel, UIViewController uiView, DynamicVC contents, Transform parent) Open(string uiViewId, LocalPlayer player)
        {
            var uiView = new UIViewController();
            uiView.uiViewId = uiViewId;
            var panel = new UIPanelController();
            panel.Contents = uiView;
            // The panel is bound under "p1_cmp", the same id its DynamicVC is given below. Ids of
            // items inside the panel are built from it, as in "p1_cmp_c0_btn".
            panel.Bind("p1_cmp");
            panels.Add(panel);
            var parent = new GameObject("panel").transform;
            var contents = new DynamicVC("p1_cmp", player, player);
            contents.SetParent(parent, false);
            // The contents are built from the panel's own serialized data, and its uiViewId picks
            // the template from prefabRegistry.
            contents.UpdateData(((UIPanelSerializer)panel.data).contents);
            return (panel, uiView, contents, parent);
        }

        // View/controller binders (general, grab, paint, measure, sketch, audio, tours, central menu): the
        // general settings panel shows the player's settings, and a setting chosen in it reaches the
        // settings controller and comes back to the panel.
        [Fact]
        public void GeneralSettingsPanelShowsTheSettingsAndAChoiceReachesTheController()
        {
            var template = new GameObject("VRS");
            template.AddComponent<UIViewVC>();
            var binding = template.AddComponent<GeneralSettingsUIBinding>();
            Set(binding, "showCentralMenu", Child<CheckboxVC>(template.transform, "showCM"));
            Set(binding, "showTooltips", Child<CheckboxVC>(template.transform, "showTips"));
            Set(binding, "handednessGroup", Radio(template.transform, "hand", 2));
            Set(binding, "radioGroupUnits", Radio(template.transform, "units", 2));
            var version = Child<LabelStringVC>(template.transform, "version");
            Set(version, "label", version.gameObject.AddComponent<TextMeshProUGUI>());
            Set(binding, "versionLabel", version);
            DynamicVC.prefabRegistry["VRS"] = template;

            // the settings as PlayerController keeps them, and the view the player's data carries back ("Gs")
            var controller = new GeneralSettingsController();
            var view = new GeneralSettingsView();
            var data = new GeneralSettingsSerializer();
            Action sync = () => view.OnGeneralSettingsView(data);
            // A change in the controller is copied into the data and handed to the view again.
            // This loop plays the round trip through the player's data.
            controller.units.OnChanged += v => { data.units = (int)v; sync(); };
            controller.showTooltips.OnChanged += v => { data.showtt = v; sync(); };
            // Set before the first sync so the panel opens with tooltips on; the toggle further
            // down must then give false.
            data.showtt = true; // as the controller starts
            data.version = "version 1.2";
            sync();
            var player = new LocalPlayer();
            player.views["UGS"] = view;
            player.controllers["UGS"] = controller;

            var (panel, uiView, contents, parent) = Open("VRS", player);
            Player.Frame();
            var shownBinding = parent.GetComponentInChildren<GeneralSettingsUIBinding>(true);
            Assert.NotNull(shownBinding);
            // The panel shows a built copy of the template, not the template itself.
            Assert.NotSame(binding, shownBinding);
            var shown = shownBinding.transform;
            Assert.Equal("version 1.2", shown.Find("version").GetComponent<TextMeshProUGUI>().text);
            var units = shown.Find("units").GetComponent<RadioGroupVC>();
            // This is index 0 because data.units was never set.
            Assert.Equal(0u, units.ViewIndex);

            // the controller's value reaches the panel
            var imperial = Shown(shown.Find("units/units1").GetComponent<RadioItemEventVC>());
            ((IGeneralSettingsController)controller).units.Value = 1;
            Assert.Equal(1u, units.ViewIndex);
            Assert.Equal(new[] { true }, imperial.ToArray());

            // a choice in the panel reaches the controller, and is shown
            shown.Find("units/units0").GetComponent<RadioItemEventVC>().ControllerSelect();
            Assert.Equal(0u, controller.units.Value);
            Assert.Equal(0u, units.ViewIndex);
            Assert.Equal(new[] { true, false }, imperial.ToArray());

            var tips = shown.Find("showTips").GetComponent<CheckboxVC>();
            var tipsShown = new List<bool>();
            ((BoolEvent)typeof(CheckboxVC).GetField("ViewOnValue", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tips)).AddListener(tipsShown.Add);
            tips.ControllerToggleValue();
            Assert.False(controller.showTooltips.Value);
            Assert.Equal(new[] { false }, tipsShown.ToArray());

            // closing the panel unbinds it: the settings no longer reach the old view
            panels.Remove(panel);
            panel.Unbind();
            contents.Destroy();
            Player.Frame();
            ((IGeneralSettingsController)controller).units.Value = 1;
            // Once unbound, the controller's change no longer reaches the old radio group, which
            // keeps 0.
            Assert.Equal(0u, units.ViewIndex);
        }

        // A remote player's panel shows the values but has no controller to reach.
        [Fact]
        public void ARemotePlayersPanelShowsButDoesNotControl()
        {
            var template = new GameObject("PA");
            template.AddComponent<UIViewVC>();
            var binding = template.AddComponent<PaintUIBinding>();
            Set(binding, "colorGroup", Radio(template.transform, "colors", 4));
            DynamicVC.prefabRegistry["PA"] = template;

            var remote = new UIntVC();
            var controller = new UIntVC();
            var paintView = new PaintViewStandIn(remote);
            // This player isn't local, so it has no controller: the view's 3 is shown, but a
            // choice made in the panel goes nowhere.
            var player = new LocalPlayer { IsLocal = false };
            player.views["PA"] = paintView;
            player.controllers["PA"] = new PaintControllerStandIn(controller);

            var (_, _, _, parent) = Open("PA", player);
            var colors = parent.GetComponentInChildren<RadioGroupVC>(true);
            remote.Value = 3;
            Assert.Equal(3u, colors.ViewIndex);
            // Index 1 is picked because it differs from the 3 shown, so a choice that did reach
            // the controller would be visible.
            colors.transform.GetChild(1).GetComponent<RadioItemEventVC>().ControllerSelect();
            Assert.Equal(0u, controller.Value);
        }

        class PaintViewStandIn : IPaintView
        {
            public PaintViewStandIn(IUIntView colorIndex) { this.colorIndex = colorIndex; }
            public IUIntView colorIndex { get; }
        }

        class PaintControllerStandIn : IPaintController
        {
            public PaintControllerStandIn(IUIntController colorIndex) { this.colorIndex = colorIndex; }
            public IUIntController colorIndex { get; }
        }

        // Serializable values (tab switches, scroll positions, dropdowns): the settings menu picks a tab; the
        // choice goes to the panel's UIViewController, whose owner hears of it once a frame, and the data
        // brought back shows that tab.
        [Fact]
        public void SettingsMenuTabGoesThroughTheUIViewDataAndBack()
        {
            var template = new GameObject("VRS");
            template.AddComponent<UIViewVC>();
            var binding = template.AddComponent<SettingsUIBinding>();
            var menu = Radio(template.transform, "menu", 3);
            Set(binding, "settingsMenu", menu);
            var tabSwitch = Child<UIViewSerializableSwitch>(template.transform, "tabs");
            var tabs = new GameObject[3];
            for (int i = 0; i < 3; i++)
            {
                tabs[i] = new GameObject("tab" + i);
                tabs[i].transform.SetParent(tabSwitch.transform, false);
            }
            Set(tabSwitch, "cases", tabs);
            Set(binding, "tabSwitch", tabSwitch);
            DynamicVC.prefabRegistry["VRS"] = template;

            var player = new LocalPlayer();
            var (panel, uiView, contents, parent) = Open("VRS", player);
            int updates = 0;
            uiView.onDataUpdated += () => updates++;
            var shown = parent.GetComponentInChildren<SettingsUIBinding>(true).transform;

            // The list is held by reference, so the later asserts see every change without reading
            // it again.
            var values = ((UIViewSerializer)uiView.data).data;
            Assert.Equal(new[] { 0 }, values.ToArray()); // the binder opens on the first tab
            shown.Find("menu/menu2").GetComponent<RadioItemEventVC>().ControllerSelect();
            Assert.Equal(new[] { 2 }, values.ToArray());
            // The choice is in the data at once, but the owner isn't told until the next Update.
            Assert.Equal(0, updates);
            UIViewController.Update(); // as WildspaceController.Update pumps it
            Assert.Equal(1, updates);
            // A second Update with nothing new reports nothing.
            UIViewController.Update();
            Assert.Equal(1, updates);

            // the data, carried to the view, shows the tab
            contents.UpdateData(((UIPanelSerializer)panel.data).contents);
            var shownSwitch = shown.Find("tabs").GetComponent<UIViewSerializableSwitch>();
            Assert.Equal(2, shownSwitch.ViewValue);
            Assert.False(shown.Find("tabs/tab0").gameObject.activeSelf);
            Assert.True(shown.Find("tabs/tab2").gameObject.activeSelf);

            // the same data shows the same tab in another player's copy of the panel, which can't change it
            var other = new LocalPlayer { IsLocal = false };
            var otherParent = new GameObject("other").transform;
            var otherContents = new DynamicVC("p1_cmp", other, other);
            otherContents.SetParent(otherParent, false);
            otherContents.UpdateData(((UIPanelSerializer)panel.data).contents);
            // Building another copy leaves the value at 2 rather than the binder's opening 0.
            Assert.Equal(new[] { 2 }, values.ToArray());
            var otherShown = otherParent.GetComponentInChildren<SettingsUIBinding>(true).transform;
            Assert.True(otherShown.Find("tabs/tab2").gameObject.activeSelf);
            otherShown.Find("menu/menu1").GetComponent<RadioItemEventVC>().ControllerSelect();
            Assert.Equal(new[] { 2 }, values.ToArray());
        }

        // Prefab instances (menu items, collaborator rows, tour frames, avatar tiles): an item bound into the
        // view gets its own id; its buttons are facets of the player that focus highlights; unbinding the view
        // unbinds them.
        [Fact]
        public void BoundItemsAreFacetsUnderTheirOwnIdAndLeaveWithTheView()
        {
            var template = new GameObject("CM");
            template.AddComponent<UIViewVC>();
            DynamicVC.prefabRegistry["CM"] = template;
            var player = new LocalPlayer();
            var (panel, uiView, contents, parent) = Open("CM", player);
            var view = parent.GetComponentInChildren<UIViewVC>(true);

            var item = new GameObject("item");
            item.transform.SetParent(view.transform, false);
            var button = item.AddComponent<UIPanelButtonVC>();
            // The facet id joins the panel id, the instance id and the local id: "p1_cmp" + "c0" +
            // "btn" gives "p1_cmp_c0_btn".
            Set(button, "localId", "btn");
            var hovers = new List<bool>();
            button.onHover.AddListener(hovers.Add);
            item.AddComponent<UIViewPrefab>().BindInstance("c0", view);

            Assert.Equal("p1_cmp_c0_btn", button.facetId);
            Assert.Same(button, player.facets["p1_cmp_c0_btn"]);
            player.AddFocus("p1_cmp_c0_btn");
            player.RemoveFocus("p1_cmp_c0_btn");
            Assert.Equal(new[] { true, false }, hovers.ToArray());

            // Destroying the contents unbinds the bound item as well, which clears its id and its
            // registration.
            contents.Destroy();
            Assert.Null(button.facetId);
            Assert.Empty(player.facets);
        }
    }
}
