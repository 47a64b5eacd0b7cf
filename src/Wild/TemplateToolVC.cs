/*
 * Tints the template tool head. Each data update casts the serializer and applies its RGBA color
 * to a material cached from the first brush renderer and shared by all of them. The data then goes
 * on to the base.
 */
using Port;
using UnityEngine;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;

namespace Wild
{
    public class TemplateToolVC : ToolHeadVC
    {
        private Material originalMaterial;

        [Header("References")]
        public Renderer[] toolHeadBrushRenderer;

        private TemplateToolSerializer data = new TemplateToolSerializer();

        protected override void Awake()
        {
            base.Awake();

            // Cached after base.Awake; reading Renderer.material yields a per-renderer material
            // instance.
            originalMaterial = toolHeadBrushRenderer[0].material;
        }

        public override void UpdateData(ISerializer newData)
        {
            data = newData as TemplateToolSerializer;

            var color = new Color(data.color.x, data.color.y, data.color.z, data.color.w);

            SetToolHeadBrushMaterial(originalMaterial);

            // A zero or negative alpha falls back to opaque white.
            if (color.a <= 0)
            {
                Debug.LogWarning("TextToolSerializer has no material or color.  How did this happen?");
                color = UnityEngine.Color.white;
            }

            originalMaterial.color = color;

            base.UpdateData(data);
        }

        private void SetToolHeadBrushMaterial(Material mat)
        {
            foreach (var r in toolHeadBrushRenderer)
            {
                r.material = mat;
            }
        }
    }
}
