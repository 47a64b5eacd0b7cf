using System;
using System.Collections.Generic;
using System.Reflection;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR;
using Wild;
using Xunit;

namespace Tests.InSpace
{
    // Moving about a space, choosing tools and undoing, from the start, driven as a
    // desktop user drives them: keys through the stand-in's input, the messages the UI sends, and bob (another
    // client) sending what his program sends.
    [Collection("StandIn")]
    public class MovingToolsTests : IDisposable
    {
        readonly Running run;
        public MovingToolsTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output) { run = new Running(si, output); }
        public void Dispose() { InputState.Reset(); run.Dispose(); }

        /// <summary>
        /// The press and the release each get their own frames, so the program sees both edges. Two
        /// calls in a row make a double click.
        /// </summary>
        void Key(KeyCode key) { InputState.Press(key); Player.Frames(2); InputState.Release(key); Player.Frames(2); }

        // R takes the desktop user to the table (recenter); bob gathers her into the space (immersive, life size); the Y button goes back to the workshop
        [Fact]
        public void RecentersGathersIntoTheSpaceAndReturnsToTheWorkshop()
        {
            var view = run.StartInASpace().viewT;
            Assert.True(Running.Frames(() => !ScreenUI.mainMenuOverlayed), "the menu still covers the space");
            var player = run.controller.playerController;
            var room = player.room;
            var teleported = new List<(bool workshop, float scale)>();
            // Each teleport reports whether it lands in the workshop, and its scale.
            run.port.msg.Add<bool, float>("ws_ptel_", (w, s) => teleported.Add((w, s)));
            Assert.True(room.inWorkshop);

            Key(KeyCode.R);
            Assert.True(Running.Frames(() => teleported.Count > 0), "R did not bring the player to the table");
            Assert.True(teleported[0].workshop);

            // bob gathers ann to a spot in the space: she steps into it, at full size
            var gather = new PersonMovingSerializer { id = run.other.api.deviceid, targetId = run.spaceId };
            gather.currentTransform.position = new Vector3(2, 0, 3);
            gather.currentTransform.rotation = Quaternion.identity;
            gather.currentTransform.scale = Vector3.one;
            // Cleared so the checks below see only moves made after the gather.
            teleported.Clear();
            // Sent as bob's program sends it: a direct message carrying the serializer's JSON.
            run.other.api.DirectMessage(run.port.deviceid, "Pmo_gather", gather.SerializeToJson().ToJSON());
            Assert.True(Running.Frames(() => !room.inWorkshop), "bob's gather did not bring ann into the space");
            Assert.Equal(run.spaceId, room.currentParent.id);

            Assert.True(Running.Frames(() => teleported.Count > 0 && !teleported[^1].workshop), "the move into the space was not announced");
            // Kept so the workshop's view can later be compared with the view from inside.
            var inside = view.lossyScale.y;
            Assert.Equal(1f, room.localScale, 3); // at the size bob gathered her at

            // moving a person who was never picked up (no preview, no landing spot) is refused: the mover cancels
            player.peopleMover.Move(run.other.api.deviceid, "Pmo_move");
            Assert.True(run.Logged("Unable to find person: " + run.other.api.deviceid));

            // the Y button takes the desktop user from the space back to the workshop
            teleported.Clear();
            InputState.PressButton("Y"); Player.Frames(2); InputState.ReleaseButton("Y"); Player.Frames(2);
            Assert.True(Running.Frames(() => room.inWorkshop), "Y did not return to the workshop");
            Assert.True(Running.Frames(() => teleported.Count > 0 && teleported[^1].workshop));
            Assert.True(view.lossyScale.y < inside, "the workshop does not show the space smaller than its inside: " + view.lossyScale.y + " / " + inside);
        }

        // a TOOL item of the portfolio (here in quick access, opened by its message) grabbed by the hand chooses its tool head; quick access closes
        [Fact]
        public void APortfolioToolItemChoosesTheHandsToolHeadAndClosesQuickAccess()
        {
            run.StartInASpace();
            var player = run.controller.playerController;
            Assert.True(Running.Frames(() => player.room?.spaceId == run.spaceId), "the player is not in the space");
            var selected = new List<Tool.Type>();
            run.port.msg.Add<Tool.Type>("ws_ToolSelected", t => selected.Add(t));
            // hand2 is the tool hand; its tool starts idle.
            var body = (ToolBodyController)player.hands.hand2.tool;
            Assert.Equal(Tool.Type.IDLE, body.attachedToolType);
            run.port.msg.Send("ws_quickAccess");
            Player.Frames(2);
            Assert.True(QuickAccessOpen(player), "quick access did not open");
            // a tool item grabbed without the hand's cursor on it chooses nothing (Select wants the cursor that touches it)
            var hand = player.hands.hand2.tool;
            // Grabbed directly, without touching it first.
            var paint = FindItem("Pa");
            Assert.True(hand.grab.Grab(paint));
            hand.grab.Release(paint);
            Player.Frames(3);
            Assert.Equal(Tool.Type.IDLE, ((ToolBodyController)player.hands.hand2.tool).attachedToolType);

            // the hand touches the quick access's measure tool and grabs it
            var item = FindItem("Mts");
            Assert.IsType<PortfolioToolGrabbable>(item);
            run.Touch(item);
            run.Trigger(InputEvent.Action.Down);
            run.Trigger(InputEvent.Action.Up);
            Player.Frames(2);
            // Read again rather than reusing the earlier reference.
            body = (ToolBodyController)player.hands.hand2.tool;
            Assert.Equal(Tool.Type.MEASURE, body.attachedToolType);
            Assert.Contains(Tool.Type.MEASURE, selected);
            Assert.False(QuickAccessOpen(player), "choosing a tool did not close quick access");
        }

        /// <summary>
        /// Matches only TOOL items, by their non-public itemId. It returns the first match found,
        /// or null when there is none.
        /// </summary>
        internal static PortfolioItemGrabbable FindItem(string key)
        {
            foreach (var g in UnityEngine.Object.FindObjectsOfType<PortfolioItemGrabbable>())
                if (g.type == Portfolio.ItemType.TOOL && (string)typeof(PortfolioItemGrabbable).GetField("itemId", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(g) == key) return g;
            return null;
        }

        /// <summary>
        /// This reads a non-public property and throws if it is renamed.
        /// </summary>
        static bool QuickAccessOpen(PlayerController p)
            => (bool)typeof(QuickAccessController).GetProperty("open", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p.quickAccess);

        // a change registered for undo (as the tools register theirs) is undone and redone by the room's undo manager; bob sees each
        [Fact]
        public void UndoesAndRedoesAChangeThatBobSees()
        {
            Content prop = null;
            run.StartInASpace(r => prop = r.Make(new PropUpdate(), "Chair"));
            var player = run.controller.playerController;
            Assert.True(Running.Frames(() => player.room?.spaceId == run.spaceId), "the player is not in the space");
            var history = new List<(int undos, int redos)>();
            run.port.msg.Add<int, int>("ws_undoChange", (u, r) => history.Add((u, r)));

            ContentUpdate Named(string name) { var u = new PropUpdate(); u.id = prop.id; u.name.Set(name); return u; }
            // The change is applied first and only then registered, as the tools do. The action
            // holds the old name, then the new one.
            run.port.UpdateAtomicContent(Named("Table"), null);
            run.port.msg.Send("ws_undoAction", (UndoRedoAction)new ContentChangeAction(Named("Chair"), Named("Table"), Wildspace.Actions.TRANSFORMATION));
            // Each change reports the counts of steps that can be undone and redone.
            Assert.Equal((1, 0), history[^1]);
            // Bob's client is pumped on every frame so his copy can catch up.
            bool BobSees(string name) => Running.Frames(() => { run.other.Pump(50); return run.other.api.FindContent(prop.id)?.name == name; });
            Assert.True(BobSees("Table"), "the change did not reach bob");

            // the room's undo/redo (the hand's trackpad buttons call these; in a work space they refuse, see ToolHandController.OnUndoButtonDown)
            var undo = player.primaryRoom.undoRedoMgr;
            undo.Undo();
            Assert.Equal((0, 1), history[^1]);
            Assert.True(BobSees("Chair"), "the undo did not reach bob");
            // The last counts must stay at (0, 1).
            undo.Undo(); // nothing more to undo: no change
            Assert.Equal((0, 1), history[^1]);
            undo.Redo();
            Assert.Equal((1, 0), history[^1]);
            Assert.True(BobSees("Table"), "the redo did not reach bob");
        }

        // the tool hand's trackpad top held while the hand points down and ahead at the workshop's floor, then
        // let go: the player stands where it pointed
        [Fact]
        public void TeleportsWhereTheToolHandPointsAtTheFloor()
        {
            run.StartInASpace();
            var player = run.controller.playerController;
            var room = player.room;
            var teleported = new List<(bool workshop, float scale)>();
            run.port.msg.Add<bool, float>("ws_ptel_", (w, s) => teleported.Add((w, s)));
            var from = room.transform.position;
            var hand = player.hands.hand2.transform;
            // One metre above the room, pointing 45° down along the room's forward.
            hand.position = from + Vector3.up;
            hand.rotation = Quaternion.LookRotation(room.transform.forward - Vector3.up);
            Player.Frames(2);

            // The trackpad's top (y = 1).
            run.Pad(0f, 1f, 3);
            Assert.True(Running.Frames(() => teleported.Count > 0), "letting go of the teleport moved nothing");
            var moved = room.transform.position - from;
            // It must land between 0.3 and 1.5 m ahead, and stay level.
            Assert.InRange(Vector3.Dot(moved, room.transform.forward), 0.3f, 1.5f); // ahead, where the arc meets the floor
            Assert.Equal(0f, moved.y, 3);
            Assert.True(teleported[0].workshop);
        }

        // teleport with a headset: the tool hand's stick pushed ahead while the controller points ahead and down draws the
        // arc from the hand to the floor where it points; let go, the player stands there. Nothing throws.
        [Fact]
        public void TeleportsWithAHeadsetAlongTheArcDrawnFromTheHand()
        {
            var right = Running.Headset().right;
            var ws = run.StartInASpace();
            var player = run.controller.playerController;
            var hand = player.hands.hand2.transform;
            // Held one metre up and pointing 45° down, with the stick pushed ahead.
            XRRuntime.SetFeatureValue(right, CommonUsages.devicePosition, Vector3.up); // the controller's pose, in the room's space
            XRRuntime.SetFeatureValue(right, CommonUsages.deviceRotation, Quaternion.LookRotation(Vector3.forward - Vector3.up));
            XRRuntime.SetFeatureValue(right, CommonUsages.primary2DAxis, Vector2.up);
            Player.Frames(3);

            var line = ws.playerVC.hands.hand2.GetComponentInChildren<TeleportToolVC>()?.arc.line;
            Assert.True(line?.positionCount > 1, "no arc is drawn while aiming");
            var end = line.GetPosition(line.positionCount - 1);
            Assert.True((line.GetPosition(0) - hand.position).magnitude < 1e-3f, "the arc does not start at the hand: " + line.GetPosition(0) + ", the hand at " + hand.position);
            Assert.Equal(0f, end.y, 3); // on the floor
            Assert.True(Vector3.Dot(end - hand.position, hand.forward) > 0.5f, "the arc does not go where the hand points: " + end);

            // Releasing the stick carries out the teleport.
            XRRuntime.SetFeatureValue(right, CommonUsages.primary2DAxis, Vector2.zero);
            var head = player.head.transform;
            // Compared horizontally only: the head stays at its height above the floor.
            Assert.True(Running.Frames(() => Vector3.ProjectOnPlane(head.position - end, Vector3.up).magnitude < 0.01f, 5f), "the player is not where the arc ended: " + head.position);
            Assert.False(run.Logged("Exception: "), "teleporting threw");
        }

        // presentation mode with a headset: F2 shows the third-person camera; the right arrow held turns it, E (the Input
        // Manager's Depth) raises it; F2 again puts it away.
        [Fact]
        public void ThePresentationsThirdPersonCameraTurnsAndRisesWithTheKeys()
        {
            Running.Headset();
            run.StartInASpace();
            var third = run.controller.playerController.presentation.thirdPerson;
            var cam = third.GetComponentInChildren<UnityEngine.Camera>().transform;
            Key(KeyCode.F2);
            Assert.True(third.gameObject.activeInHierarchy, "F2 did not show the third-person camera");
            // Let the camera settle before taking the starting values.
            Player.Frames(30);
            var (yaw, height) = (cam.localEulerAngles.y, cam.localPosition.y);
            // Each key is held for 30 frames, one key after the other.
            foreach (var key in new[] { KeyCode.RightArrow, KeyCode.E }) { InputState.Press(key); Player.Frames(30); InputState.Release(key); }
            Player.Frames(30);
            // DeltaAngle wraps around, so a turn from 359° to 1° reads as 2°.
            Assert.InRange(Mathf.DeltaAngle(yaw, cam.localEulerAngles.y), 2f, 20f);
            Assert.InRange(cam.localPosition.y - height, 1f, 5f);
            Key(KeyCode.F2);
            Assert.False(third.gameObject.activeInHierarchy, "F2 again did not put the third-person camera away");
        }

        // the desktop's mouse teleport: the mouse rests in the window from the start, over the page; the page slides away
        // as the space is entered (26.2), so the event system tells the program it is in the 3D view, and it double-clicks the
        // floor ahead and to the right: the player stands where it clicked.
        // The head's desktop tool has its cursor: nothing is logged about a missing root cursor at the space's entry. Then
        // the mouse looks around.
        [Fact]
        public void TeleportsWhereTheMouseDoubleClicksTheFloorAndLooksAround()
        {
            // Set before the program starts, so the mouse is already in the window as the page
            // slides away.
            InputState.mousePosition = new Vector3(Screen.width * 0.7f, Screen.height * 0.2f); // in the window from the start, over the page
            var inView = new List<bool>();
            run.MakeSpace();
            run.Start();
            run.port.msg.Add<bool>("ws_mouseinview", inView.Add);
            run.SignIn(run.me.name, run.me.password);
            run.EnterTheSpace();
            Assert.True(Running.Frames(() => !ScreenUI.mainMenuOverlayed), "the menu still covers the space");
            Player.Frames(2);
            // Exactly one report, and it says "in view".
            Assert.Equal(new[] { true }, inView); // the page slid away from under it
            var player = run.controller.playerController;
            var room = player.room;
            var teleported = new List<(bool workshop, float scale)>();
            run.port.msg.Add<bool, float>("ws_ptel_", (w, s) => teleported.Add((w, s)));
            var from = room.transform.position;

            var aim = player.head.vrCamera.ScreenPointToRay(InputState.mousePosition);
            // This is where the mouse's ray meets the floor plane at y = 0. Only the horizontal
            // part of that reach is compared.
            new Plane(Vector3.up, Vector3.zero).Raycast(aim, out var d);
            var reach = Vector3.ProjectOnPlane(aim.direction * d, Vector3.up); // to where the mouse's ray meets the floor
            Key(KeyCode.Mouse0); Key(KeyCode.Mouse0);
            Assert.True(Running.Frames(() => teleported.Count > 0), "the double click moved nothing");
            var moved = room.transform.position - from;
            Assert.Equal(0f, moved.y, 3);
            // Within 2° of the ray's direction.
            Assert.InRange(Vector3.Angle(moved, reach), 0f, 2f); // towards where the mouse points
            // Between half of the ray's reach and 5% beyond it.
            Assert.InRange(moved.magnitude, reach.magnitude * 0.5f, reach.magnitude * 1.05f); // the arc from the eye lands a little short of the ray
            Assert.False(run.Logged("no root cursor"), "the desktop tool has no cursor");

            // the left button held over the view and the mouse drawn to the right turns the head to the right (the Input
            // Manager's mouse axes, KeyboardInputController's mouse movement, HeadMotor.Look)
            var head = player.head.transform;
            InputState.mousePosition = new Vector3(Screen.width * 0.2f, Screen.height * 0.2f); // clear of the screen's panels
            // 60 frames pass so the next press is not taken as a third click.
            Player.Frames(60); // past the double click's time
            var yaw = head.eulerAngles.y;
            InputState.Press(KeyCode.Mouse0);
            Player.Frames(2);
            // Twenty steps of 10 px: 200 px to the right in all.
            for (var i = 0; i < 20; i++) { InputState.mousePosition += new Vector3(10, 0); Player.Frames(1); }
            InputState.Release(KeyCode.Mouse0);
            Player.Frames(60);
            // A turn of between 5° and 90° to the right.
            Assert.InRange(Mathf.DeltaAngle(yaw, head.eulerAngles.y), 5f, 90f);
            Assert.False(run.Logged("Exception: "), "teleporting or looking threw");
        }
    }
}
