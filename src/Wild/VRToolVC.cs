/*
 * View for a VR hand tool. For a non-clone person, Attach builds the grab, drag, teleport and
 * pointer sub-tools and sets up the ray and pointer cursor; for a clone, it destroys the ray and
 * disables tooltips. UpdateData, called with each VRToolSerializer, swaps the controller model
 * when the model serializer's type changes, forwards the sub-serializers, and drives tooltips, ray
 * length and the pointer cursor. TooltipSlot keeps text and visibility apart from its view, so a
 * view created or replaced when the controller model changes picks up the current state.
 * ControllerVisible shows or hides the model and the tool UI together.
 */
using System;
using System.Collections.Generic;
using static Wild.VR;
using UnityEngine;

namespace Wild
{    
    public abstract class VRToolVC : BaseToolVC
    {
        /// <summary>
        /// Width passed to the ray view in Attach.
        /// </summary>
        private const float kRayWidth = 0.003f;

        /// <summary>
        /// Uniform local scale given to each tooltip view in SetupTooltipView.
        /// </summary>
        private const float kTooltipScale = 0.00021f;
        private const float kTooltipLineWidth = 0.001f;

        public const int kUILayer_Base = 0;

        public const int kUIOverlay_Default = 0;

        public static Wild.VRUI.ToolUI2VC.IconInfoPacked kUIIcon_Default = new Wild.VRUI.ToolUI2VC.IconInfoPacked(0, 0);

        public const int kUILayer_Teleport = 1;
        public const int kUILayer_Browse = 2;

        /// <summary>
        /// One more than the highest base layer index, kUILayer_Browse.
        /// </summary>
        public const int kUILayer_Base_Count = 3;

        // the offhand UI a tool hand shows (ToolHandSerializer.activeOffhandUI; 0, as a new hand has it, and -1 for none)
        public enum ToolUIType { Visibility = 1, Inspect = 2 }

        [Header("VRTool Templates")]
        [SerializeField]
        private GrabToolVC grabberTemplate;
        [SerializeField]
        private DragToolVC dragTemplate;
        [SerializeField]
        private PointerToolVC pointerTemplate;
        [SerializeField]
        private TeleportToolVC teleportTemplate;
        [SerializeField]
        private Wild.VRUI.ToolUITooltipVC tooltipTemplate;

        [Header("References")]
        [SerializeField]
        private ToolRaycastVC raycastVC;
        [SerializeField]
        private PointerCursorView pointerCursorView;
        [SerializeField]
        private Transform libraryTooltipTarget;
        [SerializeField]
        protected SwitchVC librarySwitch;

        protected GrabToolVC grab;
        protected DragToolVC drag;
        protected TeleportToolVC teleport;
        protected PointerToolVC pointer;

        protected Wild.VRUI.ToolUIVCManager toolUIManager;

        public readonly TooltipSlot triggerTooltip = new TooltipSlot();
        public readonly TooltipSlot wristTooltip = new TooltipSlot();
        public readonly TooltipSlot libraryTooltip = new TooltipSlot();

        /// <summary>
        /// True only after Attach for a non-clone person; it gates every tooltip change.
        /// </summary>
        private bool allowTooltips = false;
        /// <summary>
        /// Last value sent to toolUIManager.TooltipsVisible, so that property is only set when
        /// showTooltips changes.
        /// </summary>
        private bool showingTooltips = false;

        /// <summary>
        /// Runtime type of the last model serializer; a different type triggers a model rebuild,
        /// and null means no model.
        /// </summary>
        private Type modelSerializerType = null;

        private bool controllerVisible = false;

        protected bool ControllerVisible
        {
            get { return controllerVisible; }

            set
            {
                // Applied only on change, to whichever of the model and the UI manager exist; a
                // model created later takes controllerVisible when it is built.
                if (controllerVisible != value)
                {
                    controllerVisible = value;

                    if (controllerModelVC != null)
                    {
                        controllerModelVC.gameObject.SetActive(value);
                    }

                    if (toolUIManager != null)
                    {
                        toolUIManager.Visible = value;
                    }
                }
            }
        }

        public override void Attach(DeviceVC device)
        {
            base.Attach(device);

            ControllerVisible = true;

            if (!device.person.isClone)
            {
                grab = CreateSubtool<GrabToolVC>(grabberTemplate);
                drag = CreateSubtool<DragToolVC>(dragTemplate);
                teleport = CreateSubtool<TeleportToolVC>(teleportTemplate);

                pointer = CreateSubtool<PointerToolVC>(pointerTemplate);

                if (raycastVC)
                {
                    // A zero-degree rotation is the identity, so the ray points along this tool's
                    // forward axis.
                    raycastVC.transform.localRotation = Quaternion.AngleAxis(0f, Vector3.right);
                    raycastVC.RayWidth = kRayWidth;
                }

                if (pointerCursorView)
                {
                    // With the cursor under the room, the cursorPos from each update is a
                    // room-local position.
                    pointerCursorView.CursorParent = person.roomVC.transform;
                }

                allowTooltips = true;
            } 
            else
            {
                if (raycastVC)
                {
                    GameObject.Destroy(raycastVC.gameObject);
                    // Nulled so the later checks on raycastVC skip it.
                    raycastVC = null;
                }

                allowTooltips = false;
            }
        }

        public override void Dettach(SpaceVC space)
        {
            RemoveAndDestroySubTool(grab);
            RemoveAndDestroySubTool(drag);
            RemoveAndDestroySubTool(teleport);

            base.Dettach(space);
        }

        public override void UpdateData(Port.ISerializer newData)
        {
            var toolSerializer = newData as VRToolSerializer;

            // The model is handled first, so tooltip views and the trackpad axis below work
            // against the current model.
            UpdateDeviceModel(toolSerializer.mdl);

            if (toolUIManager != null)
            {
                toolUIManager.UpdateData(toolSerializer.ui);
            }

            // Grab, drag and teleport are created together in Attach, so checking grab covers all
            // three.
            if (grab != null)
            {
                grab.UpdateData(toolSerializer.grab);
                drag.UpdateData(toolSerializer.drag);
                teleport.UpdateData(toolSerializer.teleport);
            }

            if (cursor != null)
            {
                cursor.UpdateData(toolSerializer.cursor);
            }

            if (toolSerializer.mdl != null)
            {
                UpdateUIAxis(toolSerializer.mdl.trackpadAxis);
            }

            if (allowTooltips)
            {
                bool showTooltips = toolSerializer.showTooltips;

                if (showTooltips != showingTooltips)
                {
                    showingTooltips = showTooltips;
                    toolUIManager.TooltipsVisible = showTooltips;
                }

                if (showTooltips)
                {
                    // Each tooltip shows only when its text is non-empty, and the wrist and
                    // library tooltips also need their own flags; text is stored even while
                    // hidden.
                    triggerTooltip.Visible = !String.IsNullOrEmpty(toolSerializer.triggerTooltip);
                    wristTooltip.Visible = toolSerializer.showWristTurnTooltip && !String.IsNullOrEmpty(toolSerializer.wristTooltip);
                    libraryTooltip.Visible = toolSerializer.showLibraryTooltip && !String.IsNullOrEmpty(toolSerializer.libraryTooltip);

                    triggerTooltip.Text = toolSerializer.triggerTooltip;
                    wristTooltip.Text = toolSerializer.wristTooltip;
                    libraryTooltip.Text = toolSerializer.libraryTooltip;
                }
                else
                {
                    libraryTooltip.Visible = false;
                    wristTooltip.Visible = false;
                    triggerTooltip.Visible = false;
                }
            }

            if (raycastVC)
            {
                // A positive rayz both enables the ray and sets its length, for example 1.5 gives
                // RayDist 1.5; zero or less deactivates the ray object.
                bool raycastEnabled = (toolSerializer.rayz > 0f);

                raycastVC.gameObject.SetActive(raycastEnabled);
                if (raycastEnabled)
                {
                    raycastVC.RayDist = toolSerializer.rayz;
                }
            }

            if (pointerCursorView)
            {
                pointerCursorView.Position = toolSerializer.cursorPos;
                // A zero encoded normal hides the cursor.
                pointerCursorView.EncodedNormal = toolSerializer.cursorNrm;
            }
        }

        #region Tooltips
        /// <summary>
        /// Holds a tooltip's text and visibility so they survive the view being absent or replaced.
        /// </summary>
        public class TooltipSlot
        {
            private bool visible = false;
            private string text = null;
            private Wild.VRUI.ToolUITooltipVC view = null;

            public string Text
            {
                set
                {
                    text = value;
                    if (view != null)
                    {
                        view.text = value;
                    }
                }
            }

            public Wild.VRUI.ToolUITooltipVC View
            {
                get { return view; }
                // The old view is blanked and hidden before it is let go, and the new one receives
                // the stored text and visibility.
                set
                {
                    var oldView = view;
                    if (oldView != null)
                    {
                        oldView.text = null;
                        oldView.Visible = false;
                    }
                    view = value;
                    if (value != null)
                    {
                        value.text = text;
                        value.Visible = visible;
                    }
                }
            }

            public bool Visible
            {
                set
                {
                    // Forwards to the view only on change; the value is kept even when there is no
                    // view.
                    if (visible != value)
                    {
                        visible = value;

                        var view = this.view;
                        if (view != null)
                        {
                            view.Visible = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates, places or removes the view for one tooltip slot, based on the model's tooltip
        /// site for that button; a model without that site loses the view while the slot keeps its
        /// state.
        /// </summary>
        private void SetupTooltipView(ControllerModelVC model, ControllerModelVC.TooltipButton button, TooltipSlot tooltipSlot, Transform target = null)
        {
            var scale = model.transform.localScale;

            ControllerModelVC.TooltipSite tooltipSite;
            var tooltipVC = tooltipSlot.View;

            if (model.TryGetTooltipSite(button, out tooltipSite))
            {
                if (tooltipVC == null)
                {
                    tooltipSlot.View = tooltipVC = UnityEngine.Object.Instantiate(tooltipTemplate);
                    tooltipVC.gameObject.layer = gameObject.layer;
                    tooltipVC.transform.SetParent(transform, false);
                }

                var tooltipTransform = tooltipVC.transform;
                var siteTransform = tooltipSite.transform;

                // Scaling by the model's local scale mirrors the site for a mirrored model: a site
                // at (0.02, 0, 0.01) with scale (-1, 1, 1) gives (-0.02, 0, 0.01). Forward and up
                // are mirrored the same way.
                tooltipTransform.localPosition = Vector3.Scale(siteTransform.localPosition, scale);
                tooltipTransform.localRotation = Quaternion.LookRotation(
                    Vector3.Scale(siteTransform.localRotation * Vector3.forward, scale), Vector3.Scale(siteTransform.localRotation * Vector3.up, scale)
                );
                tooltipTransform.localScale = new Vector3(kTooltipScale, kTooltipScale, kTooltipScale);

                var center = new Vector2(0.5f, 0.5f);
                // The pivot's offset from center is mirrored too: a site pivot of (0.8, 0.5) under
                // x scale -1 becomes (0.2, 0.5), so the tooltip extends toward the other side.
                tooltipVC.Pivot = center + Vector2.Scale(tooltipSite.pivot - center, scale);

                // An explicit target overrides the site's own line target.
                var lineTarget = (target != null) ? target : tooltipSite.target;

                if (lineTarget)
                {
                    // The line is drawn in this tool's local space, so the target's world position
                    // is converted first.
                    var targetPos = transform.InverseTransformPoint(lineTarget.position);

                    tooltipVC.DrawLine(tooltipTransform.localPosition, targetPos, kTooltipLineWidth, device.person.roomVC.transform);
                }
                else
                {
                    tooltipVC.ClearLine();
                }
            }
            else
            {
                if (tooltipVC != null)
                {
                    tooltipSlot.View = null;
                    UnityEngine.Object.Destroy(tooltipVC.gameObject);
                }
            }
        }
        #endregion

        #region ControllerModel

        protected override void UpdateControllerModel(ControllerModelVC model)
        {
            base.UpdateControllerModel(model);

            if (librarySwitch)
            {
                // The library switch follows the model's switch position each time a model is set
                // up.
                librarySwitch.transform.localPosition = controllerModelVC.librarySwitchTransform.localPosition;
            }

            // Tooltips are set up only for a non-clone tool with a template; the wrist and library
            // tooltips draw their lines to libraryTooltipTarget.
            if (allowTooltips && tooltipTemplate != null)
            {
                SetupTooltipView(model, ControllerModelVC.TooltipButton.Trigger, triggerTooltip);
                SetupTooltipView(model, ControllerModelVC.TooltipButton.WristTurn, wristTooltip, libraryTooltipTarget);
                SetupTooltipView(model, ControllerModelVC.TooltipButton.LibraryButton, libraryTooltip, libraryTooltipTarget);
            }
        }

        /// <summary>
        /// Looked up by exact type, so a subclass not listed here falls back to Unknown below, and
        /// Unknown produces no controller model.
        /// </summary>
        static readonly IReadOnlyDictionary<Type, ControllerModel> hardwareTypeMap = new Dictionary<Type, ControllerModel> {
            { typeof(OculusControllerModelSerializer), ControllerModel.Oculus },
            { typeof(WMRControllerModelSerializer), ControllerModel.WMR },
            { typeof(ViveControllerModelSerializer), ControllerModel.Vive },
            { typeof(ControllerModelSerializer), ControllerModel.Unknown },
        };

        private void UpdateDeviceModel(DeviceModelSerializer modelSerializer)
        {
            var newModelType = modelSerializer == null ? null : modelSerializer.GetType();

            // The model is rebuilt only when the serializer type changes; otherwise only its data
            // is forwarded at the end.
            if (newModelType != modelSerializerType)
            {
                if (controllerModelVC)
                {
                    UnityEngine.Object.Destroy(controllerModelVC.gameObject);
                    controllerModelVC = null;
                }

                if (newModelType != null)
                {
                    if (!hardwareTypeMap.TryGetValue(newModelType, out ControllerModel model))
                        model = ControllerModel.Unknown;

                    if (model != ControllerModel.Unknown && device != null)
                    {
                        var controllerObject = UnityEngine.Object.Instantiate(
                            Wild.WildspaceController.Instance.ControllerModelTemplate(model), transform);
                        controllerObject.SetLayerRecursively((LayerMask)layer);

                        controllerModelVC = controllerObject.GetComponent<ControllerModelVC>();
                        // The second hand uses the same model mirrored on x; this is set before
                        // UpdateControllerModel so that tooltip placement uses the mirrored scale.
                        if (device.deviceType == VR.DeviceType.Hand2)
                        {
                            controllerObject.transform.localScale = new Vector3(-1, 1, 1);
                        }
                        if (controllerModelVC)
                        {
                            controllerModelVC.Init();

                            UpdateControllerModel(controllerModelVC);

                            // A new model starts with the current ControllerVisible value.
                            controllerModelVC.gameObject.SetActive(controllerVisible);
                        }
                    }
                }

                // Stored even when no model was built, so an unknown type is not retried on every
                // update.
                modelSerializerType = newModelType;
            }

            if (controllerModelVC)
            {
                controllerModelVC.UpdateData(modelSerializer);
            }
        }

        #endregion
    }
}
