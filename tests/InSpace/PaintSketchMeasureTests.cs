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
using Color = UnityEngine.Color;

namespace Tests.InSpace
{
    // Paint and materials, sketch and measure in a space entered from the start. The hand's
    // controller is what XRInputDevice sends on "ws_input_<device>"; a tool is chosen as the portfolio's tool item
    // chooses it (ToolControllerManager.SelectToolHead); the hand touching an object is what its Triggerable sends
    // when the physics engine reports the contact ("ws_te_<cursor>", Wildspace.Events.TriggerEnter).
    [Collection("StandIn")]
    public class PaintSketchMeasureTests : IDisposable
    {
        readonly Running run;
        readonly Xunit.Abstractions.ITestOutputHelper output;
        /// <summary>
        /// xunit gives every class in the "StandIn" collection the same StandIn and runs them one
        /// at a time, so each test makes its own Running over it and lets it go in Dispose.
        /// </summary>
        public PaintSketchMeasureTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output) { this.output = output; run = new Running(si, output); }
        public void Dispose() { InputState.Reset(); run.Dispose(); }

        const VR.DeviceType Hand = VR.DeviceType.Hand2;
        /// <summary>
        /// The tool hand, which Running's Trigger and Touch drive when no hand is given.
        /// </summary>
        DeviceController hand => run.controller.playerController.hands.hand2;

        /// <summary>
        /// A full pull: down, one held frame, then up, each followed by a frame in Running.Trigger.
        /// </summary>
        void Pull() { run.Trigger(InputEvent.Action.Down); run.Trigger(InputEvent.Action.HeldDown); run.Trigger(InputEvent.Action.Up); }

        /// <summary>
        /// Only red, green and blue are compared, each within 0.001, and alpha is not: 0.2 matches
        /// 0.2004 but not 0.202.
        /// </summary>
        static bool Same(Vec4 a, Color c) => Mathf.Abs(a.X - c.r) < 1e-3f && Mathf.Abs(a.Y - c.g) < 1e-3f && Mathf.Abs(a.Z - c.b) < 1e-3f;

        [Fact]
        public void PaintsACubeWithAChosenSwatchAndLeavesALockedOneAlone()
        {
            Content block = null, fixedOne = null, brick = null;
            var ws = run.StartInASpace(r =>
            {
                block = r.Make(new CubeUpdate(), "Block");
                // The lock is set before the cube is made, so the program gets it locked from the
                // first.
                var locked = new CubeUpdate(); locked.transformLocked.Set(true);
                fixedOne = r.Make(locked, "Fixed");
                brick = r.Make(new MaterialUpdate { materialId = "brick" }, "Brick");
            });
            // The tool is chosen only once the views exist, since Touch finds what to touch
            // through their colliders.
            Assert.True(Running.Frames(() => ws.FindObject(block.id) is CubitVC && ws.FindObject(fixedOne.id) is CubitVC && ws.FindObject(brick.id) is MaterialVC), "the cubes and the material have no views");

            run.Select(Tool.Type.PAINT);
            Assert.True(run.controller.TryGetInterface<IPaintController>("PA", out var swatches), "the paint tool has no panel");
            swatches.colorIndex.Value = 2; // the panel's third swatch
            // This is read after the swatch is chosen, so the test checks against whatever colour
            // the pack then holds.
            var chosen = run.controller.playerController.room.materialPack.currentColor;

            var view = (CubitVC)ws.FindObject(block.id);
            run.Touch(view);
            Pull();
            Assert.True(Running.Frames(() => Same(((ContentPainted)run.port.FindContent(block.id)).color, chosen)), "the cube was not painted here");
            // The server is asked through bob's client, with 10 s for the paint to arrive instead
            // of the default 20.
            Assert.True(Running.Frames(() => run.Served(block.id) is ContentPainted p && Same(p.color, chosen), 10f), "the paint did not reach the server");
            Assert.True(Same(PortSdk.PortVec(view.color), chosen), "the cube does not show the paint");
            run.Touch(view, false);

            // the material swatch's material taken with the eyedropper, then painted on the cube
            var swatch = ws.FindObject(brick.id);
            run.Touch(swatch);
            // With the hand on the swatch, the context press takes its material as the current
            // one.
            run.Context();
            Assert.Equal("brick", run.controller.playerController.room.materialPack.currentMaterialId);
            run.Touch(swatch, false);
            run.Touch(view);
            Pull();
            Assert.True(Running.Frames(() => view.materialId == "brick"), "the cube does not show the material");
            Assert.True(Running.Frames(() => (run.Served(block.id) as ContentPainted)?.materialId == "brick", 10f), "the material did not reach the server");
            run.Touch(view, false);

            // the locked cube keeps its colour
            var before = ((ContentPainted)run.port.FindContent(fixedOne.id)).color;
            run.Touch(ws.FindObject(fixedOne.id));
            // The locked cube must be in the hand's focus, so an unchanged colour comes from the
            // lock and not from a touch that missed.
            Assert.Contains(hand.tool.rootCursor.focus, a => a is CubitAbilities c && c.content.id == fixedOne.id);
            Pull();
            // There is nothing to wait for if the lock holds, so a fixed 30 frames pass before the
            // colours are compared, here and on the server.
            Player.Frames(30);
            Assert.Equal(before, ((ContentPainted)run.port.FindContent(fixedOne.id)).color);
            Assert.Equal(before, ((ContentPainted)run.Served(fixedOne.id)).color);
        }

        // the sketches in the space, as the program has them
        SketchMesh[] Sketches() => run.port.FindContent(run.spaceId).children.OfType<SketchMesh>().ToArray();

        [Fact]
        public void SketchesAStrokeThatReachesTheServerAndDropsAClickWithoutAStroke()
        {
            var ws = run.StartInASpace();
            run.Select(Tool.Type.SKETCH);
            Assert.True(run.controller.TryGetInterface<ISketchController>("SK", out var panel), "the sketch tool has no panel");
            panel.colorIndex.Value = 4; // the panel's fifth swatch
            // The colour expected of that swatch; only its red, green and blue are compared.
            var blue = new Color(0.2f, 0.4f, 0.8f);

            // the trigger held while the hand draws a short line, at a hand's pace (the stroke is made at the server first:
            // the stand-in server drops MQTT updates of content its REST create has not stored yet)
            var start = hand.transform.position;
            run.Trigger(InputEvent.Action.Down);
            Assert.True(Running.Frames(() => Sketches().Length == 1 && run.Served(Sketches()[0].id) != null), "the stroke was not started at the server");
            // Five moves of (0.05, 0.02, 0) end at (0.25, 0.1, 0) from the start; with the start,
            // that makes the six points the server is expected to hold.
            for (var i = 1; i <= 5; i++)
            {
                hand.transform.position = start + new Vector3(0.05f * i, 0.02f * i, 0);
                run.Trigger(InputEvent.Action.HeldDown);
                // The condition never holds, so this only lets 0.1 s of frames pass between moves.
                Running.Frames(() => false, 0.1f);
            }
            run.Trigger(InputEvent.Action.Up);
            Assert.True(Running.Frames(() => Sketches().Length == 1), "no sketch was made");
            var sketch = Sketches()[0];
            Assert.True(Running.Frames(() => ws.FindObject(sketch.id) is SketchMeshVC), "the sketch has no view");
            Assert.True(Running.Frames(() => run.Served(sketch.id) is SketchMesh m && m.state == SketchMeshUpdate.SketchState.End && m.vertices.points.Count == 6, 10f),
                "the finished stroke did not reach the server: " + (run.Served(sketch.id) is SketchMesh n ? n.state + " " + n.vertices?.points?.Count : "none"));
            Assert.True(Same(((SketchMesh)run.Served(sketch.id)).color, blue), "the stroke is not in the chosen colour");

            // a click without moving the hand leaves no sketch behind
            run.Trigger(InputEvent.Action.Down);
            // Down and up with no held frame and no move.
            run.Trigger(InputEvent.Action.Up);
            Player.Frames(30);
            // The first stroke is still the only one.
            Assert.Single(Sketches());

            // the stroke undone right after the click (its group still open) goes from the program and the server
            run.controller.playerController.primaryRoom.undoRedoMgr.Undo();
            Assert.True(Running.Frames(() => Sketches().Length == 0 && run.Served(sketch.id).parentid.StartsWith("*"), 10f), "the stroke was not undone"); // (the server marks a deleted item's parent)
            Assert.False(run.Logged("Exception: "), "the undo threw");
        }

        // the paint and sketch tools with a headset (as the massing and measure tools in ToolEditTests): Pa chosen on the tool
        //      belt (quick access), the hand touching a cube and pulling the trigger paints it in the panel's swatch; St chosen
        //      after it, the trigger held while the controller moves draws a stroke that reaches the server; the tool changes
        //      again. Nothing throws (their settings panels, PA and SK, are shown on the other hand).
        [Fact]
        public void PaintsAndSketchesWithAHeadset()
        {
            // The headset is added before the start, so the program starts as the VR start.
            var (_, left, right) = Running.Headset();
            Content block = null;
            var ws = run.StartInASpace(r => block = r.Make(new CubeUpdate(), "Block"));
            Assert.True(Running.Frames(() => ws.FindObject(block.id) is CubitVC), "the cube has no view");
            void Pose(UnityEngine.XR.InputDevice d, Vector3 at) => XRRuntime.SetFeatureValue(d, UnityEngine.XR.CommonUsages.devicePosition, at); // in the room's space
            // The trigger is set through the XR runtime, with two frames for the program to read
            // it.
            void Hold(bool on) { XRRuntime.SetFeatureValue(right, UnityEngine.XR.CommonUsages.trigger, on ? 1f : 0f); Player.Frames(2); }
            var at = new Vector3(0.2f, 1f, 0.3f);
            Pose(left, new Vector3(-0.2f, 1f, 0.3f)); Pose(right, at); // the controllers tracked: their hands are shown

            run.Choose("Pa", Tool.Type.PAINT, right);
            Assert.True(run.controller.TryGetInterface<IPaintController>("PA", out var swatches), "the paint tool has no panel");
            swatches.colorIndex.Value = 2; // the panel's third swatch
            var chosen = run.controller.playerController.room.materialPack.currentColor;
            var view = ws.FindObject(block.id);
            run.Touch(view);
            // A pull through the controller rather than Running.Trigger: pressed, then released.
            Hold(true); Hold(false);
            Assert.True(Running.Frames(() => run.Served(block.id) is ContentPainted p && Same(p.color, chosen), 10f), "the paint did not reach the server");
            run.Touch(view, false);

            run.Choose("St", Tool.Type.SKETCH, right);
            // Held without Hold's two frames, since the wait for the server follows.
            XRRuntime.SetFeatureValue(right, UnityEngine.XR.CommonUsages.trigger, 1f);
            Assert.True(Running.Frames(() => Sketches().Length == 1 && run.Served(Sketches()[0].id) != null), "the stroke was not started at the server");
            for (var i = 1; i <= 5; i++) { Pose(right, at + new Vector3(0.05f * i, 0.02f * i, 0)); Running.Frames(() => false, 0.1f); }
            Hold(false);
            var sketch = Sketches()[0];
            Assert.True(Running.Frames(() => run.Served(sketch.id) is SketchMesh m && m.state == SketchMeshUpdate.SketchState.End && m.vertices.points.Count > 2, 10f), "the finished stroke did not reach the server");
            run.Choose("Ma", Tool.Type.MASSIT, right);
            Assert.False(run.Logged("Exception: "), "the tools threw");
        }

        // the hand held at a point, pointing at another (the measure tool casts from its ray frame, on the hand)
        void Point(Vector3 from, Vector3 at)
        {
            hand.transform.position = from;
            // from and at must differ, or there is no direction to look along.
            hand.transform.rotation = Quaternion.LookRotation(at - from);
            // Two frames pass so the tool casts from the new pose before the click.
            Player.Frames(2);
        }
        /// <summary>
        /// A click with no held frame, then two frames for the tool to act.
        /// </summary>
        void Click() { run.Trigger(InputEvent.Action.Down); run.Trigger(InputEvent.Action.Up); Player.Frames(2); }
        Distance[] Distances() => run.port.FindContent(run.spaceId).children.OfType<Distance>().ToArray();

        [Fact]
        public void MeasuresFaceToFaceInFeetAndIgnoresAClickIntoTheVoid()
        {
            // two cubes standing on the space's ground, their facing sides 2.5 m apart (at the workshop's scale, past the table's middle)
            Content west = null, east = null;
            var ws = run.StartInASpace(r =>
            {
                // The centres are at x 4 and 7.5 and the cubes are unit cubes, so the facing sides
                // stand at 4.5 and 7.0.
                var a = new CubeUpdate(); a.position.Set(new Vec3(4, 0.5f, 0)); a.scale.Set(new Vec3(1, 1, 1)); west = r.Make(a, "West");
                var b = new CubeUpdate(); b.position.Set(new Vec3(7.5f, 0.5f, 0)); b.scale.Set(new Vec3(1, 1, 1)); east = r.Make(b, "East");
            });
            Assert.True(Running.Frames(() => ws.FindObject(west.id) is CubitVC && ws.FindObject(east.id) is CubitVC), "the cubes have no views");
            run.Select(Tool.Type.MEASURE);
            Assert.True(run.controller.TryGetInterface<IMeasureController>("ME", out var panel), "the measure tool has no panel");
            panel.units.Value = Wildspace.MeasureUnits.Imperial; // the panel's units switch

            // a click pointing at nothing measures nothing
            var w = ws.FindObject(west.id).transform.position; var e = ws.FindObject(east.id).transform.position; // in the room, as the hand is
            // Halfway between the cubes, where neither is hit.
            var between = (w + e) / 2;
            // The ray straight up from there meets nothing.
            Point(between, between + Vector3.up);
            Click();
            // Ten frames for a measurement that must not appear.
            Player.Frames(10);
            Assert.Empty(Distances());

            // west's face picked, then (once the server has the measurement, as for the sketch) the distance to the face opposite it
            Point(between, w);
            Click();
            Assert.True(Running.Frames(() => Distances().Length == 1 && run.Served(Distances()[0].id) != null), "picking a face started no measurement");
            // The second click, from the same pose, measures to the face opposite.
            Click();
            var d = Distances()[0];
            Assert.True(Running.Frames(() => ws.FindObject(d.id) is DistanceContentVC), "the measurement has no view");
            // Passing true finds the label even while it is still inactive.
            var label = ws.FindObject(d.id).GetComponentInChildren<TextView>(true);
            // 7.0 − 4.5 = 2.5, from the cubes' centres and unit size.
            var gap = 2.5f; // between the cubes' facing sides, in the space's metres
            // The expected text comes from the program's own formatter, so the test holds whatever
            // the imperial format is.
            var feet = Wild.Utils.Units.FormatDistance(Wild.Utils.Units.DistanceSystem.Imperial, gap);
            Assert.True(Running.Frames(() => label.text == feet), "the label shows " + label.text + ", not " + feet);
            // The length stays in metres whatever the units; only displayUnit carries the switch.
            Assert.True(Running.Frames(() => run.Served(d.id) is Distance s && Mathf.Abs(s.length - gap) < 1e-3f && s.displayUnit == "imperial", 10f), "the measurement did not reach the server");
        }
    }
}
