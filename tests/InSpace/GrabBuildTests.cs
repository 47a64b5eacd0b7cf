using System;
using System.Linq;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Xunit;
using Object = UnityEngine.Object;
using Transform = UnityEngine.Transform;

namespace Tests.InSpace
{
    // Grab, move and two-handed scale and massing cubes on the grid in a space entered from the start, with the
    // hands of a VR user; axis lock, throwing (with a headset's tracked hand), face editing and array copies are in ToolEditTests.
    [Collection("StandIn")]
    public class GrabBuildTests : IDisposable
    {
        readonly Running run;
        readonly Xunit.Abstractions.ITestOutputHelper output;
        public GrabBuildTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output) { this.output = output; run = new Running(si, output); }
        public void Dispose() { InputState.Reset(); run.Dispose(); }

        /// <summary>
        /// The eight corners of a cube of side s with one corner at the origin. Bit 0 of the index
        /// sets x, bit 1 sets y and bit 2 sets z, so with s = 0.2 corner 5 (binary 101) is (0.2, 0,
        /// 0.2) and corner 7 is (0.2, 0.2, 0.2).
        /// </summary>
        static Corners Box(float s)
        {
            var c = new Corners();
            for (var i = 0; i < 8; i++) c.Points[i] = new Vec3((i & 1) != 0 ? s : 0, (i & 2) != 0 ? s : 0, (i & 4) != 0 ? s : 0);
            return c;
        }

        /// <summary>
        /// a cube update of side size, its origin corner placed at the given position
        /// </summary>
        static CubeUpdate Cube(float size, Vec3 at) { var u = new CubeUpdate(); u.vertices.Set(Box(size)); u.position.Set(at); return u; }

        // A hand as its device drives it: the code grabs only with a hand (there is no mouse grab on the desktop, where the
        // hands are offline and stay where they are put, and a headset can't be had here). The test moves the hand, reports
        // the contact of its cursor with a collider as the cursor's Triggerable does (ws_te_<cursor>, from the physics
        // engine's OnTriggerEnter), and presses the trigger as XRInputDevice does (ws_input_<hand>).
        sealed class Hand
        {
            public readonly DeviceController device;
            readonly Api port;
            public Hand(Api port, DeviceController device) { this.port = port; this.device = device; }
            public CursorController cursor => device.tool.rootCursor;
            // what the cursor's Triggerable sends when the physics engine reports its contact with the collider
            public void Touch(Collider c)
            {
                // one message per ability the collider has in focus, on the route named by this
                // hand's cursor id
                foreach (var a in Triggerable.GetFocus(c)) port.msg.Send<IAbility, Triggerable>("ws_te_" + cursor.id, a, null);
                // a frame passes so the grab tool takes the focus before the trigger is pressed
                Player.Frames(1);
            }
            public void Trigger(InputEvent.Action a, float value = 1f)
                => port.msg.Send<InputEvent, VR.DeviceType>(device.InputRoute, new Axis1InputEvent(InputEvent.Source.Trigger, a, value), device.deviceType);
            public void MoveBy(Vector3 world, int steps)
            {
                // the offset is split evenly, so 0.03 over 10 steps moves 0.003 a frame; the
                // trigger is reported held each frame so the grab is kept while moving
                for (var i = 0; i < steps; i++) { device.transform.position += world / steps; Trigger(InputEvent.Action.HeldDown); Player.Frames(1); }
            }
        }

        // A massing cube of bob's, grabbed with the hand and moved, then taken with the other hand too and grown by
        // drawing the hands apart: the new place and size reach the server and bob
        [Fact]
        public void ACubeGrabbedMovedAndGrownReachesTheOtherClient()
        {
            Content cube = null;
            var ws = run.StartInASpace(r => cube = r.Make(Cube(0.2f, new Vec3(0, 0.8f, 0)), "Block"));
            var player = run.controller.playerController;
            Assert.True(Running.Frames(() => ws.FindObject(cube.id) is CubitVC, 10), "no cube view");
            var vc = (CubitVC)ws.FindObject(cube.id);
            // the first enabled collider is the one the hand is put in and touches
            var collider = vc.GetComponents<Collider>().First(c => c.enabled);
            var hand = new Hand(run.port, player.hands.hand1);
            var grab = hand.device.tool.GetComponentInChildren<GrabToolController>();
            // the hand goes to the collider's centre so its cursor is inside it
            hand.device.transform.position = collider.bounds.center;
            hand.Touch(collider);
            Assert.True(grab.hasFocus, "the hand's touch does not reach the grab tool");
            hand.Trigger(InputEvent.Action.Down);
            // a frame for the press to take the cube before the grab is checked
            Player.Frames(1);
            Assert.Single(grab.currentGrabbable);
            var start = vc.transform.position;
            hand.MoveBy(new Vector3(0.03f, 0, 0), 10);
            output.WriteLine("moved " + start + " -> " + vc.transform.position);
            // the hand went 0.03 along x, and the cube need only follow it past 0.01
            Assert.True(vc.transform.position.x > start.x + 0.01f, "the cube did not move");
            // the other hand takes it too and the hands are drawn apart: it grows
            var second = new Hand(run.port, player.hands.hand2);
            var scale = vc.transform.localScale.x;
            second.device.transform.position = hand.device.transform.position + new Vector3(0, 0.005f, 0); // a hand beside the first
            second.Touch(collider);
            second.Trigger(InputEvent.Action.Down);
            Player.Frames(1);
            // the second hand rises 0.01 a frame for 10 frames and ends about 0.105 above the
            // first; both triggers are reported held every frame so neither hand lets go
            for (var i = 0; i < 10; i++) { second.device.transform.position += new Vector3(0, 0.01f, 0); second.Trigger(InputEvent.Action.HeldDown); hand.Trigger(InputEvent.Action.HeldDown); Player.Frames(1); }
            second.Trigger(InputEvent.Action.Up, 0f);
            hand.Trigger(InputEvent.Action.Up, 0f);
            // three frames for the release to finish the change and send it
            Player.Frames(3);
            output.WriteLine("scaled " + scale + " -> " + vc.transform.localScale.x);
            Assert.True(vc.transform.localScale.x > scale * 1.5f, "the cube did not grow");
            // the content's position is compared with the view's local position, not its world
            // one, and both values must agree within 1e-3
            var local = vc.transform.localPosition; var size = vc.transform.localScale.x;
            Assert.True(run.Both(() => run.other.api.FindContent(cube.id) is Content3d c && Math.Abs(c.position.X - local.x) < 1e-3f && Math.Abs(c.scale.X - size) < 1e-3f),
                "bob does not see the cube moved and grown: " + (run.other.api.FindContent(cube.id) as Content3d)?.position + " " + (run.other.api.FindContent(cube.id) as Content3d)?.scale + " here " + local + " " + size);
        }

        // Massing: the massing tool on the tool hand, both triggers held and the hands drawn apart make a cube between
        // them, snapped to the grid; letting go leaves it in the space, on the server and with bob
        [Fact]
        public void TwoHandsDrawAMassingCubeThatReachesTheOtherClient()
        {
            Content block = null;
            // the block sits at x = -1, away from where the hands draw, and is told apart from the
            // new cube by its id
            var ws = run.StartInASpace(r => block = r.Make(Cube(0.2f, new Vec3(-1f, 0.8f, 0)), "Block"));
            Assert.True(Running.Frames(() => ws.FindObject(block.id) is CubitVC, 10), "the space did not load"); // the user sees it loaded
            var player = run.controller.playerController;
            // the massing tool goes on Hand2, so hand2 is the tool hand and hand1 the other
            player.toolManager.SelectToolHead(Tool.Type.MASSIT, VR.DeviceType.Hand2);
            Player.Frames(2);
            var toolHand = new Hand(run.port, player.hands.hand2);
            var other = new Hand(run.port, player.hands.hand1);
            var massit = toolHand.device.tool.GetComponentInChildren<MassitToolController>();
            Assert.NotNull(massit);
            // positions are given in the room's frame (the hand's parent) and turned into world
            // ones
            var room = toolHand.device.transform.parent;
            // the grid at 10 cm, as the massing tool's settings panel sets it (the player's "UGRS" controller)
            Assert.True(run.controller.TryGetInterface<IGrabSettingsController>("UGRS", out var settings));
            settings.gridSnapping.Value = 1;
            toolHand.device.transform.position = room.TransformPoint(new Vector3(0.13f, 1.04f, 0.33f));
            other.device.transform.position = room.TransformPoint(new Vector3(0.01f, 0.92f, 0.21f));
            // the cube views counted before, so a new one shows as an increase
            var before = Object.FindObjectsOfType<CubitVC>().Length;
            // the other hand's trigger goes down a frame before the tool hand's; the tool hand's
            // trigger alone makes no cube (OneTriggerInTheAirMakesNoCube)
            other.Trigger(InputEvent.Action.Down);
            Player.Frames(1);
            toolHand.Trigger(InputEvent.Action.Down);
            Player.Frames(1);
            Assert.Equal(Massit.Mode.MASSING, (Massit.Mode)((MassitToolSerializer)massit.serializer).mode);
            for (var i = 0; i < 5; i++)
            {
                // five steps of 0.02 on each axis take the tool hand 0.1 further along each, from
                // (0.13, 1.04, 0.33) to (0.23, 1.14, 0.43) in the room
                toolHand.device.transform.position += room.TransformVector(new Vector3(0.02f, 0.02f, 0.02f));
                toolHand.Trigger(InputEvent.Action.HeldDown); other.Trigger(InputEvent.Action.HeldDown);
                Player.Frames(1);
            }
            // held a moment, as a hand does: the cube being drawn is with bob already
            Assert.True(Running.Frames(() => { toolHand.Trigger(InputEvent.Action.HeldDown); other.Trigger(InputEvent.Action.HeldDown); run.other.api.Update();
                return Object.FindObjectsOfType<CubitVC>().Any(v => v.content.id != block.id && run.other.api.FindContent(v.content.id) != null); }, 10), "bob does not see the cube being drawn");
            toolHand.Trigger(InputEvent.Action.Up, 0f);
            other.Trigger(InputEvent.Action.Up, 0f);
            Player.Frames(3);
            Assert.NotEqual(Massit.Mode.MASSING, (Massit.Mode)((MassitToolSerializer)massit.serializer).mode);
            Assert.True(Running.Frames(() => Object.FindObjectsOfType<CubitVC>().Length > before, 5), "no cube in the space");
            var made = Object.FindObjectsOfType<CubitVC>().Select(v => v.content).First(c => c.id != block.id);
            output.WriteLine("made " + made.id + " at " + made.position + " scale " + made.scale);
            // position is taken as the cube's centre, so position minus half the scale is its
            // lowest corner; each corner value and each size must be a whole number of tenths,
            // e.g. 0.3 * 10 = 3.0
            foreach (var corner in new[] { made.position.X - made.scale.X / 2, made.position.Y - made.scale.Y / 2, made.position.Z - made.scale.Z / 2, made.scale.X, made.scale.Y, made.scale.Z })
                Assert.True(Math.Abs(corner * 10 - Math.Round(corner * 10)) < 1e-3, "not on the 10 cm grid: " + corner); // corner and size on the grid
            Assert.True(run.Both(() => run.other.api.FindContent(made.id) is Cube c && Math.Abs(c.scale.X - made.scale.X) < 1e-3f), "bob does not see the cube: " + run.other.api.FindContent(made.id)?.GetType().Name + " " + (run.other.api.FindContent(made.id) as Content3d)?.scale);
        }

        // 3, the mistake its code checks for: a cube that bob locked in place is not taken by the hand (Grab: isLocked)
        [Fact]
        public void ACubeLockedInPlaceIsNotGrabbed()
        {
            Content cube = null;
            // transformLocked on the update is what marks this cube locked in place
            var ws = run.StartInASpace(r => { var u = Cube(0.2f, new Vec3(0, 0.8f, 0)); u.transformLocked = true; cube = r.Make(u, "Fixed Block"); });
            Assert.True(Running.Frames(() => ws.FindObject(cube.id) is CubitVC, 10), "no cube view");
            var vc = (CubitVC)ws.FindObject(cube.id);
            var collider = vc.GetComponents<Collider>().First(c => c.enabled);
            var hand = new Hand(run.port, run.controller.playerController.hands.hand1);
            var grab = hand.device.tool.GetComponentInChildren<GrabToolController>();
            hand.device.transform.position = collider.bounds.center;
            hand.Touch(collider);
            hand.Trigger(InputEvent.Action.Down);
            Player.Frames(1);
            // the press with the hand inside the collider takes nothing
            Assert.Empty(grab.currentGrabbable);
            var start = vc.transform.position;
            hand.MoveBy(new Vector3(0.03f, 0, 0), 5);
            hand.Trigger(InputEvent.Action.Up, 0f);
            Player.Frames(2);
            // after the hand moves 0.03 along x and lets go, the cube is exactly where it was
            Assert.Equal(start, vc.transform.position);
        }

        // 5, the mistake its code checks for: the massing hand's trigger alone, in the air, with the other hand's empty, makes no cube
        [Fact]
        public void OneTriggerInTheAirMakesNoCube()
        {
            // a space with no content, so any cube view found at the end was made here
            var ws = run.StartInASpace();
            var player = run.controller.playerController;
            player.toolManager.SelectToolHead(Tool.Type.MASSIT, VR.DeviceType.Hand2);
            Player.Frames(2);
            var toolHand = new Hand(run.port, player.hands.hand2);
            var massit = toolHand.device.tool.GetComponentInChildren<MassitToolController>();
            toolHand.device.transform.position = toolHand.device.transform.parent.TransformPoint(new Vector3(0.1f, 1f, 0.3f));
            toolHand.Trigger(InputEvent.Action.Down);
            Player.Frames(1);
            // one trigger alone does not start massing
            Assert.NotEqual(Massit.Mode.MASSING, (Massit.Mode)((MassitToolSerializer)massit.serializer).mode);
            toolHand.MoveBy(new Vector3(0.05f, 0.05f, 0.05f), 5);
            toolHand.Trigger(InputEvent.Action.Up, 0f);
            Player.Frames(5);
            Assert.Empty(Object.FindObjectsOfType<CubitVC>());
        }
    }
}
