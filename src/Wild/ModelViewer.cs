/*
 * Keeps three preview views, of which only the one matching the view mode is active; the mode
 * comes from the prop or file type. PlaceObject stores the model's parent, local pose and active
 * state, then reparents the model onto the active view's stage. FinishWithModel puts all of these
 * back, and switching view modes or placing another model calls it first. CenterCamera reads the
 * bounds PlaceObject stored, so it belongs after PlaceObject; it and Update set yaw, pitch,
 * distance and focus, from which UpdateCamera poses the camera.
 */
using System;
using Jalvofen;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// The import preview: shows the model, image or material being imported on a stage of its own, frames it with
    /// the view's camera (orbit and zoom while it has focus) and takes thumbnails. A placed model is given back
    /// to its own parent and pose by FinishWithModel.
    /// </summary>
    public class ModelViewer : WildspaceComponent
    {
        public enum ViewMode { Model, Material, Image }

        [SerializeField] ModelView modelView;
        [SerializeField] MaterialView materialView;
        [SerializeField] ImageView imageView;
        [SerializeField] float orbitSpeed = 4f;
        [SerializeField] float zoomSpeed = 0.1f;
        [SerializeField] float defaultYaw = 45f;
        [SerializeField] float defaultPitch = 30f;

        public Action OnViewChanged;

        /// <summary>
        /// Starts as Model, so the SetDisplayMode call in Awake sees no change and raises no
        /// OnViewChanged.
        /// </summary>
        public ViewMode currentViewMode { get; private set; } = ViewMode.Model;
        public Prop.PropType currentMode { get; private set; } = Prop.PropType.NONE;
        public Transform currentModel { get; private set; }
        public Camera currentCamera => currentView.viewCamera;
        public float modelSize { get; private set; } = 1f;
        public Units.UnitTypes modelUnits { get; private set; } = Units.UnitTypes.M;
        public Material activeMaterial { get; private set; }

        public bool boundingBoxVisible
        {
            get { return showBoundingBox; }
            set
            {
                showBoundingBox = value;
                // The box is shown only while a model is placed, even when the flag is on.
                boundingBox.SetActive(value && currentModel);
            }
        }

        ModelViewerView currentView
        {
            get
            {
                switch (currentViewMode)
                {
                    case ViewMode.Material: return materialView;
                    case ViewMode.Image: return imageView;
                    default: return modelView;
                }
            }
        }

        ModelViewerView[] views => new ModelViewerView[] { modelView, materialView, imageView };

        GameObject boundingBox;
        bool showBoundingBox;
        Bounds modelBounds;
        ImportMetadata modelMetadata;
        Transform originalParent;
        /// <summary>
        /// Meaningful only while currentModel is set; FinishWithModel restores the model from them.
        /// </summary>
        Vector3 originalPosition, originalScale;
        Quaternion originalRotation;
        bool originalActive;

        bool hasFocus, mouseOver;
        /// <summary>
        /// Orbit state: the angles are in degrees, and distance is measured from focus in world
        /// units.
        /// </summary>
        float yaw, pitch, distance;
        Vector3 focus;

        void Awake()
        {
            if (!modelView) modelView = CreateView<ModelView>("ModelView");
            if (!materialView) materialView = CreateView<MaterialView>("MaterialView");
            if (!imageView) imageView = CreateView<ImageView>("ImageView");
            // The material view shows materials on a sphere. One is made if none was assigned, and
            // its collider is removed so only the renderer is left.
            if (!materialView.sphereRen)
            {
                var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(sphere.GetComponent<Collider>());
                sphere.transform.SetParent(materialView.stage, false);
                materialView.sphereRen = sphere.GetComponent<MeshRenderer>();
            }
            boundingBox = new GameObject("BoundingBox");
            boundingBox.SetActive(false);
            // NONE maps to the model view, and false keeps every camera disabled until something
            // is shown.
            SetDisplayMode(Prop.PropType.NONE, false);
        }

        T CreateView<T>(string viewName) where T : ModelViewerView
        {
            var viewObject = new GameObject(viewName);
            viewObject.transform.SetParent(transform, false);
            return viewObject.AddComponent<T>();
        }

        void Update()
        {
            // Orbiting and zooming need focus and a placed model, and the flat image view allows
            // neither.
            if (!hasFocus || !currentModel || currentViewMode == ViewMode.Image) return;

            if (Input.GetMouseButton(0))
            {
                yaw += Input.GetAxis("Mouse X") * orbitSpeed;
                // Pitch stays within ±89 degrees, so the camera never looks straight up or
                // straight down.
                pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * orbitSpeed, -89f, 89f);
            }
            if (mouseOver)
            {
                // Each scroll step scales distance: with zoomSpeed 0.1, a scroll of +1 gives
                // distance * 0.9. Distance never goes below the near plane, and the far plane
                // moves out so the model stays in range.
                distance = Mathf.Max(distance * (1f - Input.mouseScrollDelta.y * zoomSpeed), currentCamera.nearClipPlane);
                float radius = Mathf.Max(modelBounds.extents.magnitude * currentView.stage.lossyScale.x, 0.01f);
                currentCamera.farClipPlane = distance + radius * 4f;
            }
            UpdateCamera();
        }

        /// <summary>
        /// Images and videos use the flat view; every other file type is previewed as a model.
        /// </summary>
        public void SetDisplayMode(Importer.FileType fileType)
        {
            switch (fileType)
            {
                case Importer.FileType.IMAGE:
                case Importer.FileType.EXTENDED_IMAGE:
                    SetDisplayMode(Prop.PropType.IMAGE);
                    break;
                case Importer.FileType.VIDEO:
                case Importer.FileType.EXTENDED_VIDEO:
                    SetDisplayMode(Prop.PropType.VIDEO);
                    break;
                default:
                    SetDisplayMode(Prop.PropType.MODEL);
                    break;
            }
        }

        public void SetDisplayMode(Prop.PropType mode, bool showView = true)
        {
            ViewMode viewMode = ViewMode.Model;
            if (mode == Prop.PropType.MATERIAL) viewMode = ViewMode.Material;
            else if (mode == Prop.PropType.IMAGE || mode == Prop.PropType.VIDEO) viewMode = ViewMode.Image;

            bool changed = viewMode != currentViewMode;
            // The model sits on the old view's stage, so it goes back to its owner before another
            // stage becomes active.
            if (changed && currentModel) FinishWithModel();

            currentMode = mode;
            currentViewMode = viewMode;
            foreach (var view in views)
            {
                view.gameObject.SetActive(view == currentView);
                // Only the current view's camera renders, and only when showView is set.
                view.viewCamera.enabled = view == currentView && showView;
            }
            // The box moves to the active stage and keeps its local pose.
            boundingBox.transform.SetParent(currentView.stage, false);
            currentView.SetModelScale(modelSize);

            if (changed) OnViewChanged?.Invoke();
        }

        public void PlaceObject(Transform t)
        {
            // The bounds come from the model's own hierarchy; the metadata is null when the object
            // has no ImportMetadata.
            PlaceObject(t, JalvofenHelper.GetLocalBounds(t), t.GetComponent<ImportMetadata>());
        }

        public void PlaceObject(Transform t, Bounds bounds, ImportMetadata importMetadata)
        {
            // Placing the same model again keeps the pose stored the first time, not its pose on
            // the stage.
            if (currentModel != t)
            {
                FinishWithModel();
                originalParent = t.parent;
                originalPosition = t.localPosition;
                originalRotation = t.localRotation;
                originalScale = t.localScale;
                originalActive = t.gameObject.activeSelf;
                currentModel = t;
            }
            modelBounds = bounds;
            modelMetadata = importMetadata;

            // stand the model on the stage's origin
            t.SetParent(currentView.stage, false);
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            // The bounds are in the model's own space, so with identity rotation and unit scale
            // this puts the bottom centre at the stage origin: center (1, 2, 3) and min.y 0.5 give
            // (-1, -0.5, -3).
            t.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
            t.gameObject.SetActive(true);

            if (currentViewMode == ViewMode.Material)
            {
                var renderer = t.GetComponentInChildren<Renderer>();
                // The sphere takes the first renderer's material, if that renderer has one.
                if (renderer && renderer.sharedMaterial) materialView.sphereRen.sharedMaterial = renderer.sharedMaterial;
            }

            boundingBox.transform.SetParent(currentView.stage, false);
            // The box's base rests on the stage origin as the model's does, and its scale is the
            // size of the bounds.
            boundingBox.transform.localPosition = new Vector3(0f, bounds.extents.y, 0f);
            boundingBox.transform.localRotation = Quaternion.identity;
            boundingBox.transform.localScale = bounds.size;
            boundingBox.SetActive(showBoundingBox);

            currentView.SetModelScale(modelSize);
        }

        public void CenterCamera()
        {
            Camera cam = currentCamera;
            float stageScale = currentView.stage.lossyScale.x;
            focus = currentView.stage.TransformPoint(new Vector3(0f, modelBounds.extents.y, 0f));
            float radius = Mathf.Max(modelBounds.extents.magnitude * stageScale, 0.01f);
            // fieldOfView is vertical and fov * aspect stands for the horizontal angle, so the
            // narrower of the two is used. At distance radius / sin(halfFov) the bounding sphere
            // just fits that angle. Worked: radius 1, fov 60 and aspect 1.5 give a half angle of
            // 30°, distance 2, near max(0, 0.02) = 0.02 and far 6.
            float halfFov = Mathf.Min(cam.fieldOfView, cam.fieldOfView * cam.aspect) * 0.5f * Mathf.Deg2Rad;
            distance = radius / Mathf.Sin(halfFov);
            cam.nearClipPlane = Mathf.Max(distance - radius * 2f, distance * 0.01f);
            cam.farClipPlane = distance + radius * 4f;

            bool flat = currentViewMode == ViewMode.Image;
            // The image view looks straight on; models get the default yaw and pitch.
            yaw = flat ? 0f : defaultYaw;
            pitch = flat ? 0f : defaultPitch;
            UpdateCamera();
        }

        void UpdateCamera()
        {
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            Transform cameraTransform = currentCamera.transform;
            cameraTransform.rotation = rotation;
            // Backing off along the camera's own forward axis keeps focus at the centre of the
            // view.
            cameraTransform.position = focus - rotation * Vector3.forward * distance;
        }

        public void SetModelUnits(Units.UnitTypes units)
        {
            modelUnits = units;
        }

        // size: meters per model unit
        public void SetModelSize(float size)
        {
            modelSize = size;
            currentView.SetModelScale(size);
            // A new size changes the model's world extent, so the camera is fitted again.
            if (currentModel) CenterCamera();
        }

        public void SetActiveMaterial(Material mat)
        {
            activeMaterial = mat;
            // Outside material mode the material is only stored.
            if (currentViewMode == ViewMode.Material && mat) materialView.sphereRen.sharedMaterial = mat;
        }

        /// <summary>
        /// All three cameras share one target and aspect, so switching views keeps the same output.
        /// </summary>
        public void SetRenderTexture(RenderTexture tex, float aspect)
        {
            foreach (var view in views)
            {
                view.viewCamera.targetTexture = tex;
                view.viewCamera.aspect = aspect;
            }
        }

        public byte[] TakePicture(Vector2Int size, bool showBackground)
        {
            Camera cam = currentCamera;
            // Every camera and render state changed below is saved here and restored before
            // returning.
            RenderTexture previousTarget = cam.targetTexture;
            RenderTexture previousActive = RenderTexture.active;
            CameraClearFlags previousFlags = cam.clearFlags;
            Color previousBackground = cam.backgroundColor;
            float previousAspect = cam.aspect;

            // Has a 24-bit depth buffer; temporary textures are pooled and released at the end.
            RenderTexture target = RenderTexture.GetTemporary(size.x, size.y, 24);
            cam.targetTexture = target;
            // The aspect matches the picture, so the image is not stretched.
            cam.aspect = (float)size.x / size.y;
            if (!showBackground)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = WildColor.DARK_GRAY;
            }
            cam.Render();

            // ReadPixels copies from RenderTexture.active, so the target is made active first.
            RenderTexture.active = target;
            // RGB24 has no alpha, so the result is an opaque JPEG at quality 90.
            var picture = new Texture2D(size.x, size.y, TextureFormat.RGB24, false);
            picture.ReadPixels(new Rect(0, 0, size.x, size.y), 0, 0);
            picture.Apply();

            RenderTexture.active = previousActive;
            cam.targetTexture = previousTarget;
            cam.clearFlags = previousFlags;
            cam.backgroundColor = previousBackground;
            cam.aspect = previousAspect;
            // Released only after the camera no longer targets it.
            RenderTexture.ReleaseTemporary(target);

            byte[] data = picture.EncodeToJPG(90);
            // The texture is needed only for encoding, so it is destroyed to free its memory.
            Destroy(picture);
            return data;
        }

        public void FinishWithModel(bool hideView = false)
        {
            if (currentModel)
            {
                // SetParent with false keeps local values, which are then set back to the stored
                // ones.
                currentModel.SetParent(originalParent, false);
                currentModel.localPosition = originalPosition;
                currentModel.localRotation = originalRotation;
                currentModel.localScale = originalScale;
                currentModel.gameObject.SetActive(originalActive);
            }
            currentModel = null;
            modelMetadata = null;
            boundingBox.SetActive(false);

            if (hideView)
            {
                // Disables all three cameras, not only the current one.
                foreach (var view in views) view.viewCamera.enabled = false;
            }
        }

        public void Cancel()
        {
            FinishWithModel(true);
            // Also drops focus, hover, the active material and the mode; the view mode stays as it
            // was.
            hasFocus = mouseOver = false;
            activeMaterial = null;
            currentMode = Prop.PropType.NONE;
        }

        public void SetFocus(bool focused)
        {
            hasFocus = focused;
        }

        public void OnMouseEnter()
        {
            mouseOver = true;
        }

        public void OnMouseExit()
        {
            mouseOver = false;
        }

        // The material of the collider's renderer drawn at the given triangle of the collider's mesh.
        public static Material ColliderMaterial(Collider collider, int triangleIndex)
        {
            // Triangle indices run through the submeshes in order, so the index is matched by
            // adding up each submesh's triangle count. Worked: submeshes of 10 and 5 triangles and
            // index 12 give running totals of 10, then 15, so materials[1]. A negative index, a
            // collider that is not a mesh collider, a single material or an index past the counted
            // submeshes all fall back to the first material.
            var renderer = collider.GetComponent<Renderer>();
            if (!renderer) return null;

            Material[] materials = renderer.sharedMaterials;
            var meshCollider = collider as MeshCollider;
            if (triangleIndex >= 0 && meshCollider && meshCollider.sharedMesh && materials.Length > 1)
            {
                Mesh mesh = meshCollider.sharedMesh;
                int first = 0;
                for (int i = 0; i < mesh.subMeshCount && i < materials.Length; i++)
                {
                    first += mesh.GetTriangles(i).Length / 3;
                    if (triangleIndex < first) return materials[i];
                }
            }
            return renderer.sharedMaterial;
        }
    }
}
