/*
 * Checks Unity-facing helpers under a frame-driven player: a window manager that notices
 * full-screen changes made outside it, per-camera render callbacks tied to the render pipeline,
 * and a shadow distance routed to the active URP asset. The tests share global state (the render
 * pipeline asset, the screen mode and the player), which Dispose resets after each test.
 * Player.Frame advances one frame, so components see a change only after it is called.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using Wild.Unity;
using Xunit;

namespace Tests.Foundation
{
    public class UnityPartsTests : IDisposable
    {
        public void Dispose()
        {
            GraphicsSettings.renderPipelineAsset = null;
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            Player.Reset();
        }

        [Fact]
        public void WindowManagerFollowsAFullScreenToggleMadeOutsideIt()
        {
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            var manager = WindowManagerFactory.AddComponent(new GameObject("window"));
            var toggles = new System.Collections.Generic.List<bool>();
            manager.OnToggleFullScreen += toggles.Add;
            Player.Frame();

            Screen.fullScreenMode = FullScreenMode.FullScreenWindow; // alt+enter
            Player.Frame();
            Assert.Equal(new[] { true }, toggles);
            // Going full screen takes the display's size, 1920×1080 here, and the windowed size
            // comes back when full screen is turned off.
            Assert.Equal((1920, 1080), (Screen.width, Screen.height));

            // A change made through the manager raises the same event as one made outside it, once
            // per change.
            manager.FullScreen = false;
            Player.Frame();
            Assert.Equal(new[] { true, false }, toggles);
            Assert.Equal((1280, 720, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));
        }

        class Receiver : RenderPipelineCamera.IPipelineCameraCallbackReceiver
        {
            public Camera seenPre;
            public int post;
            /// <summary>
            /// RenderPipelineCamera.current is read inside the callback, where it names the camera
            /// being rendered.
            /// </summary>
            public void OnPipelineCameraPreRender() => seenPre = RenderPipelineCamera.current;
            public void OnPipelineCameraPostRender() => post++;
        }

        [Fact]
        public void CameraCallbacksRunWhileTheRenderPipelineRendersThatCamera()
        {
            // The assembly's after-scene-load initializers are run by hand here, before the first
            // frame.
            Player.RunInitializeOnLoadMethods(typeof(RenderPipelineCamera).Assembly, RuntimeInitializeLoadType.AfterSceneLoad);
            GraphicsSettings.renderPipelineAsset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            var cam = new GameObject("cam").AddComponent<Camera>();
            // A second camera renders too, yet the receiver hears only about cam, so post stays at
            // 1.
            var other = new GameObject("other").AddComponent<Camera>();
            var receiver = new Receiver();
            RenderPipelineCamera.RegisterCameraCallbackReceiver(cam, receiver);

            Player.Frame();
            Assert.Same(cam, receiver.seenPre);
            Assert.Equal(1, receiver.post);

            RenderPipelineCamera.UnregisterCameraCallbackReceiver(cam, receiver);
            Player.Frame();
            // Once the receiver is unregistered, no further callback reaches it.
            Assert.Equal(1, receiver.post);
        }

        [Fact]
        public void ShadowDistanceGoesToTheUrpAssetWhenOneIsActive()
        {
            QualitySettings.shadowDistance = 150;
            RenderPipelineQualitySettings.shadowDistance = 80;
            // Without a URP asset, the setting goes to QualitySettings.
            Assert.Equal(80, QualitySettings.shadowDistance);

            var urp = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            GraphicsSettings.renderPipelineAsset = urp;
            RenderPipelineQualitySettings.shadowDistance = 30;
            // With URP active only the asset changes, and QualitySettings keeps 80.
            Assert.Equal((30f, 80f), (urp.shadowDistance, QualitySettings.shadowDistance));
        }
    }
}
