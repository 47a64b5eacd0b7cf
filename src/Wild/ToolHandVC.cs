/*
 * Drives the visuals of the hand tool and keeps them in step with incoming serialized state.
 * Attach sets up the offhand panels and a tool-settings view for a local person, while clones get
 * their menu hidden. UpdateControllerModel places the library switch, clock and offhand UI at the
 * new model's anchor transforms and registers three tool UIs with a fresh manager. UpdateData
 * shows the menu, library icon and at most one offhand panel, and Update redraws the clock.
 * Dettach destroys the settings view before the base detach runs.
 */
using System;
using UnityEngine;
using TMPro;
using static Wild.VR;
using Wild;
//using Wild.UtilExtMethods;
using Wild.VRUI;

namespace Wild
{
    class ToolHandVC : VRToolVC
    {
        /// <summary>
        /// Layer count passed to ToolUIVCManager.Create, matching the three registrations at
        /// indices 0 to 2 in UpdateControllerModel.
        /// </summary>
        private const int kUILayer_Hand_Total = 3;
        private const string kToolSettingsPath = "_ts";

        [SerializeField]
        private TeleportToolVC teleporterTemplate;

        [SerializeField]
        private AvatarCustomizationSwitchVC avatarCustomizationSwitch;

        public TextMeshPro timeDisplay = null;
        public SpriteRenderer libraryIconRendererFront = null;
        public SpriteRenderer libraryIconRendererBack = null;
        public Sprite closeIcon = null;
        public Sprite libraryIcon = null;
        private bool libraryOpen = false; //assume closed

        [SerializeField]
        private GameObject offhandUI;

        [SerializeField]
        private InspectPanelVC inspectPanelVC;

        [SerializeField]
        private VisibilityPanelVC visibilityPanelVC;

        DynamicVC toolSettingsVC = null;

        public static string ToolSettingsPath(string playerId, DeviceType deviceType)
        {
            // Builds a key from the player id, the numeric device type and a suffix, so each
            // device of a player gets its own settings. For example, player "p1" with device type
            // value 2 gives "p1_2_ts".
            return playerId + "_" + (int)deviceType + kToolSettingsPath;
        }

        public override void Attach(DeviceVC device)
        {
            base.Attach(device);

            // Only a non-clone person gets its switches, panels and settings view initialized.
            if (!device.person.isClone)
            {
                if (librarySwitch != null)
                {
                    librarySwitch.Init(device.person);
                }

                if (avatarCustomizationSwitch != null)
                {
                    avatarCustomizationSwitch.Init(device.person);
                }

                if (inspectPanelVC != null)
                {
                    inspectPanelVC.Init(device.person);
                }

                if (visibilityPanelVC != null)
                {
                    visibilityPanelVC.Init(device.person);
                }

                // For clones this stays null, which is why later uses check it for null first.
                toolSettingsVC = new DynamicVC(ToolSettingsPath(person.id, device.deviceType), device.person, device.person);
            }
            else
            {
                // Hiding the switch's parent also stops Update from refreshing the clock, since
                // Update tests that object's active state.
                librarySwitch.transform.parent.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Hours added to UTC for the clock display. UpdateData sets it from the serializer only
        /// while the virtual menu is shown.
        /// </summary>
        private int userTimeOffset = 0;
        /// <summary>
        /// The last time written to the display, so the text is rebuilt only when the hour or
        /// minute changes rather than every frame.
        /// </summary>
        private DateTime clockLocalTime;

        private void Update()
        {
            if (librarySwitch.transform.parent.gameObject.activeSelf)
            {
                var localTime = DateTime.UtcNow.AddHours(userTimeOffset);

                if (localTime.Hour != clockLocalTime.Hour || localTime.Minute != clockLocalTime.Minute)
                {
                    // The "h" format drops the leading zero and the 24-hour form, so 13:05 shows
                    // as "1:05".
                    timeDisplay.text = localTime.ToString("h:mm"); //12 hour format with no AM/PM
                    clockLocalTime = localTime;
                }
            }
        }

        protected override void UpdateControllerModel(ControllerModelVC model)
        {
            base.UpdateControllerModel(model);

            if (model != null)
            {
                if (librarySwitch && model.librarySwitchTransform)
                {
                    librarySwitch.transform.localPosition = model.librarySwitchTransform.localPosition;

                    // Keeps the avatar switch 0.04 units behind the library switch along local z,
                    // wherever the model puts the library switch.
                    avatarCustomizationSwitch.transform.localPosition = librarySwitch.transform.localPosition + new Vector3(0f, 0f, -0.04f);

                    timeDisplay.transform.position = model.clockTransform.position;
                    timeDisplay.transform.rotation = model.clockTransform.rotation;
                }

                if (offhandUI)
                {
                    var xform = offhandUI.transform;

                    // Passing false keeps the settings view's local values, so it follows the
                    // offhand UI as it is repositioned below.
                    toolSettingsVC?.SetParent(xform, false);

                    if (model.offhandUITransform)
                    {
                        var scale = model.transform.localScale;
                        var modelXform = model.offhandUITransform;
                        var rot = modelXform.localRotation;
                        // The model's local scale is applied to the anchor's forward and up
                        // vectors, so a mirrored model (for example x scale -1) also mirrors the
                        // panel's orientation and position.
                        var normal = Vector3.Scale(scale, rot * Vector3.forward);
                        var up = Vector3.Scale(scale, rot * Vector3.up);

                        xform.localPosition = Vector3.Scale(scale, modelXform.localPosition);
                        xform.localRotation = Quaternion.LookRotation(normal, up);

                        Vector2 defaultPivot = new Vector2(0.5f, 0.5f);
                        // Pivot offset (-0.5, 0) from the center is scaled by the model scale and
                        // then re-centered. Scale (1,1,1) gives (0, 0.5), the left edge. An x
                        // scale of -1 gives (1, 0.5), the right edge.
                        Vector2 pivot = new Vector2(0f, 0.5f) - defaultPivot;
                        pivot *= scale;
                        pivot += defaultPivot;

                        if (toolSettingsVC != null)
                        {
                            toolSettingsVC.SetPivot(pivot);
                            toolSettingsVC.SetChildTransform(Vector3.zero, Quaternion.identity, modelXform.localScale);
                        }

                        inspectPanelVC.SetPivot(pivot);
                        visibilityPanelVC.SetPivot(pivot);
                    }
                }

                if (ui2 != null)
                {
                    // A new manager is built on each model change. Its slots are 0 for this tool's
                    // UI, 1 for teleport and 2 for pointer.
                    toolUIManager = ToolUIVCManager.Create(model.primaryAxisUIMode, kUILayer_Hand_Total);

                    // Reparents the teleport UI under this hand before it is registered, keeping
                    // its local transform values.
                    teleport.ui2.transform.SetParent(transform, false);
                    toolUIManager.RegisterToolUIVC(0, ui2);
                    toolUIManager.RegisterToolUIVC(1, teleport.ui2);
                    toolUIManager.RegisterToolUIVC(2, pointer.ui2);
                    toolUIManager.Visible = ControllerVisible;
                }
            }
        }

        public override void Dettach(SpaceVC space)
        {
            if (toolSettingsVC != null)
            {
                // Destroyed before the base detach, then nulled so a later Dettach or UpdateData
                // skips it.
                toolSettingsVC.Destroy();
                toolSettingsVC = null;
            }

            base.Dettach(space);
        }

        public override void UpdateData(Port.ISerializer newData)
        {
            base.UpdateData(newData);

            // Clones stop after the base update, because they have no settings view and their menu
            // stays hidden.
            if (device.person.isClone)
                return;

            // This method expects a ToolHandSerializer and reads its fields directly.
            var serializer = newData as ToolHandSerializer;

            if (serializer.showVirtualMenu)
                userTimeOffset = serializer.localTimezone;

            if (controllerModelVC)
            {
                controllerModelVC.virtualMenuTransform.gameObject.SetActive(serializer.showVirtualMenu);
            }

            if (librarySwitch)
            {
                librarySwitch.transform.localRotation = serializer.libraryButtonRot;
                librarySwitch.transform.parent.gameObject.SetActive(serializer.showVirtualMenu);
            }

            // libraryOpen records the last state applied, so the sprites are swapped only when it
            // changes. Open shows closeIcon and closed shows libraryIcon on both faces.
            if (serializer.libraryOpen)
            {
                //set library open
                if (!libraryOpen)
                {
                    libraryOpen = true;

                    libraryIconRendererFront.sprite = closeIcon;
                    libraryIconRendererBack.sprite = closeIcon;
                }
            }
            else if (libraryOpen)
            {
                libraryOpen = false;

                libraryIconRendererFront.sprite = libraryIcon;
                libraryIconRendererBack.sprite = libraryIcon;
            }

            //update tool settings
            if (toolSettingsVC != null)
            {
                toolSettingsVC.UpdateData(serializer.toolSettingsUI);
            }

            // The whole offhand container is toggled here, while the checks below pick which panel
            // inside it is active.
            offhandUI.gameObject.SetActive(serializer.showOffhandUI);

            // activeOffhandUI selects at most one of the visibility and inspect panels, and the
            // other is hidden. Panel data is refreshed only when non-null, but cursor data is
            // pushed on every update.
            if (serializer.activeOffhandUI == (int)VRToolVC.ToolUIType.Visibility)
            {
                if (!visibilityPanelVC.gameObject.activeSelf)
                {
                    visibilityPanelVC.gameObject.SetActive(true);
                }

                if (serializer.visibilityData != null)
                {
                    visibilityPanelVC.UpdateVisibilityData(serializer.visibilityData);
                }

                visibilityPanelVC.UpdateCursorData(serializer.showVRUICursor, serializer.cursorRayStart, serializer.cursorRayDir, serializer.cursorSize);
            }
            else
            {
                if (visibilityPanelVC.gameObject.activeSelf)
                {
                    visibilityPanelVC.gameObject.SetActive(false);
                }
            }

            if (serializer.activeOffhandUI == (int)VRToolVC.ToolUIType.Inspect)
            {
                if (!inspectPanelVC.gameObject.activeSelf)
                {
                    inspectPanelVC.gameObject.SetActive(true);
                }

                if (serializer.accordionData != null)
                {
                    inspectPanelVC.UpdateAccordionData(serializer.accordionData);
                }

                inspectPanelVC.UpdateCursorData(serializer.showVRUICursor, serializer.cursorRayStart, serializer.cursorRayDir, serializer.cursorSize);
            }
            else
            {
                if (inspectPanelVC.gameObject.activeSelf)
                {
                    inspectPanelVC.gameObject.SetActive(false);
                }
            }
        }
    }
}
