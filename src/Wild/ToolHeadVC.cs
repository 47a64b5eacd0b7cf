namespace Wild
{
    using Gltf.Unity;
    using System;
    using UnityEngine;

    /// <summary>
    /// Visual side of a tool head: colours its background disc and lines up its cursor with the
    /// tool body's cursor on attach.
    /// </summary>
    public abstract class ToolHeadVC : ToolVC
    {
        /// <summary>
        /// The background disc of the tool head.
        /// </summary>
        public MeshRenderer backgroundDisc;

        // constants
        private const float kEmissiveIntensity = 0.75f;


        public Color toolHeadColor = Color.white;


        [Tooltip("Transform of the cursor visuals.  Moved to the position of the tool body cursor upon attachment.  Can be left blank if the cursor should not be moved.")]
        [SerializeField]
        private Transform cursorOrigin;

        protected ToolBodyVC toolBody;

        protected virtual void Awake()
        {
            // A head already attached when it wakes keeps its disc hidden.
            if (attached && backgroundDisc != null)
            {
                backgroundDisc.gameObject.SetActive(false);
            }

            if (backgroundDisc != null)
            {
                var material = backgroundDisc.material; //If we don't want the materal in the editor to be the same as materail at runtime, don't use the sharedMaterial
                backgroundDisc.material.color = toolHeadColor;
                material.EnableKeyword("_EMISSION");
                // Emission uses the head colour scaled by 0.75 on all four channels, so white
                // gives (0.75, 0.75, 0.75, 0.75).
                material.SetColor(PBRShaders.emissionColorParamId, toolHeadColor * kEmissiveIntensity);
            }
        }

        /// <summary>
        /// Applies a ToolBodyVC to have interactions proxied through.
        /// Must be applied if you want an input gesture to apply to this tool for discrete and continued.
        /// This function is NOT thread-safe.
        /// </summary>
        /// <param name="toolBody"></param>
        public void AttachToToolBody(ToolBodyVC toolBody)
        {
            // A second body cannot replace the first; DettachFromToolBody must clear it before
            // another is set.
            if (this.toolBody != null)
            {
                throw new System.InvalidOperationException("ToolHeadVC already associated with ToolBodyVC");
            }

            this.toolBody = toolBody;
        }

        /// <summary>
        /// Disconnects ToolBodyVC for interaction proxying.  For example, if a hand goes out of tracking range.
        /// This function is NOT thread-safe
        /// </summary>
        public void DettachFromToolBody()
        {
            toolBody = null;
        }

        public override void Attach(DeviceVC device)
        {
            // Precondition order matters: a body must be set first, then the device must match the
            // body's device.
            if (toolBody == null)
            {
                throw new System.InvalidOperationException("ToolHeadVC not attached to a ToolBodyVC.  AttachToToolBody should be called prior to calling Attach.");
            }

            if (toolBody.device != device)
            {
                throw new System.InvalidOperationException("ToolHeadVC not attached to the same DeviceVC as tool body.");
            }

            base.Attach(device);

            if (cursorOrigin)
            {
                // Only the local position is copied, so rotation and scale of the cursor visuals
                // stay as authored.
                cursorOrigin.localPosition = device.tool.cursor.transform.localPosition;
            }

            //When attached, hide the background disc if found.
            if (backgroundDisc != null)
            {
                backgroundDisc.gameObject.SetActive(false);
            }
        }

        protected virtual void OnDestroy()
        {
            if (backgroundDisc != null && backgroundDisc.material != null)
            {
                // Destroys the per-renderer material made by reading .material in Awake, so it
                // does not outlive this object.
                Destroy(backgroundDisc.material);
            }
        }

        protected override void UpdateControllerModel(ControllerModelVC model)
        {
            base.UpdateControllerModel(model);
        }
    }
}
