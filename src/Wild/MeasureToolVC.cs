/*
 * Renders the state a MeasureToolSerializer carries: a ray under rayFrame, a cursor under the
 * space view, and a text readout under readoutFrame. UpdateData decodes packedFlags into
 * visibility and hands each part to its Show method. Each visual is created from the prefabs in
 * MeasureToolVCResources the first time it is needed, and after that it is only toggled active.
 * Dettach destroys the cursor, which is parented to the space rather than to the tool.
 */
using System;
using UnityEngine;

namespace Wild
{
    public class MeasureToolVC : ToolHeadVC
    {
        [SerializeField]
        MeasureToolVCResources resources;

        [SerializeField]
        private Transform rayFrame = null;

        [SerializeField]
        private Transform readoutFrame = null;

        //
        // View data storage. These are persistent so we don't destroy/re-instantiate when we don't need to

        // TextView for measurement readout
        TextView readoutView = null;

        // cursorVis - The spatial cursor tool visualization
        Transform cursorVis = null;

        // raycastVis - The tool ray visualization
        ToolRaycastVC raycastVis = null;

        //
        // Overrides

        public override void Attach(DeviceVC device)
        {
            base.Attach(device);
        }

        /// <summary>
        /// Width given to each ray visual when it is created.
        /// </summary>
        const float rayWidth = 0.003f;

        public override void Dettach(SpaceVC space)
        {
            if(cursorVis) {
                Destroy(cursorVis.gameObject);
                cursorVis = null;
            }

            base.Dettach(space);
        }

        //
        // Visibility

        void ShowRaycastCursor(bool visible)
        {
            if(visible && ! cursorVis) {
                // Parented to space.viewT so that the space-local cursorPos and cursorDir apply
                // directly as its local transform.
                cursorVis = Instantiate(resources.cursorPrefab, space.viewT, false).transform;
                cursorVis.SetLayerRecursively(layer);
            }
            cursorVis?.gameObject.SetActive(visible);
        }

        void ShowRaycast(bool visible)
        {
            if(visible && ! raycastVis) {
                var raycastVisObj = Instantiate(resources.raycastPrefab, rayFrame, false);
                raycastVisObj.SetLayerRecursively(gameObject.layer);
                raycastVis = raycastVisObj.GetComponent<ToolRaycastVC>();
                raycastVis.RayWidth = rayWidth;
                // The ray visual receives its width and reference transform once, at creation.
                raycastVis.reference = person.transform;
            }
            raycastVis?.gameObject.SetActive(visible);
        }

        void ShowReadout(string text)
        {
            // A null or empty text hides the readout and never instantiates it.
            if(! string.IsNullOrEmpty(text)) {
                if(! readoutView) {
                    var readoutObj = Instantiate(resources.readoutPrefab.gameObject, readoutFrame, false);
                    readoutObj.SetLayerRecursively(layer);
                    readoutView = readoutObj.GetComponent<TextView>();
                }
                readoutView.gameObject.SetActive(true);
                readoutView.text = text;
            } else {
                readoutView?.gameObject.SetActive(false);
            }
        }

        public override void UpdateData(Port.ISerializer newData)
        {
            base.UpdateData(newData);
            if(newData is MeasureToolSerializer data) {
                // Data that arrives before attach is ignored, since the visuals need the space and
                // frames.
                if(! attached) {
                    return;
                }

                // For example, 0x3 shows both ray and cursor, and 0x2 shows only the cursor.
                Flags flags = (Flags)data.packedFlags;
                var rayVisible  = flags.HasFlag(Flags.RaycastVis);
                var showCursor  = flags.HasFlag(Flags.CursorVis);

                ShowRaycast(rayVisible);
                if(rayVisible) {
                    raycastVis.RayDist  = data.rayDist;
                }
                ShowRaycastCursor(showCursor);
                if(showCursor) {
                    cursorVis.localPosition     = data.cursorPos;
                    cursorVis.localRotation     = Quaternion.LookRotation(data.cursorDir);
                    cursorVis.localScale        = Vector3.one * data.cursorScale;
                }
                ShowReadout(data.readout);
            }
        }

        /// <summary>
        /// These values mirror the bits the controller writes through raycastVisible and
        /// cursorVisible.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None        = 0x0,
            RaycastVis  = 0x1,
            CursorVis   = 0x2,
        }
    }

    [CreateAssetMenu(menuName = "Wild/MeasureToolVCResources")]
    public class MeasureToolVCResources : ScriptableObject
    {
        /// <summary>
        /// Prefabs assigned on the asset; the Show methods instantiate them lazily.
        /// </summary>
        public GameObject cursorPrefab;
        public GameObject raycastPrefab;
        public TextView readoutPrefab;
    }
}
