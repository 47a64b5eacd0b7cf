/*
 * Base view controller for painted content. Each content update forwards the color to the effects
 * component, and forwards the material id too unless that material was already applied.
 */
using Port;
using UnityEngine;
using Color = UnityEngine.Color;

namespace Wild
{
    public abstract class PaintableVC : SpaceObjectVC
    {
        public ContentPainted paintedContent => content as ContentPainted;

        public Color color => PortSdk.PortColor(paintedContent.color);
        public string materialId => paintedContent.materialId;

        /// <summary>
        /// Color is applied only when the update sets it, but the material is read from the full
        /// content every time, so lastMaterial keeps repeats from reaching effects.
        /// </summary>
        protected override void UpdateContent(Content co, ContentUpdate update)
        {
            base.UpdateContent(co, update);

            var contentPainted = co as ContentPainted;
            var paintedUpdate = update as ContentPaintedUpdate;
            if (contentPainted == null || paintedUpdate == null)
                return;

            if (paintedUpdate.color.isSet)
                UpdateColor(paintedUpdate.color.value);

            UpdateMaterial(contentPainted.materialId);
        }

        private string lastMaterial;

        /// <summary>
        /// The blue channel doubles as a flag: below zero clears the paint color, and anything else
        /// sets it.
        /// </summary>
        public void UpdateColor(Port.Vec4 color)
        {
            if (color.Z >= 0)
            {
                var colorUnity = PortSdk.PortColor(color);
                effects.SetPaintColor(colorUnity);
            }
            else
            {
                effects.ClearPaintColor();
            }
        }

        public void UpdateMaterial(string materialId)
        {
            if (materialId == lastMaterial)
                return;

            lastMaterial = materialId;
            effects.SetMaterial(materialId);
        }
    }
}
