/*
 * Icon shown on a tool UI button. Focus, selection, lock and disabled flags are kept in one field,
 * and every change recolors both the sprite and the text from the style. Tooltip text is looked up
 * lazily from a localized id.
 */
using UnityEngine;
using TMPro;

namespace Wild.VRUI
{
    public class ToolUIIconVC : ToolUIElementVC, IToolUIButtonIconVC 
    {
        /// <summary>
        /// Locked is stored and reported but never affects the color.
        /// </summary>
        [System.Flags]
        protected enum StateFlags {
            None             = 0,
            Focused          = 1,
            Selected         = 2,
            Locked           = 4,
            Disabled         = 8,
        }

        /// <summary>
        /// The hasFocus and isSelected getters read from this button, so it must be assigned before
        /// they are used.
        /// </summary>
        public ToolUIButtonVC button;

        [SerializeField]
        private SpriteRenderer spriteRenderer;

        [SerializeField]
        private TextMeshPro textMeshPro;

        protected StateFlags state = StateFlags.None;

        /// <summary>
        /// Fills in any missing renderers from children before recoloring, so either one can be
        /// left unassigned in the inspector.
        /// </summary>
        public override void Init(ToolUIStyle style)
        {
            base.Init(style);
            if (!spriteRenderer)
            {
                spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }
            if (!textMeshPro)
            {
                textMeshPro = GetComponentInChildren<TextMeshPro>();
            }
            UpdateColorForState();
        }

        private void UpdateColorForState() {
            // Without a style this does nothing; the flags still update and appear at the next
            // recolor.
            if (!style)
                return;

            Color c;
            if (state.HasFlag(StateFlags.Disabled))
                c = style.iconInactiveColor;
            else if (state.HasFlag(StateFlags.Selected))
                c = style.iconHighlightColor;
            else if (state.HasFlag(StateFlags.Focused))
                c = style.iconFocusedColor;
            else
                c = style.iconIdleColor;

            if (spriteRenderer)
            {
                spriteRenderer.color = c;
            }

            if (textMeshPro)
            {
                // The text receives the color converted to linear space, while the sprite receives
                // it as stored.
                textMeshPro.color = c.linear;
            }
        }

        private void UpdateState(StateFlags flags, bool set) {
            if (set) {
                state |= flags;
            }
            else {
                state &= ~flags;
            }

            UpdateColorForState();
        }

        [SerializeField]
        private string tooltipLocalizedId;
        private string tooltip;
        public string tooltipMessage
        {
            get
            {
                // Looked up once and cached. A failed lookup caches an empty string, while an
                // empty id leaves the field null and returns null.
                if (tooltip == null && !string.IsNullOrEmpty(tooltipLocalizedId) && !Location.Text.TryGetAt(tooltipLocalizedId, out tooltip))
                {
                    tooltip = string.Empty;
                }
                return tooltip;
            }
        }

        public bool isEnabled {
            get => !state.HasFlag(StateFlags.Disabled);
            set {
                var nextValue = !value;
                UpdateState(StateFlags.Disabled, nextValue);
            }
        }

        /// <summary>
        /// The setter updates this icon's own flag, but the getter reports the owning button's
        /// focus.
        /// </summary>
        public bool hasFocus {
            get => button.hasFocus;
            set => UpdateState(StateFlags.Focused, value);
        }

        public bool isSelected {
            get => button.isSelected;
            set => UpdateState(StateFlags.Selected, value);
        }
        public bool isLocked {
            get => state.HasFlag(StateFlags.Locked);
            set => UpdateState(StateFlags.Locked, value);
        }

        public bool Visible {
            set {
                if (gameObject.activeSelf != value) {
                    gameObject.SetActive(value);
                }
            }
        }
    }
}
