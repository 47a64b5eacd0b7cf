// Stand-in for UnityEngine.UI's controls (Selectable, Button, Toggle, ToggleGroup, Slider, ScrollRect,
// InputField, ColorBlock): events fire as in Unity (a click or submit invokes onClick, isOn and value fire
// onValueChanged, a toggle group keeps one toggle on, a slider clamps to its 0..1 range, a scroll rect
// reports its content moving), interactability follows CanvasGroups, selecting goes through the
// EventSystem. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// This stub's ColorBlock has only three colours; Unity's also has disabledColor,
    /// selectedColor, colorMultiplier and fadeDuration.
    /// </summary>
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        // Unity's defaults for a new control
        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255), pressedColor = new Color32(200, 200, 200, 255)
        };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        bool m_Interactable = true;
        internal bool isPointerInside, isPointerDown, hasSelection;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public bool interactable
        {
            get => m_Interactable;
            set
            {
                m_Interactable = value;
                var es = EventSystem.current;
                if (!value && es != null && es.selected == gameObject) es.SetSelectedGameObject(null);
            }
        }

        internal bool IsInteractable() => m_Interactable && CanvasGroup.Allows(transform, g => g.interactable);

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.selecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // Unity also requires a navigation mode other than None before it selects the control;
            // this stub has no navigation and selects any interactable control.
            if (IsInteractable() && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
        }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) isPointerDown = false; }
        public virtual void OnPointerEnter(PointerEventData eventData) => isPointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => isPointerInside = false;
        public virtual void OnSelect(BaseEventData eventData) => hasSelection = true;
        public virtual void OnDeselect(BaseEventData eventData) => hasSelection = false;

        protected override void OnDisable() { isPointerInside = isPointerDown = hasSelection = false; base.OnDisable(); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        bool m_IsOn;
        ToggleGroup m_Group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => m_IsOn; set => Set(value, true); }

        // the group the toggle belongs to (Unity's scene data sets it; here the host that builds the UI does)
        public ToggleGroup group { get => m_Group; set => SetToggleGroup(value, true); }

        void SetToggleGroup(ToggleGroup newGroup, bool setMemberValue)
        {
            if (m_Group != null) m_Group.toggles.Remove(this);
            if (setMemberValue) m_Group = newGroup;
            if (newGroup != null && IsActive() && !newGroup.toggles.Contains(this)) newGroup.toggles.Add(this);
            if (newGroup != null && m_IsOn && IsActive()) newGroup.NotifyToggleOn(this, true);
        }

        // as Unity: turning a grouped toggle on turns the others off; the last one of a group can't go off
        internal void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
            {
                // This stub has no allowSwitchOff, so the last toggle of an active group always
                // stays on; in Unity, a group with allowSwitchOff set lets it go off.
                if (m_IsOn || !m_Group.toggles.Any(t => t.m_IsOn))
                {
                    m_IsOn = true;
                    m_Group.NotifyToggleOn(this, sendCallback);
                }
            }
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }

        void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();

        protected override void OnEnable() { base.OnEnable(); SetToggleGroup(m_Group, false); }
        protected override void OnDisable() { SetToggleGroup(null, false); base.OnDisable(); }
    }

    public class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> toggles = new List<Toggle>();

        internal void NotifyToggleOn(Toggle toggle, bool sendCallback)
        {
            foreach (var t in toggles.ToArray())
                if (t != toggle) t.Set(false, sendCallback);
        }
    }

    /// <summary>
    /// This stub's slider has no drag or move handling, so its value changes only through the value
    /// setter.
    /// </summary>
    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        /// <summary>
        /// These bounds are fixed here; Unity's Slider lets minValue and maxValue be set and rounds
        /// the value when wholeNumbers is on.
        /// </summary>
        const float minValue = 0f, maxValue = 1f;
        float m_Value;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public virtual float value { get => m_Value; set => Set(value, true); }

        protected virtual void Set(float input, bool sendCallback)
        {
            var newValue = Mathf.Clamp(input, minValue, maxValue);
            if (m_Value == newValue) return;
            m_Value = newValue;
            if (sendCallback) onValueChanged.Invoke(newValue);
        }

        protected virtual void Update() { }
    }

    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        Vector2 m_LastContentPosition;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        RectTransform viewRect => viewport != null ? viewport : (RectTransform)transform;

        // how far the content is scrolled: 0 at its left/bottom edge, 1 at its right/top edge
        Vector2 NormalizedPosition()
        {
            var view = viewRect.rect;
            var c = content.rect;
            var cMin = (Vector2)content.localPosition + c.min;
            var result = Vector2.zero;
            for (var i = 0; i < 2; i++)
            {
                var hidden = c.size[i] - view.size[i];
                result[i] = hidden <= 0 ? (view.min[i] > cMin[i] ? 1 : 0) : (view.min[i] - cMin[i]) / hidden;
            }
            return result;
        }

        void MoveContent(Vector2 delta)
        {
            if (content == null) return;
            if (!horizontal) delta.x = 0;
            if (!vertical) delta.y = 0;
            if (movementType == MovementType.Clamped)
            {
                var view = viewRect.rect;
                var c = content.rect;
                var cMin = (Vector2)content.localPosition + c.min;
                for (var i = 0; i < 2; i++)
                {
                    var lo = Math.Min(view.max[i] - c.size[i], view.min[i]);
                    var hi = Math.Max(view.max[i] - c.size[i], view.min[i]);
                    delta[i] = Mathf.Clamp(cMin[i] + delta[i], lo, hi) - cMin[i];
                }
            }
            content.anchoredPosition += delta;
            UpdatePosition();
        }

        void UpdatePosition()
        {
            if (content == null) return;
            var p = content.anchoredPosition;
            if (p == m_LastContentPosition) return;
            m_LastContentPosition = p;
            onValueChanged.Invoke(NormalizedPosition());
        }

        /// <summary>
        /// Empty here, so a drag only moves content while it lasts; Unity records the drag start
        /// and later applies inertia and elastic pull-back, which elasticity and inertia only store
        /// in this stub.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        /// <summary>
        /// This stub adds the pointer's screen delta as it is; Unity maps the pointer into the
        /// view's local space, so on a scaled canvas the content moves by a different amount.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { if (IsActive() && eventData.button == PointerEventData.InputButton.Left) MoveContent(eventData.delta); }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            var delta = data.scrollDelta;
            delta.y *= -1;
            if (vertical && !horizontal) { if (Math.Abs(delta.x) > Math.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
            if (horizontal && !vertical) { if (Math.Abs(delta.y) > Math.Abs(delta.x)) delta.x = delta.y; delta.y = 0; }
            MoveContent(delta);
        }

        protected override void OnEnable() { base.OnEnable(); if (content != null) m_LastContentPosition = content.anchoredPosition; }
        // content moved by anyone shows in onValueChanged, as Unity reports it in LateUpdate
        protected virtual void LateUpdate() => UpdatePosition();
    }

    /// <summary>
    /// This stub's InputField is empty: members of Unity's InputField such as text, onValueChanged
    /// and onEndEdit are not here.
    /// </summary>
    public class InputField : Selectable { }
}
