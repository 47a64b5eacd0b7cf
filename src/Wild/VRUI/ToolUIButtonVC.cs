/*
 * Drives one tool UI button. A flags field tracks focus, selection and disabled state; each change
 * recolors the sprite from the shared style and is forwarded to the attached icon. The tooltip
 * view shows only when tooltips are turned on, the icon has a message, and the button is both
 * active and enabled. Every setter that can change one of those inputs re-evaluates this rule.
 */
using UnityEngine;
using TMPro;
using System;
using UnityEngine.UI;
using Color = UnityEngine.Color;

namespace Wild.VRUI
{
    public sealed class ToolUIButtonVC : ToolUIElementVC
    {
        [Flags]
        private enum StateFlags
        {
            None             = 0,
            Focused          = 1,
            Selected         = 2,
            Disabled         = 4
        }

        public SpriteRenderer spriteRenderer;

        private IToolUIButtonIconVC icon;
        /// <summary>
        /// Hides the outgoing icon, then copies visibility, focus and enabled state to the incoming
        /// one. Selection is not copied, so isSelected must be set again after a swap for the new
        /// icon to match.
        /// </summary>
        public IToolUIButtonIconVC Icon
        {
            set
            {
                if (icon != null)
                {
                    icon.Visible = false;
                }

                icon = value;
                if (value != null)
                {
                    value.Visible = gameObject.activeSelf;
                    icon.hasFocus = hasFocus;
                    icon.isEnabled = isEnabled;

                    // Update tooltip
                    SetTooltip(value.tooltipMessage);
                }
                else
                {
                    SetTooltip(null);
                }
            }
        }

        /// <summary>
        /// Optional; every tooltip path checks it for null.
        /// </summary>
        [SerializeField]
        private ToolUITooltipVC tooltipView;

        private StateFlags state = StateFlags.None;
        private bool tooltipVisible;
        /// <summary>
        /// Visible reads gameObject.activeSelf, so a button under an inactive parent still counts
        /// as visible here.
        /// </summary>
        private bool ShouldShowTooltip => 
            tooltipVisible && 
            !String.IsNullOrEmpty(icon?.tooltipMessage) && 
            Visible && 
            isEnabled;
        
        /// <summary>
        /// Applies the color for the current flags at startup and, when no icon has been assigned
        /// yet, clears the tooltip text.
        /// </summary>
        void Start() {
            SetColorForState();

            if (icon == null)
            {
                SetTooltip(null);
            }
        }

        private void UpdateState(StateFlags flags, bool set) {
            if (set) {
                state |= flags;
            }
            else {
                state &= ~flags;
            }

            SetColorForState();
        }

        /// <summary>
        /// Disabled outranks Selected, which outranks Focused; a button that is both selected and
        /// disabled shows inactiveColor.
        /// </summary>
        private void SetColorForState()
        {
            if (state.HasFlag(StateFlags.Disabled))
                spriteRenderer.color = style.inactiveColor;
            else if (state.HasFlag(StateFlags.Selected))
                spriteRenderer.color = style.highlightColor;
            else if (state.HasFlag(StateFlags.Focused))
                spriteRenderer.color = style.focusedColor;
            else
                spriteRenderer.color = style.idleColor;
        }

        /// <summary>
        /// The Icon setter assigns the icon before calling this, so ShouldShowTooltip judges the
        /// new icon's message.
        /// </summary>
        private void SetTooltip(string tooltip)
        {
            if (tooltipView != null)
            {
                tooltipView.text = tooltip;
                tooltipView.Visible = ShouldShowTooltip;
            }
        }

        public bool hasFocus {
            get => state.HasFlag(StateFlags.Focused);
            set {
                UpdateState(StateFlags.Focused, value);
                if (icon != null)
                {
                    icon.hasFocus = value;
                }
            }
        }

        public bool isSelected {
            get => state.HasFlag(StateFlags.Selected);
            set {
                UpdateState(StateFlags.Selected, value);
                if (icon != null)
                {
                    icon.isSelected = value;
                }
            }
        }

        /// <summary>
        /// Stored inverted as the Disabled flag. Tooltip visibility is refreshed here only when an
        /// icon is attached.
        /// </summary>
        public bool isEnabled {
            get => !state.HasFlag(StateFlags.Disabled);
            set {
                UpdateState(StateFlags.Disabled, !value);
                if (icon != null)
                {
                    icon.isEnabled = value;

                    if (tooltipView != null)
                    {
                        tooltipView.Visible = ShouldShowTooltip;
                    }
                }
            }
        }

        /// <summary>
        /// Re-evaluates tooltip visibility only when the value actually changes.
        /// </summary>
        public bool TooltipVisible
        {
            set
            {
                if (tooltipVisible != value)
                {
                    tooltipVisible = value;
                    if (tooltipView != null)
                    {
                        tooltipView.Visible = ShouldShowTooltip;
                    }
                }
            }
        }

        /// <summary>
        /// Changing activation also shows or hides the icon. Tooltip visibility is re-evaluated on
        /// every set, even when nothing changed.
        /// </summary>
        public bool Visible
        {
            private get => gameObject.activeSelf;
            set
            {
                if (gameObject.activeSelf != value)
                {
                    gameObject.SetActive(value);
                            
                    if (icon != null)
                    {
                        icon.Visible = value;
                    }    
                }

                if (tooltipView != null)
                {
                    tooltipView.Visible = ShouldShowTooltip;
                }
            }
        }
    }
}
