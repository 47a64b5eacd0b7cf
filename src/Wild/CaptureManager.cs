/*
 * Renders images of a space from a camera rig and uploads them. For a space picture, FrameShot
 * first places the rig by one of two framing methods, then TakeCapture renders captureCamera once
 * and uploads a PNG. Viewpoint thumbnails go through a pipeline instead: a request waits two
 * seconds in a dictionary keyed by viewpoint id, then moves to a queue that a coroutine drains one
 * job at a time while processing is allowed. Each job renders through a separate thumbnail camera
 * across several frames, is compressed to JPG as port work, uploaded, and linked to the
 * viewpoint's content. The flags allowProcessing, processCoroutineRunning and captureInProgress
 * coordinate that coroutine with StartProcessing, StopProcessing and the asynchronous compression
 * callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Wild.Native;
using Wild.UnityExtensions;
using Jalvofen;
using Unity.Collections;
using WildMath;

namespace Wild
{
    public class CaptureManager : WildspaceComponent
    {
        /// <summary>
        /// Picks the branch in FrameShot: Legacy sizes the shot from all space objects,
        /// BoundedByTable clips objects to the table bounds and aims the camera with FrameBounds.
        /// </summary>
        public enum SpaceFramingMethod
        {
            Legacy,
            BoundedByTable,
        }
        private static ConfigIntEnum<SpaceFramingMethod> configSpaceFramingMethod = Config.RegisterIntEnum<SpaceFramingMethod>(
            "Config.Space.ThumbnailFraming", SpaceFramingMethod.BoundedByTable,
            "Method for framing the space thumbnail");

        /// <summary>
        /// Together with the altitude setting below, this becomes the yaw and pitch of the rig in
        /// FrameBounds; the Legacy path reads neither.
        /// </summary>
        private static ConfigFloat configCaptureAzimuth = Config.RegisterFloat(
            "Config.Space.ThumbnailCameraAzimuth",
            225, 0, 360,
            "Azimuth of the capture camera in degrees.  0 degrees faces the 'back' of the model with positive rotation moving in the clockwise direction");

        private static ConfigFloat configCaptureAltitude = Config.RegisterFloat(
            "Config.Space.ThumbnailCameraAltitude",
            45, 0, 90,
            "Altitude of the capture camera in degrees.  0 degrees is level with the horizon.");

        /// <summary>
        /// Requests for the same viewpoint that arrive within this window share one job and lead to
        /// a single capture.
        /// </summary>
        private const int ThumbnailDelayMS = 2000;
        /// <summary>
        /// Side length of the square render used by TakeImage and TakeCubemap.
        /// </summary>
        private const int SpaceThumbnailWidth = 512;

        [SerializeField]
        private Transform cameraRig;

        [SerializeField]
        private Camera captureCamera;
        /// <summary>
        /// Created on first use by SetupThumbnailCameraForViewpoint and reused for every later
        /// viewpoint.
        /// </summary>
        private Camera thumbnailCamera;
        /// <summary>
        /// Base local z of the capture camera; the Legacy framing subtracts the space size from it.
        /// </summary>
        private float initialZoom;

        private IViewpointManager viewpointManager;
        private int thumbnailCaptureCullingMask;
        private Queue<ViewpointThumbnailUpdateJob> viewpointThumbnailUpdateQueue;

        /// <summary>
        /// allowProcessing gates the queue loop, processCoroutineRunning stops a second coroutine
        /// from starting, and captureInProgress stays true from the start of DoCapture until the
        /// compression callback runs.
        /// </summary>
        private bool allowProcessing;
        private bool processCoroutineRunning;
        private bool captureInProgress;

        /// <summary>
        /// Holds only requests still inside their delay window; RunDelayedThumbnailRequest moves
        /// each one to the queue.
        /// </summary>
        private Dictionary<string, AsyncJob<string>> delayedThumbnailRequests;

        /// <summary>
        /// The camera aspect is forced to 16:9 while it renders into a 512×256 target.
        /// </summary>
        private static readonly CaptureParams ViewpointThumbnailCaptureParams = 
            new CaptureParams(512, 256, 16.0f / 9.0f);

        private struct CaptureParams
        {
            public readonly Vector2Int dims;
            public readonly float aspect;
            public readonly int antiAliasing;

            public CaptureParams(int width, int height, float aspect, int antiAliasing = 1)
            {
                dims = new Vector2Int(width, height);
                this.aspect = aspect;
                this.antiAliasing = antiAliasing;
            }
        }

        /// <summary>
        /// Pairs a viewpoint id with the job its requester holds, so the result or error can be
        /// reported back on that job.
        /// </summary>
        private struct ViewpointThumbnailUpdateJob
        {
            public readonly string viewpointId;
            public readonly AsyncJob<string> job;

            public ViewpointThumbnailUpdateJob(string viewpointId, AsyncJob<string> job)
            {
                this.viewpointId = viewpointId;
                this.job = job;
            }
        }

        /// <summary>
        /// The GameObject is active but the camera is disabled, so it renders only when called
        /// explicitly.
        /// </summary>
        private void Awake()
        {
            captureCamera.gameObject.SetActive(true);
            captureCamera.enabled = false;
            initialZoom = captureCamera.transform.localPosition.z;
        }

        /// <summary>
        /// Starts the coroutine only when jobs are already waiting and none is running; otherwise
        /// the next QueueViewpointThumbnailUpdate starts it.
        /// </summary>
        public void StartProcessing()
        {
            this.allowProcessing = true;
            if (this.allowProcessing)
            {
                if (!processCoroutineRunning)
                {
                    if (viewpointThumbnailUpdateQueue != null && viewpointThumbnailUpdateQueue.Count > 0)
                    {
                        StartCoroutine(ProcessCaptureQueue());
                    }
                }
            }
        }

        /// <summary>
        /// The queue loop checks this flag only between jobs, so a capture already under way still
        /// finishes; jobs left in the queue wait for StartProcessing.
        /// </summary>
        public void StopProcessing()
        {
            this.allowProcessing = false;
        }

        /// <summary>
        /// Must be called before any queued thumbnail is processed, since the coroutine asks
        /// viewpointManager for the viewpoint and applies the mask to the thumbnail camera.
        /// </summary>
        public void Init(IViewpointManager viewpointManager, int thumbnailCaptureMask)
        {
            this.viewpointManager = viewpointManager;
            this.thumbnailCaptureCullingMask = thumbnailCaptureMask;
        }

        /// <summary>
        /// Legacy framing: grows a box around every SpaceObjectVC under rootT, moves the rig to its
        /// center and pulls the camera back by its largest side.
        /// </summary>
        private void FrameShotToSpaceBounds(Transform rootT)
        {
            // frame spaceT based on its bounds
            Bounds spaceBounds = new Bounds();
            {
                bool first = true;
                foreach (SpaceObjectVC spaceObjectVC in rootT.GetComponentsInChildren<SpaceObjectVC>())
                {
                    var childBounds = spaceObjectVC.localBounds;
                    // The first object's center seeds the box, so the result does not start from
                    // the default bounds at the origin.
                    if (first)
                    {
                        first = false;

                        // store first child bounds center in space space
                        spaceBounds.center = spaceObjectVC.spaceT.InverseTransformPoint(spaceObjectVC.transform.TransformPoint(childBounds.center));
                    }
                    JalvofenHelper.EncapsulateFromOtherAxis(ref spaceBounds, rootT, spaceObjectVC.transform, childBounds);
                }
            }

            // The 0.25 floor keeps a tiny or empty space from pulling the camera in too far; for
            // example, bounds of 3×1×2 with initialZoom −1 put the camera at z = −4.
            float maxSide = Mathf.Max(spaceBounds.size.x, spaceBounds.size.y, spaceBounds.size.z, 0.25f);
            var camPos = captureCamera.transform.localPosition;
            camPos.z = initialZoom - maxSide;
            captureCamera.transform.localPosition = camPos;
            var rigp = spaceBounds.center;
            cameraRig.transform.localPosition = rigp;
        }

        /** 
         * Frames a bounds within the camera flustrum
         * Note that the aspect ratio should correspond to the viewport aspect ratio
         */
        private void FrameBounds(Bounds captureBounds, float aspect = 1)
        {
            // Pitch by altitude, then yaw by azimuth; with the defaults this is a 45° downward
            // view from 225°.
            var captureRotation = Quaternion.Euler(
                    configCaptureAltitude.Value,
                    configCaptureAzimuth.Value,
                    0);

            // For a 60° field of view, tanY = tan 30° ≈ 0.577; with the default aspect of 1, tanX
            // has the same value.
            var camTanY = Mathf.Tan(captureCamera.fieldOfView * Mathf.Deg2Rad * 0.5f);
            var camTanX = camTanY * aspect;

            // Dotting one of these four vectors with a camera-space point gives, up to scale, that
            // point's margin inside one edge plane of the view; camUp, for example, gives z·tanY −
            // y.
            Vector3 camUp = new Vector3(0, -1, camTanY).normalized;
            Vector3 camRight = new Vector3(1, 0, camTanX).normalized;

            Vector3 camDown = new Vector3(camUp.x, -camUp.y, camUp.z);
            Vector3 camLeft = new Vector3(-camRight.x, camRight.y, camRight.z);

            var corners = new Vector3[8];
            // The corners are taken from the bounds' own axes; the rotation below then turns them
            // into the capture camera's frame.
            captureBounds.Corners(corners);

            // rotate corners into camera space
            WildMathExtensions.RotateVectors(Quaternion.Inverse(captureRotation), corners);
            // The search starts from corner 0 and keeps, for each of the four directions, the
            // corner with the smallest margin, which is the one that limits that edge of the view.
            int extremeCornerIndex0 = 0, extremeCornerIndex1 = 0, extremeCornerIndex2 = 0, extremeCornerIndex3 = 0;
            Vector3 maxCorner = corners[0];
            float maxRight = Vector3.Dot(camRight, maxCorner);
            float maxLeft = Vector3.Dot(camLeft, maxCorner);
            float maxUp = Vector3.Dot(camUp, maxCorner);
            float maxDown = Vector3.Dot(camDown, maxCorner);

            for (int cornerIdx = 1; cornerIdx < corners.Length; ++cornerIdx)
            {
                var crnr = corners[cornerIdx];
                var extRight = Vector3.Dot(camRight, crnr);
                var extLeft = Vector3.Dot(camLeft, crnr);
                var extUp = Vector3.Dot(camUp, crnr);
                var extDown = Vector3.Dot(camDown, crnr);

                if (extRight < maxRight) { maxRight = extRight; extremeCornerIndex0 = cornerIdx; }
                if (extLeft < maxLeft) { maxLeft = extLeft; extremeCornerIndex1 = cornerIdx; }
                if (extUp < maxUp) { maxUp = extUp; extremeCornerIndex2 = cornerIdx; }
                if (extDown < maxDown) { maxDown = extDown; extremeCornerIndex3 = cornerIdx; }
            }

            var up = corners[extremeCornerIndex2];
            var down = corners[extremeCornerIndex3];

            // In the (z, y) plane, each of U and D is the homogeneous line through a limiting
            // corner with slope +tanY or −tanY; their cross product is the point where the lines
            // meet, and dividing by z gives its (z, y), so UD_c.x is the depth from which both
            // corners sit exactly on the vertical edges of the view.
            var U = Vector3.Cross(new Vector3(up.z, up.y, 1.0f), new Vector3(1, camTanY, 0.0f));
            var D = Vector3.Cross(new Vector3(down.z, down.y, 1.0f), new Vector3(1, -camTanY, 0.0f));

            var U_D = Vector3.Cross(U, D);

            var UD_c = U_D / U_D.z;

            var right = corners[extremeCornerIndex0];
            var left = corners[extremeCornerIndex1];

            // The same construction in the (z, x) plane with ±tanX gives the depth that fits the
            // two horizontally limiting corners.
            var R = Vector3.Cross(new Vector3(right.z, right.x, 1.0f), new Vector3(1, -camTanX, 0.0f));
            var L = Vector3.Cross(new Vector3(left.z, left.x, 1.0f), new Vector3(1, camTanX, 0.0f));

            var R_L = Vector3.Cross(R, L);
            var RL_c = R_L / R_L.z;

            // The smaller depth lies further back along the view axis, so both pairs fit, and the
            // pair that did not set it keeps some margin.
            var lcb = Mathf.Min(UD_c.x, RL_c.x);

            // A weighted average of the two corner heights, each weighted by the other corner's
            // distance from lcb; with up.y = 2, down.y = −1 and both corners 4 units from lcb,
            // lookV = 0.5.
            var lookV = (up.y * (down.z - lcb) + down.y * (up.z - lcb)) / (down.z + up.z - 2 * lcb);
            var lookH = (right.x * (left.z - lcb) + left.x * (right.z - lcb)) / (right.z + left.z - 2 * lcb);

            // camera center is no longer at the center of captureBounds, so translate the larger
            //  space back to the captureBounds
            this.cameraRig.localRotation = captureRotation;
            // The camera-space offset is rotated back into the rig's parent space, and the camera
            // itself sits at the rig's origin.
            this.cameraRig.localPosition = captureRotation * new Vector3(lookH, lookV, lcb);
            this.captureCamera.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Frames only the content lying inside tableBounds, excluding the table itself. PROP and
        /// CUBIT items are collected in propBounds and every other type in cubitBounds; the first
        /// non-empty group decides the shot.
        /// </summary>
        public void FrameShotBoundedByTable(Transform rootT, Bounds tableBounds)
        {
            Bounds propBounds = new Bounds();
            Bounds cubitBounds = new Bounds();
            bool firstProp = true;
            bool firstCubit = true;

            var tableMin = tableBounds.min;
            var tableMax = tableBounds.max;
            foreach (SpaceObjectVC spaceObjectVC in rootT.GetComponentsInChildren<SpaceObjectVC>())
            {
                var itemType = spaceObjectVC.contentType;

                // Do not frame with the workspace table
                if (itemType == SpaceObject.Type.TABLE)
                {
                    continue;
                }

                Transform itemTransform = spaceObjectVC.transform;
                var localBounds = spaceObjectVC.localBounds;
                Bounds spaceBounds;
                // Both branches give bounds in rootT's space: a direct child needs only its local
                // TRS, while deeper objects go through the world matrices.
                if (itemTransform.parent == rootT)
                {
                    spaceBounds = WildMathExtensions.TransformBounds(Matrix4x4.TRS(itemTransform.localPosition, itemTransform.localRotation, itemTransform.localScale), localBounds);
                }
                else
                {
                    spaceBounds = WildMathExtensions.TransformBounds(rootT.worldToLocalMatrix * itemTransform.localToWorldMatrix, localBounds);
                }

                // Clipping to the table keeps anything hanging outside it from widening the shot.
                Vector3 spaceMin = Vector3.Max(tableMin, spaceBounds.min);
                Vector3 spaceMax = Vector3.Min(tableMax, spaceBounds.max);

                // A box turned inside out on any axis does not overlap the table at all, so it is
                // skipped.
                if (spaceMax.x < spaceMin.x ||
                    spaceMax.y < spaceMin.y ||
                    spaceMax.z < spaceMin.z)
                {
                    continue;
                }

                spaceBounds.SetMinMax(spaceMin, spaceMax);

                if (itemType == SpaceObject.Type.PROP || itemType == SpaceObject.Type.CUBIT)
                {
                    if (firstProp)
                    {
                        firstProp = false;
                        propBounds = spaceBounds;
                    }
                    else
                    {
                        propBounds.Encapsulate(spaceBounds);
                    }
                }
                else
                {
                    if (firstCubit)
                    {
                        firstCubit = false;
                        cubitBounds = spaceBounds;
                    }
                    else
                    {
                        cubitBounds.Encapsulate(spaceBounds);
                    }
                }
            }

            // Fallback order is propBounds, then cubitBounds, then the table itself.
            if (firstProp)
            {
                if (!firstCubit)
                {
                    propBounds = cubitBounds;
                }
                else
                {
                    propBounds = tableBounds;
                    // A table of 4×5×3 gets a height of 3, so the box's top is moved down to min.y
                    // + 3.
                    var tableSize = propBounds.size;
                    tableSize.y = Mathf.Min(tableSize.x, tableSize.y, tableSize.z); // 'reset' to cube of minimum dimension
                    propBounds.max = propBounds.min + tableSize;
                }
            }

            // Uses the default aspect of 1.
            FrameBounds(propBounds);
        }

        /// <summary>
        /// captureMaxBounds is read only on the BoundedByTable path.
        /// </summary>
        public void FrameShot(Transform rootT, Bounds captureMaxBounds)
        {
            switch (configSpaceFramingMethod.EnumValue)
            {
                case SpaceFramingMethod.Legacy:
                    FrameShotToSpaceBounds(rootT);
                    break;
                case SpaceFramingMethod.BoundedByTable:
                    FrameShotBoundedByTable(rootT, captureMaxBounds);
                    break;
            }
        }

        /// <summary>
        /// Call after FrameShot has placed the rig. The mask renders one layer only, e.g. layer 8
        /// gives 1 &lt;&lt; 8 = 256. An empty image or any exception is logged and never rethrown
        /// to the caller.
        /// </summary>
        public void TakeCapture(string spaceId, int layer)
        {
            try
            {
                captureCamera.cullingMask = (1 << layer);
                byte[] resBytes = TakeImage();
                if (resBytes != null && resBytes.Length > 0)
                {
                    Port.UploadFileInput input = Port.UploadFileInput.NewData(spaceId, "thumbnail", spaceId, ".png");
                    input.SetTag("thumbnail");
                    port.UploadData(input, resBytes);
                }
                else
                {
                    Debug.LogError("No Bytes in space picture");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Coudln't save space cubemap: " + ex.Message);
            }
        }

        /// <summary>
        /// Renders once, synchronously, into a temporary 512×512 target and returns the PNG bytes;
        /// both textures are destroyed before it returns.
        /// </summary>
        private byte[] TakeImage()
        {
            var renderTexture = new RenderTexture(SpaceThumbnailWidth, SpaceThumbnailWidth, 24);
            var outTex = new Texture2D(SpaceThumbnailWidth, SpaceThumbnailWidth, TextureFormat.RGB24, false);
            captureCamera.targetTexture = renderTexture;
            captureCamera.Render();

            // ReadPixels copies from whatever RenderTexture is active, so the target must be made
            // active first.
            RenderTexture.active = renderTexture;

            outTex.ReadPixels(new Rect(0, 0, SpaceThumbnailWidth, SpaceThumbnailWidth), 0, 0);

            UnityEngine.Object.Destroy(renderTexture);
            RenderTexture.active = null;

            var bytes = outTex.EncodeToPNG();
            UnityEngine.Object.Destroy(outTex);

            return bytes;
        }

        /// <summary>
        /// Renders captureCamera into a cubemap of side 512, flattens it into one texture and
        /// returns it as PNG bytes.
        /// </summary>
        private byte[] TakeCubemap()
        {
            // Cubemap from camera
            Cubemap cubemap = CubemapUtil.CreateCubemapFromCamera(captureCamera, SpaceThumbnailWidth);

            Texture2D capture2D = CubemapUtil.CombineCubemapToTexture(cubemap);
            UnityEngine.Object.Destroy(cubemap);
            var bytes = capture2D.EncodeToPNG();
            UnityEngine.Object.Destroy(capture2D);

            return bytes;
        }

        private void SetupThumbnailCameraForViewpoint(IViewpoint viewpoint)
        {
            if (!this.thumbnailCamera)
            {
                var thumbnailCameraGo = new GameObject("Thumbnail Camera", typeof(Camera));
                // Parented to the rig's parent without keeping world position, so the viewpoint's
                // position and rotation apply in that same local space.
                thumbnailCameraGo.transform.SetParent(this.cameraRig.parent, false);
                this.thumbnailCamera = thumbnailCameraGo.GetComponent<Camera>();
                this.thumbnailCamera.stereoTargetEye = StereoTargetEyeMask.None;
                this.thumbnailCamera.nearClipPlane = 0.01f;
                // The camera stays disabled so that it renders only while DoCapture enables it.
                this.thumbnailCamera.enabled = false;
            }
            else
            {
                // ProcessCaptureQueue deactivates the camera when the queue runs dry, so a later
                // batch must activate it again.
                this.thumbnailCamera.gameObject.SetActive(true);
            }

            var t = this.thumbnailCamera.transform;
            t.localPosition = viewpoint.Position;
            t.localRotation = viewpoint.Rotation;

            this.thumbnailCamera.fieldOfView = viewpoint.FOV;
            this.thumbnailCamera.cullingMask = thumbnailCaptureCullingMask;
        }

        /// <summary>
        /// Final step for one job. Clearing captureInProgress lets the coroutine go on to the next
        /// job whatever the outcome: compression errors are reported and passed to the job,
        /// cancelled jobs are dropped, and anything else is uploaded.
        /// </summary>
        private void OnViewpointThumbnailCompressed(ViewpointThumbnailUpdateJob job, Wild.Native.Image.FileFormat fmt, CompressImageResult rslt)
        {
            captureInProgress = false;
            if (rslt.exception != null)
            {
                this.port.Report(new Port.Report(rslt.exception, Port.Report.Level.Error));
                Debug.LogException(rslt.exception);
                job.job.Finish(rslt.exception);
                return;
            }
            if (job.job.status == AsyncJob<string>.Status.Canceled)
            {
                return;
            }
            string filename;
            // Only JPG and PNG map to a file name; any other format throws here.
            switch (fmt)
            {
                case Wild.Native.Image.FileFormat.JPG:
                    filename = "thumbnail.jpg";
                    break;
                case Wild.Native.Image.FileFormat.PNG:
                    filename = "thumbnail.png";
                    break;
                default:
                    throw new ArgumentException(string.Format("Unhandled case: {0}", fmt));
            }
            Port.UploadRawFileInput input = Port.UploadRawFileInput.NewFile(filename, rslt.compressedImage);
            // Once the upload succeeds, the viewpoint's content gets a "thumbnail" ref pointing at
            // the new file id, and the job finishes with that id.
            PortSdk.Instance.port.UploadRawFile(
                input, (Port.UploadRawFileOutput output, Port.Error error) => {
                    Port.Api api = PortSdk.Instance.port;
                    if (error.IsOk)
                    {
                        Port.ContentUpdate update = new Port.ContentUpdate(job.viewpointId);
                        Port.Ref thumbnail = new Port.Ref("thumbnail");
                        thumbnail.metadata.Set("wtag", "thumbnail");
                        thumbnail.metadata.Set("wref", output.fileinfo.id);
                        update.SetRef(thumbnail);
                        api.UpdateAtomicContent(update, null);
                        job.job.Finish(output.fileinfo.id);
                    }
                    else
                    {
                        job.job.Finish(error.exception);
                    }
                }
            );
        }

        /// <summary>
        /// Passes the captured pixels to port work for JPG compression; the callback carries the
        /// job and the format on to the upload step.
        /// </summary>
        private void OnViewpointThumbnailReady(ViewpointThumbnailUpdateJob job, Texture2D texture)
        {
            int width = texture.width;
            int height = texture.height;
            // This array refers to the texture's own memory, so the texture must outlive the
            // compression; ProcessCaptureQueue destroys it only after captureInProgress clears.
            NativeArray<byte> pixels = texture.GetRawTextureData<byte>();
            Wild.Native.Image.FileFormat fileFormat = Wild.Native.Image.FileFormat.JPG;
            this.port.RunWork(
                new CompressImageInput(
                    width, height, pixels, fileFormat,
                    (CompressImageResult result) => OnViewpointThumbnailCompressed(job, fileFormat, result)
                )
            );
        }

        /// <summary>
        /// Drains the queue one job at a time and stops when the queue is empty or processing is
        /// turned off.
        /// </summary>
        private IEnumerator ProcessCaptureQueue()
        {
            processCoroutineRunning = true;
            var waitUntilCaptureFinished = new WaitUntil(() => !captureInProgress);
            // Waits one frame before the queue is read.
            yield return null;
            if (viewpointThumbnailUpdateQueue != null && viewpointThumbnailUpdateQueue.Count > 0)
            {
                var dims = ViewpointThumbnailCaptureParams.dims;
                var aa = ViewpointThumbnailCaptureParams.antiAliasing;
                var renderTexture = new RenderTexture(
                    dims.x,
                    dims.y,
                    24,
                    RenderTextureFormat.ARGB32,
                    1);
                renderTexture.antiAliasing = aa;
                var resultTexture = new Texture2D(dims.x, dims.y, TextureFormat.ARGB32, false, false);
                while (viewpointThumbnailUpdateQueue.Count > 0 && this.allowProcessing)
                {
                    var job = viewpointThumbnailUpdateQueue.Dequeue();
                    // Jobs cancelled while they sat in the queue are dropped without being
                    // captured.
                    if (job.job.source.IsCancellationRequested)
                    {
                        continue;
                    }
                    var viewpointId = job.viewpointId;
                    IViewpoint viewpoint;
                    // A viewpoint that no longer exists is skipped with a warning, and the loop
                    // goes on to the next job.
                    if (!this.viewpointManager.TryGetViewpoint(viewpointId, out viewpoint))
                    {
                        Debug.LogWarning("Viewpoint " + viewpointId + " not found.  Skipping thumbnail update.");
                        continue;
                    }
                    SetupThumbnailCameraForViewpoint(viewpoint);
                    Texture2D capturedTex = null;
                    var captureEnumerator = DoCapture(
                        this.thumbnailCamera,
                        ViewpointThumbnailCaptureParams,
                        renderTexture,
                        resultTexture,
                        (tex) => { capturedTex = tex; OnViewpointThumbnailReady(job, tex); });
                    // Stepping the nested enumerator by hand lets its frame waits run inside this
                    // coroutine.
                    while (captureEnumerator.MoveNext())
                    {
                        yield return captureEnumerator.Current;
                    }
                    // Holds the loop until OnViewpointThumbnailCompressed clears the flag, so no
                    // more than one job is being captured or compressed at a time.
                    yield return waitUntilCaptureFinished;
                    if (capturedTex != null)
                    {
                        Destroy(capturedTex);
                    }
                }
                Destroy(resultTexture);
                Destroy(renderTexture);
                // Deactivated between batches; SetupThumbnailCameraForViewpoint activates it
                // again.
                this.thumbnailCamera?.gameObject.SetActive(false);
            }
            processCoroutineRunning = false;
        }

        /// <summary>
        /// Captures one frame from the camera over several frames and hands a new readable texture
        /// to the callback. The camera's enabled state, target and aspect are restored as soon as
        /// the frame has rendered.
        /// </summary>
        private IEnumerator DoCapture(
            Camera camera,
            CaptureParams captureParams,
            RenderTexture targetTexture,
            Texture2D resultTexture,
            Action<Texture2D> finishedCallback)
        {
            captureInProgress = true;
            var waitForEndOfFrame = new WaitForEndOfFrame();
            bool savedCameraEnabled = camera.enabled;
            RenderTexture savedActiveTexture = camera.activeTexture;
            float savedAspect = camera.aspect;

            var dims = captureParams.dims;
            var renderTex = new RenderTexture(
                dims.x,
                dims.y,
                24,
                RenderTextureFormat.ARGB32,
                1);
            renderTex.antiAliasing = captureParams.antiAliasing;
            camera.enabled = true;
            camera.targetTexture = renderTex;
            camera.aspect = captureParams.aspect;
            // The camera renders into renderTex during this frame, and control resumes after
            // rendering has finished.
            yield return waitForEndOfFrame;
            camera.enabled = savedCameraEnabled;
            camera.targetTexture = savedActiveTexture;
            camera.aspect = savedAspect;
            // Discards only the depth buffer, keeping the color that is read back below.
            renderTex.DiscardContents(false, true);
            yield return null;

            var copyTex = new Texture2D(dims.x, dims.y, TextureFormat.RGBA32, false);
            RenderTexture.active = renderTex;
            copyTex.ReadPixels(new Rect(0, 0, dims.x, dims.y), 0, 0, false);
            RenderTexture.active = null;
            Destroy(renderTex);
            yield return waitForEndOfFrame;
            // The callback owns copyTex; ProcessCaptureQueue destroys it once the job's
            // compression is done.
            finishedCallback.Invoke(copyTex);
        }

        /// <summary>
        /// Starts the two-second delay and records the job under the viewpoint id, so
        /// RequestViewpointThumbnailUpdate can hand out the same job until the delay ends.
        /// </summary>
        private AsyncJob<string> SumbitDelayedThumbnailRequest(string viewpointId)
        {
            if (delayedThumbnailRequests == null)
            {
                delayedThumbnailRequests = new Dictionary<string, AsyncJob<string>>();
            }
            var job = new AsyncJob<string>(
                this.port.RunDelayed(
                    ThumbnailDelayMS,
                    (Port.DelayParams api) => RunDelayedThumbnailRequest(viewpointId)
                )
            );
            delayedThumbnailRequests[viewpointId] = job;
            return job;
        }

        /// <summary>
        /// Returns the job's cancellation source so that the caller can cancel it; returns false
        /// when nothing is pending for the id.
        /// </summary>
        private bool RemoveDelayedThumbnailRequest(string viewpointId, out CancellationTokenSource cancellationTokenSource)
        {
            if (delayedThumbnailRequests == null)
            {
                cancellationTokenSource = null;
                return false;
            }
            if (delayedThumbnailRequests.TryGetValue(viewpointId, out AsyncJob<string> job))
            {
                delayedThumbnailRequests.Remove(viewpointId);
                cancellationTokenSource = job.source;
                return true;
            }
            cancellationTokenSource = null;
            return false;
        }

        private void RemoveAndCancelDelayedThumbnailRequest(string viewpointId)
        {
            if (RemoveDelayedThumbnailRequest(viewpointId, out CancellationTokenSource cancellationTokenSource))
            {
                cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Runs when the delay ends; it moves the job out of the waiting dictionary into the
        /// capture queue.
        /// </summary>
        private void RunDelayedThumbnailRequest(string viewpointId)
        {
            if (delayedThumbnailRequests == null)
            {
                return;
            }
            var job = delayedThumbnailRequests[viewpointId];
            delayedThumbnailRequests.Remove(viewpointId);
            QueueViewpointThumbnailUpdate(viewpointId, job);
        }

        private void QueueViewpointThumbnailUpdate(
            string viewpointId,
            AsyncJob<string> job)
        {
            if (viewpointThumbnailUpdateQueue == null)
            {
                viewpointThumbnailUpdateQueue = new Queue<ViewpointThumbnailUpdateJob>();
            }
            viewpointThumbnailUpdateQueue.Enqueue(new ViewpointThumbnailUpdateJob(viewpointId, job));
            // If processing is off or the coroutine is already running, the job just waits: the
            // running loop picks it up, or StartProcessing does later.
            if (this.allowProcessing)
            {
                if (!processCoroutineRunning)
                {
                    StartCoroutine(ProcessCaptureQueue());
                }
            }
        }

        /// <summary>
        /// A repeated request during the delay returns the pending job; once that job has moved to
        /// the queue, a new request starts a new job and a new delay.
        /// </summary>
        public AsyncJob<string> RequestViewpointThumbnailUpdate(string viewpointId)
        {
            if (delayedThumbnailRequests != null && delayedThumbnailRequests.TryGetValue(viewpointId, out AsyncJob<string> job))
            {
                return job;
            }
            return SumbitDelayedThumbnailRequest(viewpointId);
        }

        /// <summary>
        /// Affects only requests still in their delay; a job already queued is not removed here,
        /// though Flush removes both.
        /// </summary>
        public void CancelViewpointThumbnailUpdate(string viewpointId)
        {
            RemoveAndCancelDelayedThumbnailRequest(viewpointId);
        }

        // Drops every thumbnail job not yet captured (waiting or queued), cancelling each.
        public void Flush()
        {
            // The keys are copied first because each cancellation removes its entry from the
            // dictionary.
            if (delayedThumbnailRequests != null)
                foreach (var viewpointId in new List<string>(delayedThumbnailRequests.Keys))
                    RemoveAndCancelDelayedThumbnailRequest(viewpointId);
            while (viewpointThumbnailUpdateQueue != null && viewpointThumbnailUpdateQueue.Count > 0)
                viewpointThumbnailUpdateQueue.Dequeue().job.Cancel();
        }
    }
}
