/*
 * Tracks how several grab tools relate to one object and folds that into a single state reported
 * through a callback. Init stores the id, adds the callback and puts the view in a static registry
 * keyed by id, where several views can share one id. Tools report per-tool states with SetState;
 * each Update combines them, and OnDestroy removes the view from the registry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public class GrabbableView : MonoBehaviour
    {
        public static readonly Dictionary<string, List<GrabbableView>> registry = new Dictionary<string, List<GrabbableView>>();

        Dictionary<GrabToolVC, State> states = new Dictionary<GrabToolVC, State>();
        string id = "";

        GrabToolVC focusedGrabToolVC;
        public delegate void StateChange(State state, GrabToolVC grabToolVC);
        event StateChange OnStateChange;

        State _state;
        public State state
        {
            get
            {
                return _state;
            }
            private set
            {
                // The callback fires on every change, and on every assignment of FOCUSED or
                // GRABBED even when unchanged, so while a tool focuses or grabs it fires each
                // frame; repeated IDLE or NONE stays silent.
                if(OnStateChange != null)
                    if(value != _state || (value != State.IDLE && value != State.NONE))
                        OnStateChange(value, focusedGrabToolVC);
                _state = value;
            }
        }

        //add this item to the global registry, setting it's state var. This is usually called in the Awake method
        public void Init(string id, StateChange OnStateChange)
        {
            this.id = id;
            this.OnStateChange += OnStateChange;

            List<GrabbableView> list;
            if(!registry.TryGetValue(id, out list))
            {
                list = new List<GrabbableView>();
                registry[id] = list;
            }
            else if(list.Contains(this))
            {
                Debug.LogError("This item is already in the GrabbableView Registry: " + id);
                return;
            }
            list.Add(this);
            state = State.IDLE;
        }

        public void SetState(State s, GrabToolVC tool)
        {
            // IDLE is stored as the absence of an entry, so a tool that goes idle no longer counts
            // toward the combined state.
            if(s == State.IDLE)
            {
                if(states.ContainsKey(tool))
                    states.Remove(tool);
            }
            else
            {
                states[tool] = s;
            }
        }

        void Update()
        {
            if(states.Count == 0)
            {
                state = State.IDLE;
                return;
            }

            // Any GRABBED entry wins and reports the tool holding it; otherwise the result is
            // FOCUSED, reported with the last tool visited in dictionary order.
            foreach(KeyValuePair<GrabToolVC, State> pair in states)
            {
                focusedGrabToolVC = pair.Key;
                if(pair.Value == State.GRABBED)
                {
                    state = State.GRABBED;
                    return;
                }
            }
            state = State.FOCUSED;
        }

        void OnDestroy()
        {
            OnStateChange -= OnStateChange;
            List<GrabbableView> list;
            if(registry.TryGetValue(id, out list))
            {
                if(list.Contains(this))
                {
                    list.Remove(this);
                }

                // An id whose last view is gone is dropped from the registry, so Init later starts
                // a fresh list for it.
                if(list.Count == 0)
                {
                    registry.Remove(id);
                }
            }
        }

        public enum State
        {
            NONE,
            IDLE,
            FOCUSED,
            GRABBED
        }
    }
}
