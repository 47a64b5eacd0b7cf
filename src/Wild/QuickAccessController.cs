/*
 * Drives the local player's quick access panel. It keeps a panel serializer (transform, open flag
 * and scroll contents) and a separate open-state bool, and publishes both through the player's
 * output. Init builds the scroll controller, links its data into the panel data, closes the panel
 * and publishes once, then subscribes to the tool-selected, teleport and central-menu messages,
 * each of which closes the panel; OnDestroy removes the same handlers. Toggle flips the open state
 * and places the panel in room space near a point in front of and below the head. Update
 * republishes the open state every frame.
 */
using Port;
using Port.Msg;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace Wild
{
    /// <summary>
    /// Owns the quick access panel.
    /// </summary>
    public class QuickAccessController : ControllerComponent
    {
        public float maxHandDistance = 1f;
        public Vector3 offsetPos = Vector3.zero;
        public Vector3 offsetRot = Vector3.zero;

        private QuickAccessSerializer data = new QuickAccessSerializer();
        private BoolSerializer dataOpen = new BoolSerializer();

        private QuickAccessScrollController scroll;

        private Transform currentHand;
        private const float handProximityThreshold = 0.15f;

        /// <summary>
        /// The getter reads dataOpen, while the setter keeps data.open and dataOpen.state in step.
        /// It returns early when data.open already matches, so the cursor and "ws_qa" messages go
        /// out only on a real change.
        /// </summary>
        private bool open
        {
            get
            {
                return dataOpen.state;
            }
            set
            {
                if (data.open == value) return;
                data.open = value;
                dataOpen.state = value;
                port.msg.Send("ws_CursorState",value ? Cursor.State.CanvasOpen : Cursor.State.CanvasClosed);
                port.msg.Send("ws_qa", value);
                // The scroll view is refreshed only on opening; closing just broadcasts.
                if (value)
                    scroll.Show();
            }
        }

        public override void Init(PlayerController pc)
        {
            base.Init(pc);
            // UpdateNetwork is handed to the scroll controller as its callback, so changes to the
            // scroll items republish the whole panel data.
            scroll = new QuickAccessScrollController(pc, UpdateNetwork);

            // The panel serializer holds the scroll controller's own serializer, so the scroll
            // items travel inside the panel data.
            data.scroll = scroll.quickData;
            scroll.Show();
            open = false;
            UpdateNetwork();

            port.msg.Add<Tool.Type>("ws_ToolSelected", OnPlayerToolSelected);
            port.msg.Add<bool, float>("ws_ptel_", OnPlayerTeleport);
            port.msg.Add("ws_cm", OnToggleCentralMenu);
        }

        private void OnDestroy()
        {
            port.msg.Remove<Tool.Type>("ws_ToolSelected", OnPlayerToolSelected);
            port.msg.Remove<bool, float>("ws_ptel_", OnPlayerTeleport);
            port.msg.Remove("ws_cm", OnToggleCentralMenu);
        }

        protected virtual void Update()
        {
            UpdateNetworkState();
        }

        private void UpdateNetwork()
        {
            // Nothing is published until the player output exists.
            if (playerOutput == null) return;
            playerOutput.UpdateData(data.Type(), data);
        }

        private void UpdateNetworkState()
        {
            if (playerOutput == null) return;
            // The open state is published under the panel's type name plus "_o_", a key separate
            // from the panel data, which lets the two be updated independently.
            playerOutput.UpdateData(data.Type() + "_o_", dataOpen);
        }

        private void OnPlayerToolSelected(Tool.Type type)
        {
            OnClose();
        }

        private void OnPlayerTeleport(bool inWorkshop, float size)
        {
            OnClose();
        }

        private void OnToggleCentralMenu()
        {
            OnClose();
        }

        private void OnClose()
        {
            open = false;
        }

        public void Toggle(Transform hand)
        {
            open = !open;
            currentHand = hand;

            // The panel takes the toggling hand's local scale.
            data.transform.scale = hand.localScale;
            // The target point is the head position plus the head's forward direction with its y
            // replaced by -0.65, scaled by 0.35 and by the head's world x scale. With the head
            // facing +z at scale 1, this gives 0.35 ahead and 0.2275 below the head.
            Vector3 handPosInt = player.head.transform.position + (new Vector3(player.head.transform.forward.x, -.65f, player.head.transform.forward.z) * 0.35f * player.head.transform.lossyScale.x);
            var handOneDist = Vector3.Distance(handPosInt, player.hands.hand1.transform.position);
            var handTwoDist = Vector3.Distance(handPosInt, player.hands.hand2.transform.position);
            // A hand wins only if it is within 0.15 of the target and strictly nearer than the
            // other hand. It then keeps its own local height plus offsetPos, but x and z come from
            // the target converted into room space. On a tie, or when both hands are far, the
            // target point itself is used.
            if (handOneDist < handProximityThreshold && handOneDist < handTwoDist)
            {
                Vector3 pos = player.hands.hand1.transform.localPosition + offsetPos;
                Vector3 localhandPosInt = player.room.transform.InverseTransformPoint(handPosInt);
                pos.x = localhandPosInt.x;
                pos.z = localhandPosInt.z;
                data.transform.position = pos;
            }
            else if (handTwoDist < handProximityThreshold && handTwoDist < handOneDist)
            {
                Vector3 pos = player.hands.hand2.transform.localPosition + offsetPos;
                Vector3 localhandPosInt = player.room.transform.InverseTransformPoint(handPosInt);
                pos.x = localhandPosInt.x;
                pos.z = localhandPosInt.z;
                data.transform.position = pos;
            }
            else 
                data.transform.position = player.room.transform.InverseTransformPoint(handPosInt);
            
            // The panel's forward axis points from its position toward the head's local position,
            // with world up as the up hint.
            data.transform.rotation = Quaternion.LookRotation(player.head.transform.localPosition - data.transform.position, Vector3.up);
            UpdateNetwork();
        }
    }
}
