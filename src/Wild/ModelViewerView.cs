using UnityEngine;

namespace Wild
{
    // One stage of the import preview: a camera looking at a stage the previewed model is placed on.
    public abstract class ModelViewerView : WildspaceComponent
    {
        public Camera viewCamera;
        public Transform stage;

        public abstract void SetModelScale(float scale);

        /// <summary>
        /// Protected virtual, so subclasses that add an Awake must call this one.
        /// </summary>
        protected virtual void Awake()
        {
            if (!stage)
            {
                stage = new GameObject("Stage").transform;
                stage.SetParent(transform, false);
            }
            if (!viewCamera)
            {
                var cameraObject = new GameObject("Camera");
                cameraObject.transform.SetParent(transform, false);
                viewCamera = cameraObject.AddComponent<Camera>();
                // The camera starts off; ModelViewer turns on only the current view's camera.
                viewCamera.enabled = false;
            }
        }
    }

    // Models are shown at their real size: the stage scales them by the size of one model unit in meters.
    public class ModelView : ModelViewerView
    {
        public override void SetModelScale(float scale)
        {
            // Uniform scale: 0.01 meters per unit shrinks a 100-unit model to 1 m. ModelViewer
            // reads only lossyScale.x for this reason.
            stage.localScale = Vector3.one * scale;
        }
    }
}
