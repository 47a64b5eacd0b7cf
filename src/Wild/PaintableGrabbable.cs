/*
 * Applies paint requests to a grabbable item whose content carries a color and a material id.
 * Paint compares the request with the current content and skips requests that would change
 * nothing. Otherwise it sends one atomic content update through port. The returned result holds
 * the update captured before the change and the one applied.
 */
using System.Collections.Generic;
using Port;
using UnityEngine;
using Color = UnityEngine.Color;

namespace Wild
{
    public class PaintableGrabbable : SpaceObjectGrabbable, IPaintable
    {
        public ContentPainted paintContent => content as ContentPainted;

        virtual public Color currentColor => PortSdk.PortColor(paintContent.color);
        public Port.Vec4 currentPortColor => paintContent.color;
        virtual public string currentMaterialId => paintContent.materialId;

        /// <summary>
        /// Converts to Port.Vec4, then compares channel by channel with Mathf.Approximately;
        /// content that is not ContentPainted never matches.
        /// </summary>
        bool IsColor(Color color)
        {
            ContentPainted paintContent = this.paintContent;
            if (paintContent == null)
                return false;
            Port.Vec4 qColor = PortSdk.PortVec(color);
            return Mathf.Approximately(paintContent.color.X, qColor.X) && Mathf.Approximately(paintContent.color.Y, qColor.Y) && Mathf.Approximately(paintContent.color.Z, qColor.Z) && Mathf.Approximately(paintContent.color.W, qColor.W); // color space problem
        }

        bool IsMaterial(string materialId)
        {
            ContentPainted paintContent = this.paintContent;
            if (paintContent == null)
                return false;
            return materialId == paintContent.materialId;
        }

        /// <summary>
        /// An empty list means nothing was sent; otherwise the list has one successful result. A
        /// material id that is empty or "-" paints a plain color and clears the material; any other
        /// id sets that material along with the color.
        /// </summary>
        public virtual List<PaintResults> Paint(Color color, string materialId)
        {
            var results = new List<PaintResults>();
            PaintResults r = new PaintResults();
            r.succesfull = false;
            if (IsColor(color) && IsMaterial(materialId))
                return results;

            // setup undo
            var paintUpdateBefore = new ContentPaintedUpdate(this.paintContent.id);
            paintUpdateBefore.color = this.paintContent.color;
            paintUpdateBefore.materialId = this.paintContent.materialId;

            CommandBuilder com = new CommandBuilder();
            
            ContentPaintedUpdate paintUpdateAfter = new ContentPaintedUpdate(this.paintContent.id);
            if (!IsValidMaterial(materialId))
            {
                // Nothing to do when the color already matches and no real material is present.
                if (Same(this.paintContent.color, color) && !IsValidMaterial(currentMaterialId))
                    return results;
                
                paintUpdateAfter.color = PortSdk.PortVec(color);
                paintUpdateAfter.materialId = null;
                com.AddUpdateAtomicContent(paintUpdateAfter);
            }
            else
            {
                // Re-applying the same material is skipped even if the color differs.
                if (paintContent.materialId == materialId) // was material
                    return results;
                paintUpdateAfter.color = PortSdk.PortVec(color);
                paintUpdateAfter.materialId = materialId;
                com.AddUpdateAtomicContent(paintUpdateAfter);
            }
            port.RunCommands(com, null);
            r.succesfull = true;
            r.paintUpdateBefore = paintUpdateBefore;
            r.paintUpdateAfter = paintUpdateAfter;
            results.Add(r);
            return results;
        }

        /// <summary>
        /// Null, empty and "-" all mean no material.
        /// </summary>
        static private bool IsValidMaterial(string id)
        {
            if (string.IsNullOrEmpty(id) ||
                id == "-")
                return false;
            return true;
        }

        /// <summary>
        /// Compares raw Vec4 channels with Color channels without converting either side.
        /// </summary>
        static private bool Same(Port.Vec4 a, Color c)
        {
            return Mathf.Approximately(a.X, c.r) && Mathf.Approximately(a.Y, c.g) && Mathf.Approximately(a.Z, c.b) && Mathf.Approximately(a.W, c.a); // color space problem
        }
    }
}
