/*
 * View for a physical switch. It initialises the child Switchable and applies serialized active
 * state and value to the renderer colour and the switch transform. Focus is counted by reference
 * so that several sources can hold a highlight. The idle and selected colours get highlighted
 * variants computed in Init, and ApplyState picks one from the active and focused flags and writes
 * it through a MaterialPropertyBlock shared by all instances. Subclasses can supply a facet id to
 * register with the person and can react through OnStateChange.
 */
using UnityEngine;
using Port;
using Color = UnityEngine.Color;
using Transform = UnityEngine.Transform;
using static Port.Msg.Router;
using WildMath;

namespace Wild {
    public class SwitchVC : VCComponent, IHighlightable, IFacet {
        public enum SwitchType {
            SWING,
            PUSH,
            SLIDE
        }

        [SerializeField] protected MeshRenderer ren;
        [SerializeField] protected SwitchType type;
        [SerializeField] protected Color idleColor = Color.white;
        [SerializeField] protected Color selectedColor = Color.black;

        protected SwitchSerializer switchData = new SwitchSerializer();

        /// <summary>
        /// One block for every SwitchVC; it is cleared and refilled before each SetPropertyBlock
        /// call.
        /// </summary>
        private static MaterialPropertyBlock sharedPropertyBlock;

        private Color highlightColor;
        private Color selectedHighlightColor;

        private bool active;
        private bool _focused;

        protected Transform switchTransform;

        /// <summary>
        /// Number of current focus sources; the switch counts as focused while it is above zero.
        /// </summary>
        private int focusCount;

        /// <summary>
        /// Row 0 gives luma, rows 1 and 2 the blue and red colour differences; the second matrix
        /// converts back.
        /// </summary>
        private static Matrix3x3 sRGBToYCbCr = new Matrix3x3 {
            m00 = 0.2126f, m01 = 0.7152f, m02 = 0.0722f,
            m10 = -0.1146f, m11 = -0.3854f, m12 = 0.5f,
            m20 = 0.5f, m21 = -0.4542f, m22 = -0.0458f
        };

        private static Matrix3x3 YCbCrTosRGB = new Matrix3x3 {
            m00 = 1f, m01 = 0f, m02 = 1.5748f,
            m10 = 1f, m11 = -0.1873f, m12 = -0.4681f,
            m20 = 1f, m21 = 1.8556f, m22 = 0f
        };

        /// <summary>
        /// With lumaDelta 0.1 and chromaScale 0.5, white (1,1,1) has zero chroma and luma 1, so it
        /// becomes (1.1,1.1,1.1); black becomes (0.1,0.1,0.1). Results are not clamped.
        /// </summary>
        private static Color HighlightColor(Color c, float lumaDelta, float chromaScale)
        {
            var rgb = new Vector3(c.r, c.g, c.b);
            var ycbcr = sRGBToYCbCr * rgb;
            ycbcr.x += lumaDelta;
            ycbcr.y *= chromaScale;
            ycbcr.z *= chromaScale;

            rgb = YCbCrTosRGB * ycbcr;
            return new Color(rgb.x, rgb.y, rgb.z, c.a);
        }

        protected virtual string switchFacetId
        {
            get { return null; }
        }

        public string facetId { get; private set; }

        public void Decrement(HighlightState state)
        {
            // Only the Focused state counts, and a decrement at zero is ignored, so the count
            // never goes negative.
            if (state != HighlightState.Focused || focusCount == 0)
            {
                return;
            }

            if (--focusCount == 0)
            {
                focused = false;
            }
        }

        public void Increment(HighlightState state)
        {
            if (state != HighlightState.Focused)
            {
                return;
            }

            // Focus turns on only on the change from 0 to 1.
            if (focusCount++ == 0)
            {
                focused = true;
            }
        }

        private bool focused
        {
            set
            {
                // Repaints and notifies only when the flag actually changes.
                if (_focused != value)
                {
                    _focused = value;
                    ApplyState(active, value);
                    OnStateChange(active, value);
                }
            }
        }

        public override void Init(PersonVC person)
        {
            base.Init(person);
            // Takes the first Switchable on this object or its children and sets it up with the
            // owner's id and this switch type.
            var switchable = gameObject.GetComponentInChildren<Switchable>();
            switchable.Init(person.id, type);
            switchTransform = switchable.graphicsHolder;

            ApplyState(false, false);

            // Read once from the subclass; null means no facet is registered.
            facetId = switchFacetId;
            if (facetId != null)
            {
                ((IFacetRegistry)person).RegisterFacet(this);
            }

            // Highlighted variants are 0.1 brighter in luma, with chroma halved.
            highlightColor = HighlightColor(idleColor, 0.1f, 0.5f);
            selectedHighlightColor = HighlightColor(selectedColor, 0.1f, 0.5f);
        }

        public virtual void DeInit()
        {
            if (facetId != null)
            {
                ((IFacetRegistry)person).UnregisterFacet(this);
                // Cleared so that a second DeInit does not unregister again.
                facetId = null;
            }
        }

        public virtual void UpdateData(SwitchSerializer newData)
        {
            switchData = newData;
            // Repaints only if the active flag differs from the stored one.
            UpdateState(switchData.active);
            SetValue(switchData.value);
        }

        public virtual void SetValue(float value)
        {
            if (switchTransform == null)
            {
                Debug.Log("SwitchVC::SetValue() switchTransform is null");
                return;
            }
            Vector3 lpos = switchTransform.localPosition;
            // Same mapping that Switchable.switchValue uses: PUSH sets local z, SWING sets x
            // rotation in degrees and zeros the other axes, SLIDE sets local x.
            switch (type)
            {
                case SwitchType.PUSH:
                    lpos.z = value;

                    switchTransform.localPosition = lpos;
                    break;
                case SwitchType.SWING:
                    switchTransform.localEulerAngles = new Vector3(value, 0);
                    break;
                case SwitchType.SLIDE:
                    lpos.x = value;

                    switchTransform.localPosition = lpos;
                    break;
            }
        }

        private void UpdateState(bool active)
        {
            if (this.active != active)
            {
                this.active = active;
                ApplyState(active, _focused);
                OnStateChange(active, _focused);
            }
        }

        private void ApplyState(bool active, bool focused)
        {
            if (ren != null)
            {
                if (sharedPropertyBlock == null)
                {
                    sharedPropertyBlock = new MaterialPropertyBlock();
                }

                Color baseColor;
                if (focused)
                {
                    baseColor = active ? selectedHighlightColor : highlightColor;
                }
                else
                {
                    baseColor = active ? selectedColor : idleColor;
                }

                sharedPropertyBlock.Clear();
                sharedPropertyBlock.SetColor("_BaseColor", baseColor);
                // Both colour properties get the same value, so shaders using either name show it.
                sharedPropertyBlock.SetColor("_Color", baseColor);
                ren.SetPropertyBlock(sharedPropertyBlock);
            }
        }

        protected virtual void OnStateChange(bool active, bool highlight)
        {
        }

        protected void SetupPointerRayAbility(Switchable switchable)
        {

            if (ren != null)
            {
                // Adds a collider to the renderer's object before the switchable's pointer-ray
                // setup.
                ren.gameObject.AddComponent<BoxCollider>();
                switchable.DefaultPointerRaySetup();
            }
            else
            {
                Debug.LogWarning("Unable to setup pointer ray components because SwitchVC has no MeshRenderer", this);
            }
        }
    }
}
