/*
 * Renders the sketch tool head from the serializer that SketchToolController fills. All brush
 * renderers share one cached material, which is tinted with the stroke color. In surface mode, a
 * sprite cursor is placed at the surface point and turned to face along the surface normal. The
 * material is cached in Awake, reused on every UpdateData and destroyed with the object.
 */
using Port;
using UnityEngine;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;

namespace Wild
{
    public class SketchToolVC : ToolHeadVC
    {
        private Material originalMaterial;

        private SketchToolSerializer data = new SketchToolSerializer();

        [Header("References")]
        public Renderer[] toolHeadBrushRenderer;
        public GameObject toolHeadSketch;
        public GameObject toolHeadErase;

        [SerializeField] private SpriteRenderer surfaceCursor;

        protected override void Awake()
        {

            // Reading Renderer.material gives this renderer its own material instance, which all
            // brush renderers then share and OnDestroy destroys.
            originalMaterial = toolHeadBrushRenderer[0].material;

            base.Awake();
        }

        public override void Attach(DeviceVC device)
        {
            base.Attach(device);

            originalMaterial.DisableKeyword("_EMISSION");
        }

        public override void UpdateData(ISerializer newData)
        {
            base.UpdateData(newData);

            data = newData as SketchToolSerializer;

            if (data != null)
            {
                var color = new Color(data.color.x, data.color.y, data.color.z);

                SetToolHeadBrushMaterial(originalMaterial);

                if (color.a <= 0)
                {
                    Debug.LogWarning("TextToolSerializer has no material or color.  How did this happen?");
                    color = UnityEngine.Color.white;
                }

                originalMaterial.color = color;

                if (data.surfaceSketch)
                {
                    surfaceCursor.gameObject.SetActive(true);
                    // cursorPos and cursorNormal are space-local and are converted to world space
                    // through the space's view transform.
                    surfaceCursor.transform.position = space.viewT.TransformPoint(data.cursorPos);
                    surfaceCursor.transform.rotation =
                        Quaternion.LookRotation(space.viewT.TransformDirection(data.cursorNormal));
                    surfaceCursor.color = color;
                }
                else
                {
                    surfaceCursor.gameObject.SetActive(false);
                }
            }
        }

        private void SetToolHeadBrushMaterial(Material mat)
        {
            foreach (var r in toolHeadBrushRenderer)
            {
                r.material = mat;
            }
        }

        protected override void OnDestroy()
        {
            Destroy(originalMaterial);
            base.OnDestroy();
        }
    }
}
