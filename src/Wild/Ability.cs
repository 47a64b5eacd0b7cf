using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Script that inject behavior and features onto gameobjects in the scene.
    /// </summary>
    public class Ability : WildspaceComponent, IAbility
    {
        /// <summary>
        /// Threshold for the warning in OnFocusEnter. Going over it only logs; the triggerable is
        /// still added.
        /// </summary>
        private const int MAX_STAY = 6;

        /// <summary>
        /// Holds each triggerable at most once, because OnFocusEnter skips duplicates. The focus
        /// property hands out a read-only wrapper over this list.
        /// </summary>
        private List<Triggerable> _focus = new List<Triggerable>();

        /// <summary>
        /// List of all triggerables currently colliding with the ability.
        /// </summary>
        public IList<Triggerable> focus
        {
            // Create wrapper to prevent accidentally modifying the underlying list.
            get { return _focus.AsReadOnly(); }
        }

        /// <summary>
        /// Verifies if the ability is editable within the Viewer application
        /// </summary>
        public virtual bool isViewerEditable
        {
            // Defaults to false; subclasses override it to opt in.
            get { return false; }
        }

        /// <summary>
        /// Explicit implementation, so IAbility callers toggle the Unity component's own enabled
        /// flag.
        /// </summary>
        bool IAbility.enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

    //*******************************************************************
    // Triggerable Events
    //*******************************************************************
        /// <summary>
        /// Called when a Triggerable provider enter the ability trigger. 
        /// </summary>
        /// <param name="trigger">Triggerable that injected this ability on OnFocusEnter.</param>
        public void OnFocusEnter(Triggerable trigger)
        {
            // A repeated enter is ignored, so a single OnFocusExit always removes the triggerable.
            if(_focus.Contains(trigger)) return;
            _focus.Add(trigger);

            // For debugging verify that no overlapping colliders (maybe due to Triggerable prefab conflict).
            if(_focus.Count > MAX_STAY)
            {
                // With MAX_STAY at 6, the seventh and later triggerables log this on every enter.
                Debug.LogWarning($"{gameObject.name} Ability has {_focus.Count} Triggerables in focus.");
            }
        }

        /// <summary>
        /// Dedicated to provide custom behaviors for ability. 
        /// Continues from OnFocusEnter to OnFocusExit. 
        /// Usefull for un-triggerables other features or behaviors. 
        /// </summary>
        /// <param name="trigger"></param>
        public void OnFocusStay(Triggerable trigger) {}

        /// <summary>
        /// Called when a Triggerable provider exit the ability trigger. 
        /// </summary>
        /// <param name="trigger">Triggerable that injected this ability on OnFocusEnter.</param>
        public void OnFocusExit(Triggerable trigger)
        {
            // An exit with no matching enter is ignored.
            if(!_focus.Contains(trigger)) return;
            _focus.Remove(trigger);
        }

    //*******************************************************************
    // TriggerController events (primary trigger from VRTool)
    //*******************************************************************
        /// <summary>
        /// Event called when a unit collide with this ability trigger.
        /// </summary>
        /// <param name="trigger"></param>
        public virtual void OnTriggerCtrlEnter(TriggerController trigger) {}

        /// <summary>
        /// Event called after TriggerController events.
        /// </summary>
        /// <param name="trigger"></param>
        public virtual void OnTriggerCtrlStay(TriggerController trigger) {}

        /// <summary>
        /// Event called after TriggerController exit.
        /// </summary>
        /// <param name="trigger"></param>
        public virtual void OnTriggerCtrlExit(TriggerController trigger) {}
    }
}
