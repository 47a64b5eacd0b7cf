/*
 * View for one setting button on a space's table menu. It shows a label and active or inactive
 * graphics according to whether the space's current grid size, grid angle or units match this
 * button's value, and a highlight while the button is focused or grabbed. Init finds the
 * SpaceSettingButtonable on this object or a parent, initialises it with the inspector setting,
 * value and switch type, and registers the grab view under the resulting ability id. UpdateView
 * compares the space content or update against the value and refreshes the label and graphics.
 */
using Port;
using TMPro;
using UnityEngine;
using Color = UnityEngine.Color;

namespace Wild
{
    public class SpaceSettingVC : WorkspaceSettingVC
    {
        public TextMeshPro text;
        public GameObject activeGraphic, inactiveGraphic, highlightGraphic;

        public Space.Setting setting;
        public float value;
        public SwitchVC.SwitchType switchType;

        protected GrabbableView grabView;
        protected SpaceSettingButtonable ability;
        protected GrabbableView.State currentGrabState { get; private set; }

        public virtual void Init(SpaceVC space, int buttonI)
        {
            base.Init(space);

            ability = GetComponent<SpaceSettingButtonable>();
            // Falls back to a parent, so a shared buttonable can sit higher in the hierarchy.
            if (ability == null)
                ability = GetComponentInParent<SpaceSettingButtonable>();
            ability.Init((WorkspaceVC)space, buttonI, setting, value, switchType);

            // Clears the highlight at start.
            Hover(false);

            grabView = GetComponent<GrabbableView>();
            grabView.Init(ability.abilityId, GrabStateChange);

            currentGrabState = GrabbableView.State.IDLE;
        }

        public virtual void GrabStateChange(GrabbableView.State state, GrabToolVC grabToolVC)
        {
            currentGrabState = state;
            // The highlight stays on for both the FOCUSED and GRABBED states.
            highlightGraphic.SetActive(currentGrabState == GrabbableView.State.FOCUSED || currentGrabState == GrabbableView.State.GRABBED);
        }

        /// <summary>
        /// In metric units, maps the three stored grid values to metric grid sizes: 0.0254 → 0.1,
        /// 0.1524 → 0.5, 0.3048 → 1.0. Any other metric value throws. Non-metric values come back
        /// unchanged.
        /// </summary>
        public static float MetricValueRemapHack(Port.Units units, float value)
        {
            // SendToClients parses app settings onto the Space's values, and we don't SendToClients as often
            // that means Individual Space.settings won't match the app unless we add custom unit checks
            if (units == Port.Units.UNITS_METRIC)
            {
                if (Mathf.Approximately(value, 0.0254f)) { return 0.1f; }
                if (Mathf.Approximately(value, 0.1524f)) { return 0.5f; }
                if (Mathf.Approximately(value, 0.3048f)) { return 1.0f; }

                throw new System.NotImplementedException("Unhandled case in MetricValueHack");
            }

            return value;
        }

        protected override void UpdateView(Port.Space spaceContent, SpaceUpdate spaceUpdate)
        {
            bool refresh = false;
            switch (setting)
            {
                case Space.Setting.GRID_SIZE:
                    // The label is rewritten only when the update carries units; it shows, for
                    // example, "0.5m" in metric or "1/2'" otherwise.
                    if (spaceUpdate.units.isSet && text != null)
                    {
                        if (Mathf.Approximately(0.0254f, value))
                        {
                            text.text = spaceUpdate.units.value == Port.Units.UNITS_METRIC ? "0.1m" : "1\"";
                            text.fontSize = spaceUpdate.units.value == Port.Units.UNITS_METRIC ? 4 : 5;
                        }
                        else if (Mathf.Approximately(0.1524f, value))
                        {
                            text.text = spaceUpdate.units.value == Port.Units.UNITS_METRIC ? "0.5m" : "1/2'";
                            text.fontSize = spaceUpdate.units.value == Port.Units.UNITS_METRIC ? 4 : 5;
                        }
                        else if (Mathf.Approximately(0.3048f, value))
                        {
                            // The 0.3048 case leaves the font size unchanged.
                            text.text = spaceUpdate.units.value == Port.Units.UNITS_METRIC ? "1m" : "1'";
                        }
                    }

                    // Without grid data in the update, the method returns before touching any
                    // graphics, so the previous active state stays.
                    if (!spaceUpdate.grid.isSet) return;

                    // Compares against the content's grid size after remapping; the update's grid
                    // flag only acts as a gate.
                    var gridSize = MetricValueRemapHack(spaceContent.units, value);
                    if (Mathf.Approximately(spaceContent.grid.size, gridSize))
                        refresh = true;
                    break;
                case Space.Setting.GRID_ANGLE:
                    if (!spaceUpdate.grid.isSet) return;
                    // Angle buttons compare against the update's grid rotation.
                    if (Mathf.Approximately(spaceUpdate.grid.value.rotation, value))
                        refresh = true;
                    break;
                case Space.Setting.UNITS:
                    if (!spaceUpdate.units.isSet) return;
                    // For UNITS, value is cast to the units enum, so it holds that enum's numeric
                    // value.
                    if (spaceUpdate.units.value == (Port.Units)value)
                        refresh = true;
                    break;
            }

            // A matching button gets black text and its active graphic; the others get white text
            // and the inactive graphic.
            if (refresh && text != null)
                text.color = Color.black;
            else if (!refresh && text != null)
                text.color = Color.white;

            activeGraphic.SetActive(refresh);
            inactiveGraphic.SetActive(!refresh);
        }

        private void Hover(bool hovering)
        {
            highlightGraphic.SetActive(hovering);
        }
    }
}
