using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Wild;
using UnityEngine.XR;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests.InSpace
{
    // In a space entered from the start: comments (typed and dictated), cameras and photos,
    // tours and presentation mode. The hand's controller is what XRInputDevice sends on "ws_input_<device>"; a tool is
    // chosen as the portfolio's tool item chooses it (ToolControllerManager.SelectToolHead).
    [Collection("StandIn")]
    public class AnnotationCameraTourTests : IDisposable
    {
        readonly Running run;
        readonly string dir = Path.Combine(Path.GetTempPath(), "inannot-" + Guid.NewGuid().ToString("N"));
        public AnnotationCameraTourTests(StandIn si, Xunit.Abstractions.ITestOutputHelper output) { run = new Running(si, output); Directory.CreateDirectory(dir); }
        public void Dispose()
        {
            run.Dispose();
            // Cleared, so the next test's microphone does not read this test's file. The last
            // argument of 1 overwrites the variable.
            setenv("WS_AUDIO_INPUT_FILE", "", 1);
            // A failed delete is ignored. The test's result does not depend on it.
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        // the stand-in microphone reads its input file from the process's environment
        [System.Runtime.InteropServices.DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

        // "hello world" said by espeak-ng, as float samples at the given rate after a second and a half of quiet
        // (as tests/Voice/VoiceJobsTests.cs makes it)
        static string Speech(string dir, int rate)
        {
            var wav = Path.Combine(dir, "said.wav");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("espeak-ng", $"-v en-us -s 150 -w \"{wav}\" \"hello world\"") { UseShellExecute = false }).WaitForExit();
            var b = File.ReadAllBytes(wav);
            // WAV layout: the sample rate is at byte 24, and chunks start at byte 12. Each chunk
            // is skipped by its 8-byte header plus its stated size until "data" is found.
            int wrate = BitConverter.ToInt32(b, 24), at = 12;
            while (Encoding.ASCII.GetString(b, at, 4) != "data") at += 8 + BitConverter.ToInt32(b, at + 4);
            // The data size is clamped to the bytes actually in the file, then halved because the
            // samples are 16-bit.
            int n = Math.Min(BitConverter.ToInt32(b, at + 4), b.Length - at - 8) / 2;
            // The index is clamped to the last sample, so reading k + 1 at the end stays in range.
            // Dividing by 32768 scales to [-1, 1).
            Func<int, float> sample = i => BitConverter.ToInt16(b, at + 8 + 2 * Math.Min(i, n - 1)) / 32768f;
            // Starts with 1.5 s of zeros, for example 72000 samples at 48000 Hz.
            var samples = new List<float>(new float[rate * 3 / 2]);
            // Linear resampling. The long keeps n * rate from overflowing. For example, going from
            // 22050 Hz to 48000 Hz, each output sample moves about 0.459 input samples.
            for (int i = 0; i < (long)n * rate / wrate; i++)
            {
                double t = (double)i * wrate / rate; int k = (int)t;
                samples.Add((float)(sample(k) + (sample(k + 1) - sample(k)) * (t - k)));
            }
            // One second of quiet after the words.
            samples.AddRange(new float[rate]);
            var raw = Path.Combine(dir, "microphone.raw");
            // Written as raw 32-bit floats in the machine's byte order, with no header.
            File.WriteAllBytes(raw, samples.SelectMany(BitConverter.GetBytes).ToArray());
            return raw;
        }

        // what the hand's controller sends for its trigger (XRInputDevice → "ws_input_<device>")
        void Trigger(VR.DeviceType hand, InputEvent.Action action)
            => run.port.msg.Send<InputEvent, VR.DeviceType>(Wildspace.Events.Input + (int)hand, new Axis1InputEvent(InputEvent.Source.Trigger, action, action == InputEvent.Action.Up ? 0f : 1f), hand);

        // the hand's trackpad pressed at a point (x, y) of the pad: where the thumb is, then the click
        void Trackpad(VR.DeviceType hand, float x, float y)
        {
            // The order matters: the thumb position, then the click, then one frame so the press
            // is seen on its own, then the release and the position cleared.
            var route = Wildspace.Events.Input + (int)hand;
            run.port.msg.Send<InputEvent, VR.DeviceType>(route, new Axis2InputEvent(InputEvent.Source.Trackpad, InputEvent.Action.Down, x, y), hand);
            run.port.msg.Send<InputEvent, VR.DeviceType>(route, new KeyInputEvent(InputEvent.Source.Trackpad, InputEvent.Action.Down), hand);
            Player.Frame();
            run.port.msg.Send<InputEvent, VR.DeviceType>(route, new KeyInputEvent(InputEvent.Source.Trackpad, InputEvent.Action.Up), hand);
            run.port.msg.Send<InputEvent, VR.DeviceType>(route, new Axis2InputEvent(InputEvent.Source.Trackpad, InputEvent.Action.Up, 0, 0), hand);
        }

        // a hud's tour status while it is shown (none when hidden)
        static string Status(PlayerHud hud)
        {
            // The status is a private field read by reflection, so renaming it breaks this at run
            // time, not at compile time.
            var status = (GameObject)typeof(PlayerHud).GetField("statusUI", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(hud);
            return status.activeInHierarchy ? status.GetComponentInChildren<TMPro.TextMeshProUGUI>().text : null;
        }

        /// <summary>
        /// Null when no "TO" interface is registered.
        /// </summary>
        ToursController Tours() => run.controller.TryGetInterface<IToursController>("TO", out var tours) ? (ToursController)tours : null;

        IEnumerable<T> Contents<T>() where T : Content
        {
            var space = run.port.FindContent(run.spaceId);
            // A copy taken now, so a caller checking it inside a frame loop does not enumerate a
            // list that changes.
            return space == null ? Enumerable.Empty<T>() : space.children.OfType<T>().ToList();
        }

        // a comment typed by bob shows with its text; one dictated with the comment tool (trigger held,
        // words said, trigger let go) is made where the tool points and reaches bob; a press with nothing said makes none
        [Fact]
        public void CommentsTypedAndDictated()
        {
            // Set before the space starts, so the microphone opens on this file. The file is made
            // at the rate the program asks for, or at 48000 when there are no settings.
            setenv("WS_AUDIO_INPUT_FILE", Speech(dir, WalkieSettings.Instance?.OptimalSamplingRate ?? 48000), 1);
            var space = run.StartInASpace();
            var typed = new AnnotationUpdate(); typed.text = "Check the beam"; typed.userId = run.bob.id;
            var bobs = run.Make(typed, "comment");
            Assert.True(run.Both(() => space.FindObject(bobs.id) is AnnotationVC), "bob's comment has no view");
            var vc = (AnnotationVC)space.FindObject(bobs.id);
            Assert.Equal("Check the beam", vc.annotationText);

            var player = run.controller.playerController;
            player.toolManager.SelectToolHead(Tool.Type.TEXT, VR.DeviceType.Hand2);
            Player.Frames(3);

            // pressed and let go with nothing said: no comment
            Trigger(VR.DeviceType.Hand2, InputEvent.Action.Down);
            Player.Frames(2);
            Trigger(VR.DeviceType.Hand2, InputEvent.Action.Up);
            Player.Frames(10);
            // Only the typed comment exists, so the silent press made nothing.
            Assert.Single(Contents<Annotation>());

            // held while the words are said
            Trigger(VR.DeviceType.Hand2, InputEvent.Action.Down);
            string heard = null;
            // The listener is added after the trigger goes down but before the held frames, so it
            // hears this dictation only.
            run.port.msg.Add<string>("_speech2txt", t => heard = t);
            // (frames at the pace of the clock: the microphone gives its samples as they are said)
            Assert.True(run.Both(() => { System.Threading.Thread.Sleep(15); Trigger(VR.DeviceType.Hand2, InputEvent.Action.HeldDown); return heard == "hello world"; }), "the words were not heard: " + heard);
            Trigger(VR.DeviceType.Hand2, InputEvent.Action.Up);
            Annotation said = null;
            Assert.True(run.Both(() => (said = Contents<Annotation>().FirstOrDefault(a => a.text == "hello world")) != null), "no dictated comment");
            Assert.True(run.Both(() => space.FindObject(said.id) is AnnotationVC), "the dictated comment has no view");
            Assert.True(run.Both(() => run.other.api.FindContent(said.id) is Annotation a && a.text == "hello world" && a.userId == run.port.userid), "bob did not get the comment");
        }

        // the camera tool's context button (the bottom of the trackpad) makes a camera where the hand is: a viewpoint
        // of the space's tour, with its view, a thumbnail rendered, uploaded and set on it, and bob gets it; the tours
        // panel ("TO") lists it. Without the tool the button makes nothing.
        [Fact]
        public void TheCameraToolMakesAViewpointWithAThumbnail()
        {
            var space = run.StartInASpace();
            var player = run.controller.playerController;
            Assert.True(run.Both(() => player.hands.hand2.room?.space is WorkspaceController w && w.isReady), "the space is not ready");
            // (0, -1) is the bottom of the pad, the context button.
            Trackpad(VR.DeviceType.Hand2, 0, -1); // the idle tool: nothing
            Player.Frames(10);
            Assert.Empty(Contents<Port.Camera>());

            player.toolManager.SelectToolHead(Tool.Type.CAMERA, VR.DeviceType.Hand2);
            Player.Frames(3);
            Trackpad(VR.DeviceType.Hand2, 0, -1);
            Port.Camera camera = null;
            Assert.True(run.Both(() => (camera = Contents<Port.Camera>().FirstOrDefault()) != null), "no camera was made");
            Assert.True(run.Both(() => space.FindObject(camera.id) is CameraVC), "the camera has no view");
            Assert.True(run.Both(() => run.other.api.FindContent(camera.id) is Port.Camera), "bob did not get the camera");
            // A longer wait, because the thumbnail is rendered and uploaded before the other user
            // can see it.
            Assert.True(run.Both(() => run.other.api.FindContent(camera.id)?.FindRef("thumbnail") != null, 30f), "no thumbnail reached bob");
            Assert.True(run.controller.TryGetInterface<IToursController>("TO", out var tours), "no tours panel");
            Assert.True(run.Both(() => ((ToursController)tours).viewThumbs.Count == 1), "the tour does not list the viewpoint");

            // the camera's snapshot button: a photo rendered, saved in the pictures folder, put in the space as a prop
            // and made the camera's thumbnail
            var pictures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), Application.productName);
            var before = Directory.Exists(pictures) ? Directory.GetFiles(pictures).ToList() : new List<string>();
            // Read before the photo is taken, to show that the photo replaces it.
            var thumbnail = run.other.api.FindContent(camera.id).FindRef("thumbnail").metadata.Get("wref");
            run.port.msg.Send(Wildspace.Events.TakePhoto, camera.id);
            Content photo = null;
            // The photo is whichever child of the space has a non-empty photo ref.
            Assert.True(run.Both(() => (photo = run.other.api.FindContent(run.spaceId)?.children.FirstOrDefault(c => !string.IsNullOrEmpty(c.FindRef("photo")?.metadata.Get("wref")))) != null, 30f), "no photo reached bob");
            var wref = photo.FindRef("photo").metadata.Get("wref");
            Assert.True(run.Both(() => run.other.api.FindContent(camera.id).FindRef("thumbnail").metadata.Get("wref") == wref), "the photo is not the camera's thumbnail");
            Assert.NotEqual(thumbnail, wref);
            Assert.True(run.Both(() => space.FindObject(photo.id) is PropVC p && p.loadedWref == wref
                && p.GetComponentsInChildren<MeshRenderer>().Any(r => r.sharedMaterial?.mainTexture != null) && p.GetComponentInChildren<LoadingPropView>(true) == null), "the photo is not shown in the space");
            Assert.False(run.Logged("Unsupported file type"));
            string saved = null;
            // Except(before) counts only files made by this test, whatever the pictures folder
            // already held.
            Assert.True(run.Both(() => (saved = Directory.Exists(pictures) ? Directory.GetFiles(pictures, "*.jpg").Except(before).FirstOrDefault() : null) != null), "the photo was not saved");
            // FF D8 is the JPEG start-of-image marker. The file is deleted even on failure, so the
            // user's pictures folder is left as it was.
            try { Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(saved).Take(2).ToArray()); } // a JPEG
            finally { File.Delete(saved); }
        }

        // the tours panel ("TO"), which the camera tool hands to the other hand, shown there as a headset's user sees it
        // (the wrist up to the head) and its buttons pressed as the panel's input module presses them (UIPanelVRInputModule): the
        // tour button with no viewpoint starts nothing; with two it starts a presentation led by ann, the hud saying so,
        // moved on by the next button and ended; then, bob leading, the hud says a tour is on, ann is held from teleporting
        // and taken to his view, and the button (now "join") makes her a guide beside him
        [Fact]
        public void ATourIsPresentedAndFollowed()
        {
            var (head, left, right) = Running.Headset();
            var space = run.StartInASpace();
            var player = run.controller.playerController;
            // Ten tracked frames, with the positions nudged each frame.
            for (var i = 0; i < 10; i++) // the hands tracked, the left one's wrist (its back) up towards the head above it
            {
                XRRuntime.SetFeatureValue(head, CommonUsages.devicePosition, new Vector3(0, 1.6f, i * 0.001f));
                XRRuntime.SetFeatureValue(left, CommonUsages.devicePosition, new Vector3(-0.2f, 1.2f, 0.3f + i * 0.01f));
                XRRuntime.SetFeatureValue(left, CommonUsages.deviceRotation, Quaternion.identity);
                XRRuntime.SetFeatureValue(right, CommonUsages.devicePosition, new Vector3(0.2f, 1.2f, 0.3f + i * 0.01f));
                Player.Frame();
            }
            Assert.True(run.Both(() => player.hands.hand2.room?.space is WorkspaceController w && w.isReady), "the space is not ready");
            run.other.api.EnterSpace(run.spaceId); // bob comes in too
            var bobId = run.other.api.people.Id;
            Assert.True(run.Both(() => run.port.GetPerson(bobId) != null), "bob is not in the space");
            var room = player.primaryRoom;
            var ws = (WorkspaceController)room.space;
            run.Select(Tool.Type.CAMERA);
            ToursUIBinding panel = null;
            Assert.True(Running.Frames(() => (panel = space.playerVC.hands.hand1.tool.GetComponentInChildren<ToursUIBinding>())?.gameObject.activeInHierarchy == true), "the other hand shows no tours panel");
            // The panel's parts are private fields, read by reflection.
            T Part<T>(string name) => (T)typeof(ToursUIBinding).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(panel);
            // Clicks through the pointer-click handler the way the input module does, then runs
            // one frame so the press takes effect.
            void Press(string button) { ExecuteEvents.Execute(Part<UIPanelButtonVC>(button).gameObject, new PointerEventData(panel.GetComponentInParent<EventSystem>()) { pointerId = 0 }, ExecuteEvents.pointerClickHandler); Player.Frames(1); }
            string TourButton() => Part<TMPro.TextMeshProUGUI>("tourButtonText").text;
            var hud = Object.FindObjectOfType<VRHud>(); // the headset's hud
            // With no viewpoints, the tour button must not start a presentation.
            Press("tourButton"); // no viewpoint yet
            Player.Frames(30);
            Assert.False(ws.PresentationActive);
            Assert.Equal("START GUIDED TOUR", TourButton());

            run.Context();
            Assert.True(run.Both(() => Tours().viewThumbs.Count == 1), "no first viewpoint");
            run.Context();
            Assert.True(run.Both(() => Tours().viewThumbs.Count == 2), "no second viewpoint");
            Assert.False(Part<GameObject>("emptyState").activeSelf, "the panel lists no viewpoints");
            // The ids are taken once both viewpoints exist. The tour's views are checked against
            // this list.
            var views = ws.ViewpointManager.GetDefaultViewpointGroup().Viewpoints.Select(v => v.Id).ToList();

            Press("tourButton");
            Assert.True(run.Both(() => ws.PresentationActive && room.IsPresenter), "ann's tour did not start");
            Assert.Equal("You are guiding a tour", Status(hud));
            Assert.True(run.Both(() => TourButton() == "END GUIDED TOUR"), "the tour button reads " + TourButton());
            var first = ws.PresentationViewId;
            Assert.Contains(first, views);
            Press("nextButton");
            // Must move to the other of the two views, not simply away from the first.
            Assert.True(run.Both(() => ws.PresentationViewId != first && views.Contains(ws.PresentationViewId)), "the tour did not move on");
            Assert.True(run.Both(() => room.ViewpointId == ws.PresentationViewId), "ann is not at the tour's view");
            Press("tourButton");
            Assert.True(run.Both(() => !ws.PresentationActive && !room.IsPresenter), "ann's tour did not end");
            // Ending one's own tour gives teleporting back.
            Assert.True(room.toolPermissions.HasFlag(RoomController.ToolPermissions.Teleport));

            // bob leads
            var session = new TypedDocument();
            // A wp_ entry for the other user's id and the current view's tourid in the session
            // settings make that user the presenter on this device.
            session.Set("wp_" + bobId, TypedDocument.NewSet(1));
            session.Set("tourid", TypedDocument.NewSet(views[1]));
            run.other.api.WriteSpaceSessionSettings(session);
            Assert.True(run.Both(() => ws.PresentationActive && ws.HasPresenter(bobId) && !room.IsPresenter), "bob's tour did not reach ann");
            Assert.Equal("Tour in progress", Status(hud));
            Assert.True(run.Both(() => TourButton() == "JOIN AS GUIDE"), "the tour button reads " + TourButton());
            Assert.False(room.toolPermissions.HasFlag(RoomController.ToolPermissions.Teleport)); // held: no teleporting while following
            Assert.True(run.Both(() => room.ViewpointId == views[1]), "ann was not taken to bob's view");
            Press("tourButton"); // join
            Assert.True(run.Both(() => room.IsPresenter && ws.HasPresenter(bobId)), "ann did not join bob as a guide");
            Assert.False(run.Logged("Exception: "), "the tour threw");
        }

        // on the desktop, bob leading a tour from his own device: ann follows, held from teleporting, her desktop tour
        // camera flying to the view, the nav bar's hud saying a tour is on
        [Fact]
        public void ATourLedByAnotherIsFollowedOnTheDesktop()
        {
            run.StartInASpace();
            var player = run.controller.playerController;
            Assert.True(run.Both(() => player.hands.hand2.room?.space is WorkspaceController w && w.isReady), "the space is not ready");
            run.other.api.EnterSpace(run.spaceId);
            var bobId = run.other.api.people.Id;
            Assert.True(run.Both(() => run.port.GetPerson(bobId) != null), "bob is not in the space");
            var room = player.primaryRoom;
            var ws = (WorkspaceController)room.space;
            run.Select(Tool.Type.CAMERA);
            run.Context();
            Assert.True(run.Both(() => Tours().viewThumbs.Count == 1), "no viewpoint");
            var view = ws.ViewpointManager.GetDefaultViewpointGroup().Viewpoints.Single().Id;

            var session = new TypedDocument();
            session.Set("wp_" + bobId, TypedDocument.NewSet(1));
            session.Set("tourid", TypedDocument.NewSet(view));
            run.other.api.WriteSpaceSessionSettings(session);
            Assert.True(run.Both(() => ws.PresentationActive && ws.HasPresenter(bobId) && !room.IsPresenter), "bob's tour did not reach ann");
            Assert.False(room.toolPermissions.HasFlag(RoomController.ToolPermissions.Teleport)); // held: no teleporting while following
            Assert.True(run.Both(() => room.ViewpointId == view), "ann was not taken to bob's view");
            var tourCamera = Object.FindObjectOfType<DesktopTourCamera>();
            Assert.NotNull(tourCamera);
            Assert.True(run.Both(() => room.viewpoint != null && (tourCamera.transform.position - ws.spaceTransform.TransformPoint(room.viewpoint.Position)).magnitude < 0.01f),
                "the tour camera did not fly to the view: " + tourCamera.transform.position + ", ann at " + room.ViewpointId);
            // The hud that is not a VRHud is the nav bar's. Single() fails if there is more than
            // one.
            Assert.Equal("Tour in progress", Status(Object.FindObjectsOfType<PlayerHud>().Single(h => !(h is VRHud)))); // the nav bar's hud
        }
    }
}
