// Stand-in for UnityEngine.Camera and QualitySettings: nothing is drawn, but the projection math is real
// and rendering a camera raises the render pipeline's begin/end camera events as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> enabledCameras = new List<Camera>();
        public static Camera current { get; internal set; }
        public static Camera main => enabledCameras.FirstOrDefault(c => c && c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public static Camera[] allCameras => enabledCameras.Where(c => c && c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        float? aspectValue;
        public float aspect { get => aspectValue ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => aspectValue = value; }
        public void ResetAspect() => aspectValue = null;
        // a camera drawing into a texture measures in that texture's pixels
        int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public int pixelWidth => (int)(rect.width * TargetWidth);
        public int pixelHeight => (int)(rect.height * TargetHeight);
        public Rect pixelRect => new Rect(rect.x * TargetWidth, rect.y * TargetHeight, pixelWidth, pixelHeight);
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Unity gives the camera's current render target. Here it is simply targetTexture, which
        /// is null for a camera drawing to the screen.
        /// </summary>
        public RenderTexture activeTexture => targetTexture;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public Vector2 lensShift { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowMSAA { get; set; } = true;

        public enum StereoscopicEye { Left = 0, Right = 1 }
        // no XR display: each eye sees through the camera's own projection
        public Matrix4x4 GetStereoProjectionMatrix(StereoscopicEye eye) => projectionMatrix;

        Matrix4x4? projectionValue;
        public Matrix4x4 projectionMatrix
        {
            get => projectionValue ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => projectionValue = value;
        }
        public void ResetProjectionMatrix() => projectionValue = null;
        // camera space looks down -z (OpenGL convention), as in Unity
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var c = worldToCameraMatrix.MultiplyPoint3x4(p);
            var clip = projectionMatrix * new Vector4(c.x, c.y, c.z, 1f);
            var w = clip.w == 0 ? 1 : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -c.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var ndc = new Vector4(v.x * 2f - 1f, v.y * 2f - 1f, 0, 1);
            var inv = (projectionMatrix).inverse;
            // point on the near plane, then scaled to the requested depth
            var nearPoint = inv * new Vector4(ndc.x, ndc.y, -1f, 1f);
            var cam = (Vector3)nearPoint / nearPoint.w;
            cam = orthographic ? new Vector3(cam.x, cam.y, -v.z) : cam * (v.z / -cam.z);
            return cameraToWorldMatrix.MultiplyPoint3x4(cam);
        }
        public Vector3 ScreenToViewportPoint(Vector3 p) { var r = pixelRect; return new Vector3((p.x - r.x) / r.width, (p.y - r.y) / r.height, p.z); }
        public Vector3 ViewportToScreenPoint(Vector3 v) { var r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(ScreenToViewportPoint(p));
        public Ray ViewportPointToRay(Vector3 v)
        {
            var near = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            var far = ViewportToWorldPoint(new Vector3(v.x, v.y, farClipPlane));
            return new Ray(orthographic ? near : transform.position, far - (orthographic ? near : transform.position));
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));

        // nothing is drawn: a target texture is cleared as the clear flags say, and the pipeline's events are raised
        public void Render()
        {
            var previous = current;
            current = this;
            if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)) targetTexture.Clear(backgroundColor);
            RenderPipelineManager.RenderCamera(this);
            current = previous;
        }

        // nothing is drawn: each face is cleared as the clear flags say
        public bool RenderToCubemap(Cubemap cubemap) => RenderToCubemap(cubemap, 63);
        public bool RenderToCubemap(Cubemap cubemap, int faceMask)
        {
            if (cubemap == null) return false;
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)
                for (var f = 0; f < 6; f++)
                    if ((faceMask & (1 << f)) != 0) cubemap.SetPixels(Enumerable.Repeat(backgroundColor, cubemap.width * cubemap.width).ToArray(), (CubemapFace)f);
            return true;
        }

        void OnEnable() { if (!enabledCameras.Contains(this)) enabledCameras.Add(this); }
        void OnDisable() => enabledCameras.Remove(this);
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public static class QualitySettings
    {
        static int level = 0;
        /// <summary>
        /// Unity reads these names from the project's quality settings. Here three fixed names
        /// stand in, and a host may replace them; their count bounds SetQualityLevel.
        /// </summary>
        public static string[] names { get; set; } = { "Low", "Medium", "High" };
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static RenderPipelineAsset renderPipeline { get; set; }
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        /// <summary>
        /// Only the index changes, clamped to 0 through names.Length - 1, so 7 gives 2 with the
        /// default names. applyExpensiveChanges is ignored, and shadowDistance, antiAliasing and
        /// the other settings keep their values. Unity would load the chosen level's settings
        /// instead.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Math.Max(0, Math.Min(index, names.Length - 1));
    }
}

