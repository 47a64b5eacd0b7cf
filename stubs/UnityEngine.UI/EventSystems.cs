// Stand-in for UnityEngine.EventSystems (com.unity.ugui): UIBehaviour, EventSystem with its input modules
// and raycasters, the event data, and ExecuteEvents, which really calls the handler interfaces on the
// target's components. The standalone module's pointer and buttons come from its BaseInput (Unity's Input
// unless a module's inputOverride says otherwise), so a host or the project's own input can drive clicks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public BaseInputModule currentInputModule => m_EventSystem != null ? m_EventSystem.currentInputModule : null;
    }

    public class PointerEventData : BaseEventData
    {
        internal enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        internal Vector2 delta, pressPosition, scrollDelta;
        internal InputButton button;
        internal GameObject pointerEnter, pointerPress, lastPress, pointerDrag;
        internal readonly List<GameObject> hovered = new List<GameObject>();
        internal bool eligibleForClick, dragging;
        internal float clickTime;
        internal int clickCount;
        internal bool IsPointerMoving() => delta.sqrMagnitude > 0f;
        internal void SetPress(GameObject go) { if (pointerPress == go) return; lastPress = pointerPress; pointerPress = go; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingLayer;
        public int sortingOrder;
        public Vector2 screenPosition;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> raycasters = new List<BaseRaycaster>();
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        internal Canvas rootCanvas { get { var c = GetComponentInParent<Canvas>(); return c ? c.rootCanvas : null; } }
        protected override void OnEnable() { base.OnEnable(); if (!raycasters.Contains(this)) raycasters.Add(this); }
        protected override void OnDisable() { raycasters.Remove(this); base.OnDisable(); }
    }

    public class BaseInput : UIBehaviour
    {
        public virtual Vector2 mousePosition => Input.mousePosition;
        public virtual Vector2 mouseScrollDelta => Input.mouseScrollDelta;
        public virtual bool mousePresent => Input.mousePresent;
        public virtual bool GetMouseButton(int button) => Input.GetMouseButton(button);
        public virtual bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
        public virtual bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
        internal bool GetButtonDown(string buttonName) => Input.GetButtonDown(buttonName);
    }

    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        BaseInput m_InputOverride, m_DefaultInput;
        internal EventSystem eventSystem;

        internal BaseInput input
        {
            get
            {
                if (m_InputOverride != null) return m_InputOverride;
                if (m_DefaultInput == null)
                    m_DefaultInput = GetComponents<BaseInput>().FirstOrDefault(i => i != null && i.GetType() == typeof(BaseInput)) ?? gameObject.AddComponent<BaseInput>();
                return m_DefaultInput;
            }
        }
        public BaseInput inputOverride { get => m_InputOverride; set => m_InputOverride = value; }

        protected override void OnEnable() { base.OnEnable(); eventSystem = GetComponent<EventSystem>(); eventSystem.UpdateModules(); }
        protected override void OnDisable() { eventSystem?.UpdateModules(); base.OnDisable(); }

        public abstract void Process();
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
        /// <summary>
        /// StandaloneInputModule doesn't override this, so it wants to run whenever it is enabled
        /// and active; Unity's StandaloneInputModule also requires input this frame, such as a
        /// button press or mouse movement, unless it is forced active.
        /// </summary>
        internal virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;
    }

    public abstract class PointerInputModule : BaseInputModule
    {
        readonly PointerEventData m_Mouse;
        readonly List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();
        bool m_MouseSeen;

        /// <summary>
        /// The pointer data is made with no event system, so currentInputModule on it is always
        /// null; Unity's module gives its pointer data the event system, whose current module it
        /// then reports.
        /// </summary>
        protected PointerInputModule() { m_Mouse = new PointerEventData(null); }

        static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null) return null;
            for (var t1 = g1.transform; t1 != null; t1 = t1.parent)
                for (var t2 = g2.transform; t2 != null; t2 = t2.parent)
                    if (t1 == t2) return t1.gameObject;
            return null;
        }

        // pointer exit on the objects the pointer left, pointer enter on the ones it entered (as Unity does)
        static void HandlePointerExitAndEnter(PointerEventData data, GameObject newEnterTarget)
        {
            if (newEnterTarget == null || data.pointerEnter == null)
            {
                foreach (var h in data.hovered.ToArray()) ExecuteEvents.Execute(h, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Clear();
                if (newEnterTarget == null) { data.pointerEnter = null; return; }
            }
            if (data.pointerEnter == newEnterTarget && newEnterTarget) return;
            var commonRoot = FindCommonRoot(data.pointerEnter, newEnterTarget);
            if (data.pointerEnter != null)
            {
                for (var t = data.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && commonRoot.transform == t) break;
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    data.hovered.Remove(t.gameObject);
                }
            }
            data.pointerEnter = newEnterTarget;
            for (var t = newEnterTarget.transform; t != null && t.gameObject != commonRoot; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                data.hovered.Add(t.gameObject);
            }
        }

        // the left mouse button as one pointer: raycast, enter/exit, press, release, click, drag and scroll
        internal void ProcessPointer(Vector2 position, bool pressed, bool released, Vector2 scroll)
        {
            // Right and middle buttons raise nothing here; Unity's module runs the same steps for
            // each of the three mouse buttons, with pointer data of its own for each.
            var data = m_Mouse;
            data.delta = m_MouseSeen ? position - data.position : Vector2.zero;
            m_MouseSeen = true;
            data.position = position;
            data.scrollDelta = scroll;
            data.button = PointerEventData.InputButton.Left;
            m_RaycastResultCache.Clear();
            eventSystem.RaycastAll(data, m_RaycastResultCache);
            var currentOverGo = m_RaycastResultCache.Select(r => r.gameObject).FirstOrDefault(g => g != null);
            m_RaycastResultCache.Clear();

            if (pressed)
            {
                data.eligibleForClick = true;
                data.delta = Vector2.zero;
                data.dragging = false;
                data.pressPosition = data.position;
                if (ExecuteEvents.GetEventHandler<ISelectHandler>(currentOverGo) != eventSystem.selected) eventSystem.SetSelectedGameObject(null, data);
                var newPressed = ExecuteEvents.ExecuteHierarchy(currentOverGo, data, ExecuteEvents.pointerDownHandler);
                if (newPressed == null) newPressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                var time = Time.unscaledTime;
                data.clickCount = newPressed == data.lastPress && time - data.clickTime < 0.3f ? data.clickCount + 1 : 1;
                data.clickTime = time;
                data.SetPress(newPressed);
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(currentOverGo);
            }
            if (released)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                if (data.pointerPress != null && data.pointerPress == clickHandler && data.eligibleForClick)
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
                data.eligibleForClick = false;
                data.SetPress(null);
                // No drop event goes to the object under the pointer when a drag ends, and no
                // potential-drag event is sent at press; Unity's module sends both.
                if (data.pointerDrag != null && data.dragging) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
                data.dragging = false;
                data.pointerDrag = null;
                if (currentOverGo != data.pointerEnter) { HandlePointerExitAndEnter(data, null); HandlePointerExitAndEnter(data, currentOverGo); }
            }
            if (!pressed && !released && data.pointerDrag != null && data.IsPointerMoving())
            {
                var threshold = eventSystem.pixelDragThreshold;
                if (!data.dragging && (data.pressPosition - data.position).sqrMagnitude >= threshold * threshold)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                    data.dragging = true;
                }
                if (data.dragging)
                {
                    if (data.pointerPress != data.pointerDrag)
                    {
                        ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                        data.eligibleForClick = false;
                        data.SetPress(null);
                    }
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
                }
            }
            if (!released) HandlePointerExitAndEnter(data, currentOverGo);
            if (data.scrollDelta.sqrMagnitude > 0f && currentOverGo != null) ExecuteEvents.ExecuteHierarchy(currentOverGo, data, ExecuteEvents.scrollHandler);
        }
    }

    public class StandaloneInputModule : PointerInputModule
    {
        /// <summary>
        /// These settings are only stored and nothing here reads them; Unity's module uses them for
        /// move and cancel events and their repeat timing.
        /// </summary>
        public string horizontalAxis { get; set; } = "Horizontal";
        public string verticalAxis { get; set; } = "Vertical";
        public string submitButton { get; set; } = "Submit";
        public string cancelButton { get; set; } = "Cancel";
        public float inputActionsPerSecond { get; set; } = 10f;
        public float repeatDelay { get; set; } = 0.5f;

        // the selected object gets submit on the submit button; the mouse acts as the pointer
        public override void Process()
        {
            // Only submit reaches the selected object; Unity's module also sends update-selected
            // events and, with navigation on, move and cancel events, and skips input while the
            // application has no focus, none of which happens here.
            var selected = eventSystem.selected;
            if (selected != null && eventSystem.sendNavigationEvents && input.GetButtonDown(submitButton))
                ExecuteEvents.Execute(selected, new BaseEventData(eventSystem), ExecuteEvents.submitHandler);
            // Touches are never read, so without a mouse nothing is processed; Unity's module
            // handles touch input first and uses the mouse only when there was none.
            if (!input.mousePresent) return;
            ProcessPointer(input.mousePosition, input.GetMouseButtonDown(0), input.GetMouseButtonUp(0), input.mouseScrollDelta);
        }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        readonly List<BaseInputModule> modules = new List<BaseInputModule>();
        internal GameObject selected;
        internal bool selecting;

        // the first enabled event system; setting one puts it first
        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            set
            {
                var i = systems.IndexOf(value);
                if (i >= 0) { systems.RemoveAt(i); systems.Insert(0, value); }
            }
        }

        public int pixelDragThreshold { get; set; } = 10;
        public bool sendNavigationEvents { get; set; } = true;
        public BaseInputModule currentInputModule { get; private set; }

        internal void UpdateModules()
        {
            modules.Clear();
            modules.AddRange(GetComponents<BaseInputModule>().Where(m => m.IsActive()));
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        internal void SetSelectedGameObject(GameObject go, BaseEventData pointer)
        {
            if (selecting) { Debug.LogError("Attempting to select " + go + " while already selecting an object."); return; }
            selecting = true;
            try
            {
                if (go == selected) return;
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.deselectHandler);
                selected = go;
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { selecting = false; }
        }

        // every active raycaster's hits, front first (Unity's order: camera depth, sorting, depth, distance)
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in BaseRaycaster.raycasters.ToArray())
                if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            raycastResults.Sort(RaycastComparer);
        }

        static int RaycastComparer(RaycastResult lhs, RaycastResult rhs)
        {
            if (lhs.module != rhs.module && lhs.module != null && rhs.module != null)
            {
                Camera lc = lhs.module.eventCamera, rc = rhs.module.eventCamera;
                if (lc != null && rc != null && lc.depth != rc.depth) return rc.depth.CompareTo(lc.depth);
            }
            // Sorting layers are compared by raw ID here; Unity compares them by layer value
            // (their order in the project's settings), and before that by the raycasters' sort and
            // render order priorities.
            if (lhs.sortingLayer != rhs.sortingLayer) return rhs.sortingLayer.CompareTo(lhs.sortingLayer);
            if (lhs.sortingOrder != rhs.sortingOrder) return rhs.sortingOrder.CompareTo(lhs.sortingOrder);
            if (lhs.depth != rhs.depth && lhs.module != null && rhs.module != null && lhs.module.rootCanvas == rhs.module.rootCanvas) return rhs.depth.CompareTo(lhs.depth);
            if (lhs.distance != rhs.distance) return lhs.distance.CompareTo(rhs.distance);
            return lhs.index.CompareTo(rhs.index);
        }

        protected override void OnEnable() { base.OnEnable(); systems.Add(this); }
        protected override void OnDisable()
        {
            if (currentInputModule != null) { currentInputModule.DeactivateModule(); currentInputModule = null; }
            systems.Remove(this);
            base.OnDisable();
        }

        // each frame: switch to the first module that wants to run, and let the current module process
        protected virtual void Update()
        {
            if (current != this) return;
            var changed = false;
            var next = modules.FirstOrDefault(m => m != null && m.ShouldActivateModule()) ?? (currentInputModule == null ? modules.FirstOrDefault(m => m != null) : null);
            if (next != null && next != currentInputModule)
            {
                currentInputModule?.DeactivateModule();
                next.ActivateModule();
                currentInputModule = next;
                changed = true;
            }
            if (!changed && currentInputModule != null) currentInputModule.Process();
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        static T Validate<T>(BaseEventData data) where T : class =>
            data as T ?? throw new ArgumentException($"Invalid type: {data?.GetType()} passed to event expecting {typeof(T)}");

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(Validate<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(Validate<PointerEventData>(d));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(Validate<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(Validate<PointerEventData>(d));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(Validate<PointerEventData>(d));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag(Validate<PointerEventData>(d));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag(Validate<PointerEventData>(d));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag(Validate<PointerEventData>(d));
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll(Validate<PointerEventData>(d));
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);

        // the target's components that handle T: enabled behaviours (and plain components)
        static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler =>
            go == null || !go.activeInHierarchy ? new List<T>() :
            go.GetComponents<Component>().Where(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)).Cast<T>().ToList();

        // calls the handler on each of the target's components that implement T; false when there were none
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = Handlers<T>(target);
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        // executes on the first object from root upwards that handles T, and returns it
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            if (root == null) return null;
            for (var t = root.transform; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            if (root == null) return null;
            for (var t = root.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }
    }
}
