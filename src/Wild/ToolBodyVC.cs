/*
 * Applies received ToolBodySerializer state to the scene for the tool body. UpdateData creates,
 * swaps or destroys the tool head view to match the serialized head type. It registers the head's
 * UI with the toolUIManager built in UpdateControllerModel, and it picks whether the body cursor
 * or the head cursor is shown. For a person that is not a clone, it also drives the tooltip video
 * switch and a video player that is created on demand and destroyed on close, detach or destroy.
 */
using System;
using UnityEngine;
using Wild.VRUI;

namespace Wild
{
    public sealed class ToolBodyVC : VRToolVC
    {
        static ConfigBool configHideController = Config.RegisterBool("Config.VRUI.HoverHidesController", true, "Hide the controller model when hovering over UI.");
        /// <summary>
        /// Read in ShowVRUIHoverState. When true, it takes over cursor handling there and the VRUI
        /// cursor scaling is skipped.
        /// </summary>
        static ConfigBool configHideCursor = Config.RegisterBool("Config.VRUI.HoverHidesCursor", false, "Hide the cursor model when hovering over UI.");

        // UI Layer Setup
        public const int kUILayer_Body = 0;
        /// <summary>
        /// In UpdateControllerModel, layers 1 and 2 hold the teleport and pointer UIs.
        /// </summary>
        public const int kUILayer_Head = 3;
        public const int kUILayer_Array = 4;

        /// <summary>
        /// Passed to ToolUIVCManager.Create, so layer indices 0 through 4 fit.
        /// </summary>
        private const int kUILayer_Body_Total = 5;

        private ToolHeadVC toolHead;

        private bool forceDefaultCursor;

        [SerializeField]
        private TooltipVideoSwitchVC tooltipVideoSwitch;

        public TooltipVideoVC tooltipVideoPlayerTemplate;
        private TooltipVideoVC tooltipVideoPlayer;

        /// <summary>
        /// Records whether PlayVideo has run, so UpdateData acts only when tooltipVidOpen changes.
        /// </summary>
        private bool playingTooltipVid;

        /// <summary>
        /// Each PlayVideo multiplies this by the serialized x scale, so 0.5 halves the player.
        /// </summary>
        private Vector3 originalTooltipVidScale;

        public SpriteRenderer tooltipVideoIconRendererFront;
        public SpriteRenderer tooltipVideoIconRendererBack;
        public Sprite closeIcon;
        public Sprite playIcon;

        public override void Attach(DeviceVC device)
        {
            base.Attach(device);
            playingTooltipVid = false;
			// For the local person, the switch is initialized and hidden until showVirtualMenu
			// turns it on. For a clone, the switch's parent object is disabled.
			if (!device.person.isClone) //hide video button on the clone
			{
				if (tooltipVideoSwitch != null)
				{
					tooltipVideoSwitch.Init(device.person);
					tooltipVideoSwitch.gameObject.SetActive(false);
				}
			}
			else if (tooltipVideoSwitch != null)
			{
				tooltipVideoSwitch.transform.parent.gameObject.SetActive(false);
			}
		}

        public override void Dettach(SpaceVC space)
        {
            playingTooltipVid = false;
            CloseVideoPlayer();
            base.Dettach(space);
        }

        /// <summary>
        /// The switch offset is the model's offset scaled per axis by the model scale, so a scale
        /// of (-1,1,1) mirrors it in x. A new toolUIManager is created on each call, using the
        /// model's trackpad mode, and the body, teleport, pointer and any existing head UIs are
        /// registered with it.
        /// </summary>
        protected override void UpdateControllerModel(ControllerModelVC model)
        {
            base.UpdateControllerModel(model);
            if (model)
            {
                if (tooltipVideoSwitch)
                {
                    // Set the tool head video position based on the controller's resize.
                    tooltipVideoSwitch.transform.localPosition = Vector3.Scale(model.transform.localScale, model.tooltipVideoSwitchTransform.localPosition);
                }
                if (ui2 != null)
                {
                    toolUIManager = ToolUIVCManager.Create(model.primaryAxisUIMode, kUILayer_Body_Total);

                    teleport.ui2.transform.SetParent(transform, false);
                    toolUIManager.RegisterToolUIVC(kUILayer_Body, ui2);
                    toolUIManager.RegisterToolUIVC(1, teleport.ui2);
                    toolUIManager.RegisterToolUIVC(2, pointer.ui2);

                    var head = toolHead?.ui2;
                    if (head != null)
                    {
                        toolUIManager.RegisterToolUIVC(kUILayer_Head, head);
                    }

                    toolUIManager.Visible = ControllerVisible;
                }
            }

        }

        void ForceCursorOn()
        {
            // The head cursor is hidden only if turning the body cursor on returns true.
            if (SetCursorActive(true) && toolHead != null)
            {
                toolHead.SetCursorActive(false);
            }
        }

        void ResetCursor()
        {
            // The head cursor takes priority. The body cursor shows only when there is no head or
            // the head's SetCursorActive(true) returns false.
            if(toolHead != null && toolHead.SetCursorActive(true))
            {
                SetCursorActive(false);
            }
            else
            {
                SetCursorActive(true);
            }
        }

        void HideAllCursors()
        {
            SetCursorActive(false);
            if (toolHead != null)
            {
                toolHead.SetCursorActive(false);
            }
        }

        public override void UpdateData(Port.ISerializer newData)
        {
            var serializer = newData as ToolBodySerializer;

            // With no head serialized, the model is shown, the base update runs and the head is
            // cleared. The method then returns, which skips hover, cursor and video handling.
            if (serializer.toolHead == null)
            {
                controllerModelVC?.gameObject?.SetActive(true);
                base.UpdateData(newData);
                ClearToolHead();
                return;
            }

            base.UpdateData(newData);

            ShowVRUIHoverState(serializer.showControllerModel, serializer.showVRUICursor, serializer.vruiCursorScale);

            // Determine if we need to change the cursor manually or let the model decide
            if(forceDefaultCursor != serializer.forceDefaultCursor)
            {
                // This acts only on a change. ShowVRUIHoverState, which runs above, still used the
                // previous value during this call.
                forceDefaultCursor = serializer.forceDefaultCursor;

                if (serializer.forceDefaultCursor)
                {
                    ForceCursorOn();
                }
                else
                {
                    ResetCursor();
                }
            }

            // The head is rebuilt when it is missing or its type key differs. Its template is
            // looked up through the person's toolManager. canEdit and the body link are set before
            // it is added as a subtool and its UI is registered.
            if (toolHead == null || toolHead.toolTypeKey != serializer.toolHead.Type())
            {
                ClearToolHead();

                var template = device.person.toolManager.GetToolHeadTemplate(Tool.FromKey(serializer.toolHead.Type()));
                toolHead = InstantiateSubtool(template);

                toolHead.canEdit = canEdit;
                toolHead.AttachToToolBody(this);

                AddSubTool(toolHead);

                if (toolHead.ui2)
                {
                    toolUIManager.RegisterToolUIVC(kUILayer_Head, toolHead.ui2);
                }
            }

            // Runs on every update, after any rebuild, so a new head gets data straight away.
            toolHead.UpdateData(serializer.toolHead);

            //only make these decisions client-side
            if (!device.person.isClone)
            {
                if (tooltipVideoSwitch)
                {
                    tooltipVideoSwitch.transform.localRotation = serializer.tooltipVidButtonRot;
                    tooltipVideoSwitch.gameObject.SetActive(serializer.showVirtualMenu);
                    // An IDLE head makes the switch a library tooltip; any other head makes it a
                    // controller tooltip.
                    if (toolHead.type == Tool.Type.IDLE)
                    {
                        tooltipVideoSwitch.tooltipVideoButton.tooltipVidSwitchType = TooltipVideoSwitchable.TooltipVideoSwitchType.LIBRARYTOOLTIP;
                    }
                    else
                    {
                        tooltipVideoSwitch.tooltipVideoButton.tooltipVidSwitchType = TooltipVideoSwitchable.TooltipVideoSwitchType.CONTROLLERTOOLTIP;
                    }
                }

                // Both icon renderers show closeIcon while playing and playIcon otherwise, and
                // only changes of the flag start or close the player.
                if (serializer.tooltipVidOpen)
                {
                    if (!playingTooltipVid)
                    {
                        playingTooltipVid = true;
                        tooltipVideoIconRendererFront.sprite = closeIcon;
                        tooltipVideoIconRendererBack.sprite = closeIcon;
                        PlayVideo(serializer.tooltipVidUrl, serializer.tooltipVidTransform);
                    }
                }
                else
                {
                    if (playingTooltipVid)
                    {
                        playingTooltipVid = false;
                        tooltipVideoIconRendererFront.sprite = playIcon;
                        tooltipVideoIconRendererBack.sprite = playIcon;
                        CloseVideoPlayer();
                    }
                }
            }
        }

        // Forces the cursor to respond to VR UI hovering.
        void ShowVRUIHoverState(bool showControllerModel, bool showVRUICursor, float cursorScale)
        {
            // ControllerVisible follows the flag in both branches. With configHideCursor set, a
            // visible model turns the body cursor on and then reruns the cursor choice, and a
            // hidden model hides all cursors.
            ControllerVisible = showControllerModel;

            if (configHideCursor.Value)
            {
                if(showControllerModel)
                {
                    SetCursorActive(true);
                    if (forceDefaultCursor)
                    {
                        ForceCursorOn();
                    }
                    else
                    {
                        ResetCursor();
                    }
                }
                else
                {
                    HideAllCursors();
                }
                return; // Ignore the rest as the other option overrides this one.
            }

            if (showVRUICursor)
            {
                ForceCursorOn();
            }
            else
            {
                ResetCursor();
            }

            // Modify the cursor scale if it exists
            if(cursor.vruiCursor != null)
            {
                // Only x and z change. For example, a scale of 0.1 shrinks the cursor to a tenth
                // of its width and depth.
                cursor.vruiCursor.transform.localScale = new Vector3(cursorScale, 1f, cursorScale);
            }
        }

        /// <summary>
        /// Reverses the steps of creating a head: unregister the UI, remove the subtool, detach,
        /// destroy, then reset the cursor so the body cursor can return.
        /// </summary>
        private void ClearToolHead()
        {
            if (toolHead != null)
            {
                if (toolHead.ui2)
                {
                    toolUIManager?.UnregisterToolUIVC(kUILayer_Head, toolHead.ui2);
                }

                RemoveSubTool(toolHead);

                toolHead.DettachFromToolBody();
                GameObject.Destroy(toolHead.gameObject);
                toolHead = null;
                ResetCursor();
            }
        }

        /// <summary>
        /// The player is created once and reused. It is parented to the space view with its local
        /// values kept, and its layer is reapplied on every play.
        /// </summary>
        private void PlayVideo(string url, TransformSerializer tooltipVidTransform)
        {
            if (tooltipVideoPlayer == null)
            {
                tooltipVideoPlayer = GameObject.Instantiate(tooltipVideoPlayerTemplate);
                tooltipVideoPlayer.Init(person);
                tooltipVideoPlayer.transform.SetParent(device.person.roomVC.space.viewT, false);
                originalTooltipVidScale = tooltipVideoPlayer.transform.localScale;
            }

            tooltipVideoPlayer.gameObject.SetLayerRecursively(inheritedLayer);

            tooltipVideoPlayer.transform.localPosition = tooltipVidTransform.position;
            tooltipVideoPlayer.transform.localRotation = tooltipVidTransform.rotation;
            tooltipVideoPlayer.transform.localScale = originalTooltipVidScale * tooltipVidTransform.scale.x;

            tooltipVideoPlayer.SetURL(url);
            tooltipVideoPlayer.PlayVideo();
        }

        /// <summary>
        /// Unity's == null check reports a destroyed object as null, so a later PlayVideo creates a
        /// new player.
        /// </summary>
        private void CloseVideoPlayer()
        {
            if (tooltipVideoPlayer != null)
            {
                tooltipVideoPlayer.Stop();
                GameObject.Destroy(tooltipVideoPlayer.gameObject);
            }
        }

        private void OnDestroy()
        {
            CloseVideoPlayer();
        }

        /// <summary>
        /// Forwards to toolUIManager, which this class assigns in UpdateControllerModel.
        /// </summary>
        public void RegisterUIVC(int layer, ToolUI2VC uiVC)
        {
            toolUIManager.RegisterToolUIVC(layer, uiVC);
        }

        public void UnregisterUIVC(int layer, ToolUI2VC uiVC)
        {
            toolUIManager.UnregisterToolUIVC(layer, uiVC);
        }
    }
}
