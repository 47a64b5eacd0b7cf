/*
 * Tracks which abilities a person's device is touching through physics triggers. Trigger callbacks
 * resolve each collider to its abilities once and cache them, up to 32 colliders. AddFocus raises
 * focus enter or stay and sends on that device's channels. FixedUpdate ages both the collider
 * cache and the focus map, so entries not refreshed between two fixed steps are dropped, and
 * dropped abilities get focus exit. Triggers are ignored until Init runs, and disabling or
 * destroying clears all focus.
 */
using System.Collections.Generic;
using UnityEngine;
using Port.Msg;
using static Port.Msg.Router;

namespace Wild {
    public class Triggerable : Ability {
        public VR.DeviceType deviceType { get; private set; }
        string personId;
        /// <summary>
        /// True means the ability was refreshed since the last FixedUpdate.
        /// </summary>
        Dictionary<IAbility, bool> _abilityFocus = new Dictionary<IAbility, bool>();
        /// <summary>
        /// Returns a copy, so it can be iterated while focus is being removed.
        /// </summary>
        public List<IAbility> abilityFocus { get => new List<IAbility>(_abilityFocus.Keys); }

        class ColliderCacheEntry {
            public bool live;
            public IAbility[] abilities;
        }
        Dictionary<Collider, ColliderCacheEntry> colliderAbilityCache = new Dictionary<Collider, ColliderCacheEntry>();
        Channel<IAbility, Triggerable> triggerEnterChan, triggerStayChan, triggerExitChan;
        /// <summary>
        /// Colliders beyond the 32nd are ignored until an entry is removed.
        /// </summary>
        const int colliderLimit = 32;

        public bool isSelf { get; private set; }
        /// <summary>
        /// Joins the person id and the numeric device type, so "p1" with type 2 gives "p12" and
        /// channels such as "ws_te_p12".
        /// </summary>
        public virtual string id { get => personId+(int)deviceType; }
        public string currentPersonId { get => personId; }

        bool initialized = false;

        public void Init(string personId, VR.DeviceType deviceType) {
            this.initialized = true;
            this.personId = personId;
            this.deviceType = deviceType;
            isSelf = (personId == port.deviceid);
            triggerEnterChan = port.msg.GetChannel<IAbility, Triggerable>("ws_te_" + id);
            triggerStayChan = port.msg.GetChannel<IAbility, Triggerable>("ws_ts_" + id);
            triggerExitChan = port.msg.GetChannel<IAbility, Triggerable>("ws_tx_" + id);
        }

        private void OnDisable() {
            ClearFocus();
        }

        private void OnDestroy() {
            ClearFocus();
        }

        private void OnTriggerEnter(Collider col) {
            if (!gameObject.activeInHierarchy || !initialized) {
                return;
            }
            ColliderCacheEntry cacheEntry;

            // Abilities are resolved only when a collider is first seen, so later component
            // changes on it are not picked up until its entry is dropped. A null result is cached
            // too and still takes a slot.
            if (!colliderAbilityCache.TryGetValue(col, out cacheEntry)) {
                if (colliderAbilityCache.Count >= colliderLimit) {
                    return;
                }
                // create a new cache entry for this collider
                cacheEntry = new ColliderCacheEntry {
                    live = true,  // value immediately replaced in enter/stay
                    abilities = GetFocus(col),
                };
                colliderAbilityCache[col] = cacheEntry;
            }

            var abilities = cacheEntry.abilities;
            cacheEntry.live = true;
            if (abilities != null && abilities.Length > 0) {
                foreach (var a in abilities) {
                    AddFocus(a);
                }
            }
        }

        private void OnTriggerStay(Collider col) {
            // Stay goes through the same path as enter, which refreshes the live flag and sends
            // focus stay for each ability already focused.
            OnTriggerEnter(col);
        }

        private void OnTriggerExit(Collider col) {
            if (!gameObject.activeInHierarchy || !initialized) {
                return;
            }
            ColliderCacheEntry cacheEntry;
            if (!colliderAbilityCache.TryGetValue(col, out cacheEntry)) {
                return;
            }

            var abilities = cacheEntry.abilities;
            // Each ability of this collider loses focus, even if another touching collider maps to
            // it; that collider's next stay then raises focus enter again.
            colliderAbilityCache.Remove(col);

            if (abilities != null) {
                foreach (var a in abilities) {
                    RemoveFocus(a);
                }
            }
        }

        /// <summary>
        /// Aging works in two phases: enter and stay set the flags, this pass clears them, and a
        /// flag still clear on the next pass removes the entry. A collider whose exit never arrives
        /// is dropped one fixed step after its last stay. Dropping a cache entry raises no exit;
        /// the focus map ages separately and raises exits itself.
        /// </summary>
        void FixedUpdate() {
            // Scan for dead colliders
            if (colliderAbilityCache.Count > 0) {
                List<Collider> deadColliderKeys = null;
                foreach (var cacheEntry in colliderAbilityCache) {
                    if (!cacheEntry.Value.live) {
                        if (deadColliderKeys == null)
                            deadColliderKeys = new List<Collider>(1);
                        deadColliderKeys.Add(cacheEntry.Key);
                    }
                    else {
                        cacheEntry.Value.live = false;
                    }
                }
                if (deadColliderKeys != null) {
                    foreach (var colKey in deadColliderKeys) {
                        colliderAbilityCache.Remove(colKey);
                    }
                }
            }

            if (_abilityFocus.Count > 0) {
                // Iterates a copy because RemoveFocus changes the map.
                foreach (var a in abilityFocus) {
                    if (_abilityFocus[a]) {
                        _abilityFocus[a] = false;
                    }
                    else {
                        RemoveFocus(a);
                    }
                }
            }
        }

        /// <summary>
        /// The first add raises enter and later adds raise stay, so two colliders sharing an
        /// ability produce one enter.
        /// </summary>
        private void AddFocus(IAbility ab) {
            if (!_abilityFocus.ContainsKey(ab)) {
                // focus enter
                _abilityFocus.Add(ab, true);
                ab.OnFocusEnter(this);
                triggerEnterChan.Send(ab, this);
            }
            else {
                // focus stay
                _abilityFocus[ab] = true;
                ab.OnFocusStay(this);
                triggerStayChan.Send(ab, this);
            }
        }

        private void RemoveFocus(IAbility ab) {
            if (!_abilityFocus.ContainsKey(ab)) {
                return;
            }
            // focus exit
            _abilityFocus.Remove(ab);
            ab.OnFocusExit(this);
            triggerExitChan.Send(ab, this);
        }

        private void ClearFocus() {
            // The cache is cleared first, then each focused ability receives focus exit.
            colliderAbilityCache.Clear();
            foreach (var a in abilityFocus) {
                RemoveFocus(a);
            }
        }

        /// <summary>
        /// Lookup priority: an explicit ColliderAbilities list, then the abilities on the attached
        /// rigidbody's object, then those on the collider's own object. Null means the collider is
        /// inactive or marked to ignore triggers.
        /// </summary>
        public static IAbility[] GetFocus(Collider col) {
            if (!col.gameObject.activeInHierarchy) {
                return null;
            }
            var tb = col.GetComponent<TriggerBehavior>();
            if (tb && tb.ignoreTrigger) {
                return null;
            }
            IAbility[] abilities;
            var ca = col.GetComponent<ColliderAbilities>();
            if (ca != null) {
                abilities = ca.abilities;
            }
            else if (col.attachedRigidbody != null) {
                abilities = col.attachedRigidbody.gameObject.GetComponents<IAbility>();
            }
            else {
                abilities = col.gameObject.GetComponents<IAbility>();
            }
            return abilities;
        }
    }
}
