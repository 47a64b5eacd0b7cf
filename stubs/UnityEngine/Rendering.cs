// Stand-in for Unity's scriptable render pipeline hooks (RenderPipelineManager, GraphicsSettings, URP's asset and
// camera data) and CullMode (the mesh layout types are in Mesh.cs, ShadowCastingMode in Renderers.cs):
// no drawing; the pipeline's events are raised for each camera rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's render pipeline hooks without drawing anything. Setting
    /// GraphicsSettings.renderPipelineAsset replaces RenderPipelineManager.currentPipeline and
    /// marks the old pipeline disposed. While a pipeline is set, RenderCameras raises the context
    /// and frame events around Camera.Render for Camera.allCameras sorted by depth, and
    /// RenderCamera raises its camera's two events back to back. With no asset set, no event is
    /// raised.
    /// </summary>
    public struct ScriptableRenderContext { }

    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
        protected internal virtual RenderPipeline CreatePipeline() => new RenderPipeline.Default();
    }

    public abstract class RenderPipeline
    {
        internal sealed class Default : RenderPipeline { }
        public bool disposed { get; internal set; }
    }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset asset;
        public static RenderPipelineAsset renderPipelineAsset
        {
            get => asset;
            set { asset = value; RenderPipelineManager.SetPipeline(value); }
        }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ? QualitySettings.renderPipeline : asset;
        public static RenderPipelineAsset defaultRenderPipeline => asset;
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        public static event Action<ScriptableRenderContext, Camera[]> endFrameRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static RenderPipeline currentPipeline { get; private set; }

        internal static void SetPipeline(RenderPipelineAsset asset)
        {
            if (currentPipeline != null) currentPipeline.disposed = true;
            currentPipeline = asset ? asset.CreatePipeline() : null;
        }

        // one frame's rendering: every enabled camera, by depth
        internal static void RenderCameras()
        {
            if (currentPipeline == null) return;
            var cams = Camera.allCameras.OrderBy(c => c.depth).ToArray();
            if (cams.Length == 0) return;
            var ctx = new ScriptableRenderContext();
            beginContextRendering?.Invoke(ctx, cams.ToList());
            beginFrameRendering?.Invoke(ctx, cams);
            foreach (var c in cams) c.Render();
            endFrameRendering?.Invoke(ctx, cams);
            endContextRendering?.Invoke(ctx, cams.ToList());
        }

        internal static void RenderCamera(Camera camera)
        {
            if (currentPipeline == null) return;
            var ctx = new ScriptableRenderContext();
            beginCameraRendering?.Invoke(ctx, camera);
            endCameraRendering?.Invoke(ctx, camera);
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float shadowDistance { get; set; } = 50f;
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
    }

    // URP's per-camera settings component (renderPortals belongs to the project's fork of URP)
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderPortals { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public int rendererIndex { get; private set; } = -1;
        public void SetRenderer(int index) => rendererIndex = index;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}

