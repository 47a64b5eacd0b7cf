using System;
using System.Linq;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR;
using Wild;
using Xunit;

namespace Tests.InSpace
{
    // The hand's pointer, axis lock while moving and throwing, face editing and array copies with the massing tool
    // and ungrouping, in a space entered from the start, with the hands of a VR user as Running drives
    // them (the pointer and the throw with a headset's tracked hand).
    [Collection("StandIn")]
    public class ToolEditTests : IDisposable
    {
        readonly Running run;
        readonly Xunit.Abstractions.ITestOutputHelper output;
        public ToolEditTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output) { this.output = output; run = new Running(si, output); }
        public void Dispose() { InputState.Reset(); run.Dispose(); }

        DeviceController hand => run.controller.playerController.hands.hand2;

        // the hand's pointer ray on a web page in the space, with a headset on (its tracked controller aimed, its trigger
        //    pulled): the trigger presses the page's mouse button where the ray meets it, and lets go. Pulled while the ray
        //    meets nothing, the trigger presses nothing.
        [Fact]
        public void ThePointerClicksAWebPageInTheSpace()
        {
            var right = Running.Headset().right;
            Content page = null;
            var ws = run.StartInASpace(r => { var u = new BrowserUpdate(); u.url.Set(r.si.url + "/standin/health"); u.xres.Set(800); u.yres.Set(600); page = r.Make(u, "Plan page"); });
            Assert.True(Running.Frames(() => ws.FindObject(page.id) != null), "the page is not in the space");
            var view = ws.FindObject(page.id);
            var mouse = (ZenFulcrum.EmbeddedBrowser.IBrowserUI)view.GetComponentInChildren<ZenFulcrum.EmbeddedBrowser.Browser>().UIHandler;
            var box = view.GetComponentInChildren<BoxCollider>();
            var at = view.transform.position + new Vector3(0.02f, 0.12f, 0.4f); // the hand before the page, clear of the table (a touch of its grab ray stops the pointer ray: TriggerController.UpdateRaycastFocus)
            void Aim(Vector3 towards) // the controller's pose (in the room's space), turned until its cursor's ray goes towards
            {
                var turn = Quaternion.LookRotation(towards);
                for (var i = 0; i < 2; i++, turn = Quaternion.FromToRotation(hand.tool.rootCursor.pointerWorldRay.direction, towards) * turn)
                {
                    XRRuntime.SetFeatureValue(right, CommonUsages.devicePosition, hand.room.transform.InverseTransformPoint(at));
                    XRRuntime.SetFeatureValue(right, CommonUsages.deviceRotation, Quaternion.Inverse(hand.room.transform.rotation) * turn);
                    Player.Frames(4);
                }
            }
            void Pull(bool on) { XRRuntime.SetFeatureValue(right, CommonUsages.trigger, on ? 1f : 0f); Player.Frames(2); }

            Aim(Vector3.forward); // away from the page
            Pull(true);
            Assert.Equal(0, (int)mouse.MouseButtons);
            Pull(false);

            Aim(view.transform.TransformPoint(new Vector3(0.3f, 0.25f, 0)) - at); // at the page's upper left, as the hand sees it
            Assert.True(box.Raycast(hand.tool.rootCursor.pointerWorldRay, out var hit, 1f), "the hand does not point at the page");
            var spot = box.transform.InverseTransformPoint(hit.point); // seen from before its +z face, the page's left is its +x
            Pull(true);
            Assert.Equal(ZenFulcrum.EmbeddedBrowser.MouseButton.Left, mouse.MouseButtons);
            var seen = new Vector2(0.5f - spot.x / box.size.x, 0.5f + spot.y / box.size.y); // the page's mouse: (0, 0) at its lower left
            Assert.True((mouse.MousePosition - seen).magnitude < 0.01f, "pressed at " + mouse.MousePosition + ", not where the ray meets the page " + seen);
            Pull(false);
            Assert.Equal(0, (int)mouse.MouseButtons);
        }

        // axis lock: a cube held by the tool hand and moved on a slant follows the hand; the other (empty) hand's trigger
        //    held a moment locks the move to one axis: the cube goes on along the hand's main direction only, on the line
        //    through where it was taken, and that place reaches the server. The holding hand's own trigger locks nothing,
        //    nor do brief presses.
        [Fact]
        public void AnAxisLockedMoveReachesTheServer()
        {
            Content cube = null;
            var ws = run.StartInASpace(r => { var u = new CubeUpdate(); u.position.Set(new Vec3(0, 0.8f, 0)); cube = r.Make(u, "Block"); });
            Assert.True(Running.Frames(() => ws.FindObject(cube.id) is CubitVC), "no cube view");
            var vc = ws.FindObject(cube.id).transform;
            var axis = run.controller.playerController.axis;
            var other = run.controller.playerController.hands.hand1;
            void Other(InputEvent.Action a) => run.port.msg.Send<InputEvent, VR.DeviceType>(other.InputRoute, new Axis1InputEvent(InputEvent.Source.Trigger, a, a == InputEvent.Action.Up ? 0f : 1f), other.deviceType);
            void Move(bool both) { for (var i = 0; i < 20; i++) { hand.transform.position += new Vector3(0.003f, 0.0015f, 0); run.Trigger(InputEvent.Action.HeldDown); if (both) Other(InputEvent.Action.HeldDown); } }

            hand.transform.position = vc.position;
            run.Touch(ws.FindObject(cube.id));
            run.Trigger(InputEvent.Action.Down);
            Move(false);
            var free = vc.localPosition;
            Assert.False(axis.constraintsOn);
            Assert.True(free.y > 0.85f && free.x > 0.3f, "the held cube does not follow the hand: " + free);
            for (var press = 0; press < 2; press++) // pressed briefly, again and again: each press's hold is counted anew
            {
                Other(InputEvent.Action.Down);
                for (var i = 0; i < 8; i++) { Other(InputEvent.Action.HeldDown); Assert.False(axis.constraintsOn, "brief presses lock the move"); }
                Other(InputEvent.Action.Up);
            }

            Other(InputEvent.Action.Down);
            Move(true);
            Assert.True(axis.constraintsOn);
            var locked = vc.localPosition;
            output.WriteLine("free " + free + " locked " + locked);
            Assert.True(locked.x > free.x + 0.2f, "the cube does not go on along x");
            Assert.Equal(0.8f, locked.y, 3);
            Assert.True(Running.Frames(() => run.Served(cube.id) is Content3d c && Math.Abs(c.position.X - locked.x) < 1e-3f && Math.Abs(c.position.Y - 0.8f) < 1e-3f, 10f),
                "the server does not have the locked move: " + (run.Served(cube.id) as Content3d)?.position);
            Other(InputEvent.Action.Up);
            Player.Frames(1);
            Assert.False(axis.constraintsOn);
            run.Trigger(InputEvent.Action.Up);
        }

        // throwing: with a headset on (XR Management starts it, the hands are its tracked controllers), a cube held by the
        //    tool hand and let go while the hand swings flies on the way it was carried, its places reaching the server, and is
        //    deleted when the throw ends (a throw deletes: SpaceObjectGrabbable.StartThrow). Let go once the hand has slowed
        //    (only the last 0.07 s of its speed counts), it is put down where it is and stays.
        [Fact]
        public void ACubeThrownFliesOnAndIsDeleted()
        {
            var right = Running.Headset().right;
            Content cube = null;
            var ws = run.StartInASpace(r => { var u = new CubeUpdate(); u.position.Set(new Vec3(0, 0.8f, 0)); cube = r.Make(u, "Block"); });
            Assert.Equal(PlayerController.Presence.VR, WildspaceController.presence);
            Assert.True(Running.Frames(() => ws.FindObject(cube.id) is CubitVC), "no cube view");
            var vc = ws.FindObject(cube.id);
            var at = hand.room.transform.InverseTransformPoint(vc.transform.position); // the controller's pose, in the room's space
            void Track(Vector3 v, int frames) { for (var i = 0; i < frames; i++) { at += v / 60f; XRRuntime.SetFeatureValue(right, CommonUsages.devicePosition, at); XRRuntime.SetFeatureValue(right, CommonUsages.deviceVelocity, v); Player.Frame(); } }
            void Hold(bool on) { XRRuntime.SetFeatureValue(right, CommonUsages.trigger, on ? 1f : 0f); Player.Frames(2); }
            Vector3 Served() => PortSdk.PortVec(((Content3d)run.Served(cube.id)).position);

            Track(Vector3.zero, 2);
            // the tool hand's controller shows the tool's trackpad buttons; the start threw nothing
            Assert.True(ws.playerVC.hands.hand2.tool.ui2?.ButtonLayouts.Any(l => l.gameObject.activeSelf) == true, "the tool hand shows no trackpad buttons");
            Assert.False(run.Logged("Exception: "), "the VR start threw");
            run.Touch(vc);
            var start = vc.transform.localPosition;
            Hold(true);
            Track(new Vector3(0, 0, 3f), 6);
            Track(new Vector3(0, 0, 0.5f), 6);
            Hold(false);
            var put = vc.transform.localPosition;
            Player.Frames(10);
            Assert.Equal(put, vc.transform.localPosition);
            Assert.True(Running.Frames(() => (Served() - put).magnitude < 1e-3f, 10f), "the server does not have the cube put down: " + Served() + " here " + put);

            Hold(true);
            Track(new Vector3(0, 0, 3f), 6);
            var carry = vc.transform.localPosition - put;
            Hold(false);
            Assert.True(Running.Frames(() => Vector3.Dot(Served() - put, carry) > 2 * carry.sqrMagnitude, 10f), "the server does not have the cube flying on: " + Served() + " let go at " + (put + carry));
            Assert.True(Running.Frames(() => run.Served(cube.id).parentid.StartsWith("*") && ws.FindObject(cube.id) == null, 10f), "the thrown cube is not deleted");
            output.WriteLine("carried " + start + " -> " + put + " -> " + (put + carry));
        }

        // the massing tool with a headset: Ma chosen on the tool belt (quick access, the hand's trigger on its item), both
        //      controllers' triggers held and the hands drawn apart mass a cube that reaches the server; Mts chosen the same way
        //      after it, the hand pointing at one cube's face and then clicking again measures the gap to the other; the tool
        //      changes again. Nothing throws.
        [Fact]
        public void MassesACubeAndThenMeasuresWithAHeadset()
        {
            var (_, left, right) = Running.Headset();
            Content west = null, east = null;
            var ws = run.StartInASpace(r =>
            {
                var a = new CubeUpdate(); a.position.Set(new Vec3(4, 0.5f, 0)); a.scale.Set(new Vec3(1, 1, 1)); west = r.Make(a, "West");
                var b = new CubeUpdate(); b.position.Set(new Vec3(7.5f, 0.5f, 0)); b.scale.Set(new Vec3(1, 1, 1)); east = r.Make(b, "East");
            });
            Assert.True(Running.Frames(() => ws.FindObject(west.id) is CubitVC && ws.FindObject(east.id) is CubitVC), "the cubes have no views");
            var room = hand.room.transform;
            void Pose(InputDevice d, Vector3 at, Vector3 look) { XRRuntime.SetFeatureValue(d, CommonUsages.devicePosition, room.InverseTransformPoint(at)); XRRuntime.SetFeatureValue(d, CommonUsages.deviceRotation, Quaternion.LookRotation(room.InverseTransformDirection(look))); }
            void Hold(InputDevice d, bool on) { XRRuntime.SetFeatureValue(d, CommonUsages.trigger, on ? 1f : 0f); Player.Frames(2); }
            Distance[] Distances() => run.port.FindContent(run.spaceId).children.OfType<Distance>().ToArray();
            Content3d[] Cubes() => run.port.FindContent(run.spaceId).children.OfType<Cube>().Where(c => c.id != west.id && c.id != east.id).ToArray();

            run.Choose("Ma", Tool.Type.MASSIT, right);
            var start = room.TransformPoint(new Vector3(0.1f, 1f, 0.3f));
            Pose(left, start - new Vector3(0.1f, 0.1f, 0.1f), Vector3.forward);
            Pose(right, start, Vector3.forward);
            Player.Frames(2);
            Hold(left, true);
            Hold(right, true);
            for (var i = 1; i <= 5; i++) { Pose(right, start + i * new Vector3(0.03f, 0.03f, 0.03f), Vector3.forward); Player.Frames(1); }
            Hold(right, false);
            Hold(left, false);
            Assert.True(Running.Frames(() => Cubes().Length == 1 && run.Served(Cubes()[0].id) is Cube), "no cube was massed");
            output.WriteLine("massed " + Cubes()[0].position + " " + Cubes()[0].scale);

            run.Choose("Mts", Tool.Type.MEASURE, right);
            var w = ws.FindObject(west.id).transform.position; var e = ws.FindObject(east.id).transform.position;
            Pose(right, (w + e) / 2, w - e); // between the cubes, pointing at west's face
            Player.Frames(2);
            Hold(right, true); Hold(right, false);
            Assert.True(Running.Frames(() => Distances().Length == 1 && run.Served(Distances()[0].id) != null), "picking a face started no measurement");
            Hold(right, true); Hold(right, false);
            var d = Distances()[0];
            Assert.True(Running.Frames(() => run.Served(d.id) is Distance s && Mathf.Abs(s.length - 2.5f) < 1e-3f, 10f), "the measurement did not reach the server");
            run.Choose("Ma", Tool.Type.MASSIT, right); // and changed again
            Assert.False(run.Logged("Exception: "), "the tools threw");
        }

        // face editing with the massing tool: the hand touching a cube offers the edit button (context); pressed, the
        //    cube's faces are edited: the trigger takes the face the hand is at and drawing the hand out pulls it, the cube
        //    growing on that side only; the new size and place reach the server. Pressed while the hand holds the cube,
        //    the edit button starts nothing.
        [Fact]
        public void PullsACubesFaceOutAndTheServerHasIt()
        {
            Content cube = null;
            var ws = run.StartInASpace(r => { var u = new CubeUpdate(); u.position.Set(new Vec3(0, 0.8f, 0)); u.scale.Set(new Vec3(0.4f, 0.4f, 0.4f)); cube = r.Make(u, "Block"); });
            Assert.True(Running.Frames(() => ws.FindObject(cube.id) is CubitVC), "no cube view");
            var vc = ws.FindObject(cube.id);
            run.Select(Tool.Type.MASSIT);
            var massit = (MassitToolSerializer)hand.tool.GetComponentInChildren<MassitToolController>().serializer;
            Massit.Mode Mode() => (Massit.Mode)massit.mode;
            hand.transform.position = vc.transform.TransformPoint(new Vector3(0.4f, 0, 0)); // inside, by its +x face
            run.Touch(vc);

            run.Trigger(InputEvent.Action.Down); // held: the hand holds the cube
            run.Context();
            Assert.NotEqual(Massit.Mode.EDITING_FACES, Mode());
            run.Trigger(InputEvent.Action.Up);
            Player.Frames(2);

            run.Context();
            Assert.Equal(Massit.Mode.EDITING_FACES, Mode());
            Player.Frames(2);
            run.Trigger(InputEvent.Action.Down);
            Assert.Equal(Massit.Mode.DRAGGING_FACE, Mode());
            for (var i = 0; i < 10; i++) { hand.transform.position += vc.transform.parent.TransformVector(new Vector3(0.02f, 0, 0)); run.Trigger(InputEvent.Action.HeldDown); }
            run.Trigger(InputEvent.Action.Up);
            var local = vc.transform.localPosition; var size = vc.transform.localScale;
            output.WriteLine("edited " + local + " " + size);
            Assert.True(size.x > 0.55f && Math.Abs(size.y - 0.4f) < 1e-3f, "the face was not pulled: " + size);
            Assert.True(Running.Frames(() => run.Served(cube.id) is Content3d c && Math.Abs(c.scale.X - size.x) < 1e-3f && Math.Abs(c.position.X - local.x) < 1e-3f, 10f),
                "the server does not have the edited cube: " + (run.Served(cube.id) as Content3d)?.scale);
            run.Context(); // done
            Assert.NotEqual(Massit.Mode.EDITING_FACES, Mode());
        }

        // array copies with the massing tool: the copy button (context, the hand touching nothing) on, the trigger on a
        //    cube starts a copy that follows the hand; let go, the copy stays where it was drawn to, on the server too, and
        //    the cube stays put. A cube locked in place is not copied.
        [Fact]
        public void CopiesACubeWithTheArrayTool()
        {
            Content cube = null, fixedOne = null;
            var ws = run.StartInASpace(r =>
            {
                var u = new CubeUpdate(); u.position.Set(new Vec3(0, 0.8f, 0)); cube = r.Make(u, "Block");
                var l = new CubeUpdate(); l.position.Set(new Vec3(-2f, 0.8f, 0)); l.transformLocked.Set(true); fixedOne = r.Make(l, "Fixed");
            });
            Assert.True(Running.Frames(() => ws.FindObject(cube.id) is CubitVC && ws.FindObject(fixedOne.id) is CubitVC), "no cube views");
            run.Select(Tool.Type.MASSIT);
            run.Context(); // copy on
            Content3d[] Copies() => run.port.FindContent(run.spaceId).children.OfType<Cube>().Where(c => c.id != cube.id && c.id != fixedOne.id).ToArray();
            void CopyFrom(Component vc)
            {
                hand.transform.position = vc.transform.position;
                run.Touch(vc);
                run.Trigger(InputEvent.Action.Down);
                for (var i = 0; i < 10; i++) { hand.transform.position += vc.transform.parent.TransformVector(new Vector3(0.1f, 0, 0)); run.Trigger(InputEvent.Action.HeldDown); }
                run.Trigger(InputEvent.Action.Up);
                run.Touch(vc, false);
                Player.Frames(5);
            }

            CopyFrom(ws.FindObject(fixedOne.id));
            Assert.Empty(Copies());
            CopyFrom(ws.FindObject(cube.id));
            Assert.True(Running.Frames(() => Copies().Length == 1), "no copy");
            var copy = Copies()[0];
            output.WriteLine("copy at " + copy.position);
            Assert.True(copy.position.X > 0.9f, "the copy did not follow the hand: " + copy.position);
            Assert.True(Running.Frames(() => run.Served(copy.id) is Cube c && c.parentid == run.spaceId && Math.Abs(c.position.X - copy.position.X) < 1e-3f, 10f),
                "the server does not have the copy where it was drawn: " + (run.Served(copy.id) as Content3d)?.position);
            Assert.Equal(0f, ((Content3d)run.Served(cube.id)).position.X);
        }

        // ungrouping: the group tool's hand touching a cube of a group touches the group (the cube's collider is one
        //     body with the group's); picked with the trigger, the context button ungroups it: on the server the cubes are
        //     back in the space and the group is gone. A lone cube picked offers no ungrouping.
        [Fact]
        public void UngroupsAGroupTouchedThroughOneOfItsCubes()
        {
            Content g = null, a = null, b = null, lone = null;
            var ws = run.StartInASpace(r => { g = r.Make(new Group3dUpdate(), "Pair"); a = r.Make(new CubeUpdate(), "A", g.id); b = r.Make(new CubeUpdate(), "B", g.id); lone = r.Make(new CubeUpdate(), "Lone"); });
            Assert.True(Running.Frames(() => ws.FindObject(a.id) is CubitVC && ws.FindObject(b.id) is CubitVC && ws.FindObject(g.id) is GroupVC && ws.FindObject(lone.id) is CubitVC), "the views are not there");
            run.Select(Tool.Type.GROUP);

            void Pick(string id) { run.Touch(ws.FindObject(id)); run.Trigger(InputEvent.Action.Down); run.Trigger(InputEvent.Action.Up); run.Touch(ws.FindObject(id), false); run.Context(); }
            Pick(a.id);
            Assert.True(Running.Frames(() => run.Served(a.id)?.parentid == run.spaceId && run.Served(b.id)?.parentid == run.spaceId, 10f), "the cubes are not back in the space on the server");
            Assert.StartsWith("*", run.Served(g.id).parentid); // deleted (the server marks a deleted item's parent)

            Pick(lone.id);
            Player.Frames(5);
            Assert.Equal(run.spaceId, run.Served(lone.id).parentid);
        }
    }
}
