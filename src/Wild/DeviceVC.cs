/*
 * Tracks one tracked device of a person and decides whether it belongs to the space currently
 * shown. SetData stores the latest device record. SetSpaceData stores a layer key, and when the
 * key makes the device active, it looks up a layer index through LayerManager and moves the whole
 * hierarchy onto that layer. A device holds at most one ToolVC: AttachTool first tears down any
 * previous tool, then parents the new one at the device origin. Subclasses override SetData to
 * place and show themselves from the stored record.
 */
namespace Wild
{
    using UnityEngine;
    
    using Port;
    using Transform = UnityEngine.Transform;

    public class DeviceVC : VCComponent
    {
        public Transform offsetT, legacyOffsetT;
        public ToolVC tool { get; private set; }

        #region FIELDS

        protected DeviceSerializer data;
        protected string layerKey;
        #endregion

        #region MOD

        #region PROPERTIES

        public VR.DeviceType deviceType;
        /// <summary>
        /// True only when a layer key has been received and it either equals the current space id
        /// or starts with "_pf"; a null key yields false.
        /// </summary>
        public bool activeInSpace { get { return layerKey != null && (layerKey == space.id || layerKey.StartsWith("_pf")); } }
        public bool online { get { return data.online; } }
        /// <summary>
        /// Falls back to Role.None until the first device record arrives.
        /// </summary>
        public VR.Role role { get { return data != null ? (VR.Role)data.role : VR.Role.None; } }

        #endregion

        #region API
        public virtual void SetData(DeviceSerializer data)
        {
            this.data = data;
        }


        public virtual void SetSpaceData(StringSerializer data)
        {
            // An unchanged key returns early, so repeated identical messages skip the layer lookup
            // and the recursive layer change.
            if (data.value == layerKey)
            {
                return;
            }

            this.layerKey = data.value;

            // A key for another space is still stored, but the current layer is left as it is.
            if (activeInSpace)
            {
                int l;
                // If the key cannot be resolved to a layer index, the key stays stored and the
                // layer is not changed.
                if (!LayerManager.Find(this.layerKey, out l))
                {
                    Debug.LogWarning("Unable to set Device to the layerKey: " + this.layerKey);
                    return;
                }
                if (layer != l)
                {
                    SetLayerRecursive(l);
                }
            }
        }

        // Device Tools

        public void AttachTool(ToolVC t)
        {
            // Detaching first destroys the previous tool's GameObject, so only one tool is ever
            // parented here.
            DetachTool();
            tool = t;
            tool.Attach(this);
            // Passing false keeps the tool's local transform values, and zeroing the local
            // position then puts it at the device origin.
            tool.transform.SetParent(transform, false);
            tool.transform.localPosition = Vector3.zero;
        }

        public void DetachTool()
        {
            if (tool != null)
            {
                // The tool is detached against the current space before its GameObject is
                // destroyed and the reference cleared.
                tool.Dettach(space);
                Destroy(tool.gameObject);
                tool = null;
            }
        }

        #endregion

        #endregion
    }
}
