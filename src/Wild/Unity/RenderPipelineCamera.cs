/*
 * Gives objects pre-render and post-render callbacks for one chosen camera under a scriptable
 * render pipeline. Receivers register against a camera in a shared dictionary. At the start of a
 * camera's rendering, the begin hook finds that camera's set, remembers it and calls each
 * receiver's pre-render method. The end hook calls post-render on the remembered set and then
 * clears it. The current property exposes the camera being rendered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Wild.Unity
{
    public static class RenderPipelineCamera
    {
        public interface IPipelineCameraCallbackReceiver
        {
            void OnPipelineCameraPreRender();
            void OnPipelineCameraPostRender();
        }
        /// <summary>
        /// Keyed by camera; an entry exists only while its set is non-empty, since unregistering
        /// the last receiver removes it.
        /// </summary>
        static readonly Dictionary<Camera, HashSet<IPipelineCameraCallbackReceiver>> eventReceivers = new Dictionary<Camera, HashSet<IPipelineCameraCallbackReceiver>>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
        }

        /// <summary>
        /// Carry state from the begin hook to the end hook; both are reset at end, so they assume
        /// begin and end events come in matched, non-nested pairs.
        /// </summary>
        static HashSet<IPipelineCameraCallbackReceiver> currentReceivers;
        static Camera currentCam;

        static void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            currentCam = camera;
            if (eventReceivers.TryGetValue(camera, out var references))
            {
                currentReceivers = references;
                foreach (var callback in references)
                {
                    // Each receiver is guarded on its own, so one exception is logged without
                    // skipping the receivers after it.
                    try
                    {
                        callback.OnPipelineCameraPreRender();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }
            }
        }

        static void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (currentReceivers != null)
            {
                foreach (var callback in currentReceivers)
                {
                    try
                    {
                        callback.OnPipelineCameraPostRender();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }
                currentReceivers = null;
            }
            currentCam = null;
        }

        /// <summary>
        /// With a render pipeline active, this returns the camera between its begin and end events,
        /// or null outside them; otherwise it falls back to Camera.current.
        /// </summary>
        public static Camera current
        {
            get
            {
                if (RenderPipelineManager.currentPipeline != null)
                {
                    return currentCam;
                }
                else
                {
                    return Camera.current;
                }
            }
        }

        public static void RegisterCameraCallbackReceiver(Camera cam, IPipelineCameraCallbackReceiver receiver)
        {
            if (!eventReceivers.TryGetValue(cam, out var refs))
            {
                eventReceivers[cam] = refs = new HashSet<IPipelineCameraCallbackReceiver>();
            }
            refs.Add(receiver);
        }

        public static void UnregisterCameraCallbackReceiver(Camera cam, IPipelineCameraCallbackReceiver receiver)
        {
            if (!eventReceivers.TryGetValue(cam, out var refs))
            {
                return;
            }
            refs.Remove(receiver);
            if (refs.Count == 0)
            {
                eventReceivers.Remove(cam);
            }
        }
    }
}
