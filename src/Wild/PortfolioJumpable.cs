/*
 * Portal for jumping into a portfolio layer that also passes pointer-ray input on to objects on
 * its partner portal's layer. A jump moves the device to layerKey. For a target that is not a team
 * folder, it also sends the space objects the device holds on the owner's SAVE channel. Pointer
 * events go through one PointerRayInputState per cursor, which is created when a ray first comes
 * at the front face and is updated by a raycast limited to the partner's layer. Up, down and held
 * events reach only cursors that already have a state.
 */
using System.Collections.Generic;
using UnityEngine;

using Port.Msg;

namespace Wild
{
    public class PortfolioJumpable : PortalJumpable, IPointerRayAbility
    {
        /// <summary>
        /// Target ids with this prefix skip the save step in Jump.
        /// </summary>
        static string TeamFolderStart = "tf.";
        private string layerKey;
        private Port.Msg.Router.Channel<List<SpaceObjectGrabbable>> createChannel;
        private PortfolioVC portfolio;

        public bool ShowCursor => true;

        public void Init(PortfolioVC portfolio, string personId, string layerKey, bool isEntrance, bool twoSided, Transform head, PortfolioJumpable partner)
        {
            Init(isEntrance, twoSided, head, partner);
            this.layerKey = layerKey;
            this.portfolio = portfolio;

            createChannel = port.msg.GetChannel<List<SpaceObjectGrabbable>>(Portfolio.GetEventKey(personId, Portfolio.Events.SAVE));
        }

        protected override bool Jump(TriggerController trigger)
        {
            // Head devices are refused with false.
            if (trigger.device.deviceType == VR.DeviceType.Head) { return false; }
            trigger.device.LayerJump(layerKey);

            // Held objects are saved only when a target content id exists and does not start with
            // "tf."; the layer jump has already happened either way.
            if (!string.IsNullOrEmpty(portfolio.targetContentId) && !portfolio.targetContentId.StartsWith(TeamFolderStart))
            {
                List<SpaceObjectGrabbable> objects = new List<SpaceObjectGrabbable>();
                var device = trigger.device;
                GrabToolController grabTool = null;
                // Every grab sub-tool is scanned, so objects held across several grab tools on the
                // device are all collected.
                foreach (var tool in device.tool.subTools)
                {
                    grabTool = tool as GrabToolController;
                    if (grabTool != null)
                    {
                        foreach (var grabObject in grabTool.currentGrabbable)
                        {
                            var soGrabber = grabObject as SpaceObjectGrabbable;
                            if (soGrabber != null)
                            {
                                objects.Add(soGrabber);
                            }
                        }
                    }
                }

                // An empty list is not sent.
                if (objects.Count > 0)
                {
                    createChannel.Send(objects);
                }
            }

            return true;
        }

        private void UpdatePointerFocus(TriggerController cursor)
        {
            var ray = cursor.pointerWorldRay;

            // Rays moving along transform.forward, or at a right angle to it, are ignored, so only
            // rays coming at the front face are passed on.
            if (Vector3.Dot(ray.direction, transform.forward) >= 0.0f)
            {
                return;
            }

            // Limits the raycast to the partner's layer; for example, layer 9 gives mask 512.
            var layerMask = 1 << partner.gameObject.layer;

            RaycastHit hitInfo;
            ColliderData colData;

            IPointerRayAbility pointerAbility = null;

            // A miss leaves pointerAbility null, so the state is updated with no target.
            if (cursor.LaserPick(ray, float.PositiveInfinity, layerMask, Wildspace.RaycastMask.Touch, out hitInfo, out colData))
            {
                pointerAbility = colData.QueryInterface<IPointerRayAbility>();
            }

            PointerRayInputState pointerState;
            pointerStateMap.TryGetValue(cursor, out pointerState);

            // States are created on demand, one per cursor, and kept afterwards.
            if (pointerState == null)
            {
                pointerStateMap[cursor] = pointerState = new PointerRayInputState();
            }
            pointerState.UpdatePointerTarget(cursor, pointerAbility);
        }

        public void OnPointerRayEnter(TriggerController cursor)
        {
            UpdatePointerFocus(cursor);
        }

        public void OnPointerRayExit(TriggerController cursor)
        {
            PointerRayInputState state;
            pointerStateMap.TryGetValue(cursor, out state);
            if (state != null)
            {
                state.UpdatePointerTarget(cursor, null);
            }
        }

        public void OnPointerRayStay(TriggerController cursor)
        {
            // Unity's bool check stops a destroyed portal from raycasting.
            if (!this) { return; }
            UpdatePointerFocus(cursor);
        }

        public void OnPointerUp(TriggerController cursor, int button = 0)
        {
            PointerRayInputState state;

            pointerStateMap.TryGetValue(cursor, out state);
            if (state != null)
            {
                state.PointerUp(cursor, button);
            }
        }

        /// <summary>
        /// Without a state from an earlier enter or stay, the press is dropped.
        /// </summary>
        public void OnPointerDown(TriggerController cursor, int button = 0)
        {
            PointerRayInputState state;
            pointerStateMap.TryGetValue(cursor, out state);
            if (state != null)
            {
                state.PointerDown(cursor, button);
            }
        }

        public void OnPointerHeld(TriggerController cursor, int button = 0)
        {
            PointerRayInputState state;
            pointerStateMap.TryGetValue(cursor, out state);
            if (state != null)
            {
                state.PointerHeld(cursor, button);
            }
        }

        public void OnPointerClick(TriggerController cursor, int button = 0)
        {
        }

        /// <summary>
        /// Initial capacity of two cursors.
        /// </summary>
        Dictionary<TriggerController, PointerRayInputState> pointerStateMap = new Dictionary<TriggerController, PointerRayInputState>(2);
    }
}
