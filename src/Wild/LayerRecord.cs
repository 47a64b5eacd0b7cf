using Port;
using System.Collections.Generic;

namespace Wild {
    /// <summary>
    /// A single layer record. Core data structure
    /// </summary>
    class LayerRecord {
        public readonly string id;

        /// <summary>
        /// Assigned by LayerController when the first member is added.
        /// </summary>
        public Trail visibilityNodeTrail;
        List<ILayerMember> members = new List<ILayerMember>();
        bool _visible = true;

        public LayerRecord(string id, bool visible) {
            this.id = id;
            this._visible = visible;
        }

        /// <summary>
        /// Gets and sets the layer visibility
        /// </summary>
        public bool visible {
            get { return _visible; }
            set {
                // A change is pushed to every member, and setting the same value does nothing.
                if (value != _visible) {
                    var count = members.Count;
                    for (var i = 0; i < count; ++i) {
                        members[i].visible = value;
                    }
                    _visible = value;
                }
            }
        }

        /// <summary>
        /// Adds a node and/or asset to this layer.
        /// </summary>
        /// <returns>True when I add the first member of this layer. False otherwise.</returns>
        public bool Add(ILayerMember member) {
            var before = members.Count == 0;
            members.Add(member);
            // A new member takes the layer's current visibility at once.
            member.visible = _visible;

            return before;
        }

        /// <summary>
        /// Removes a node and/or asset from this layer.
        /// </summary>
        /// <returns>True when I removed the last member of this layer. False otherwise.</returns>
        public bool Remove(ILayerMember member) {
            // Removing a member that is not present returns false, even when the list is empty.
            return members.Remove(member) && members.Count == 0;
        }
    }

    /// <summary>
    /// The record holds a list of layer names and a refcount that the layer manager maintains
    /// </summary>
    class LayerGroupRecord {
        readonly string id;
        public readonly string[] layerNames;
        /// <summary>
        /// Incremented per group registration; the controller drops the record at zero.
        /// </summary>
        public int refCount;

        public LayerGroupRecord(string id, string[] layerNames) {
            this.id = id;
            this.layerNames = layerNames;
        }
    }

    /// <summary>
    /// A pseudolayer whose members are visible only while none of its pseudolayer members is hidden
    /// </summary>
    class PseudoLayerRecord {

        /// <summary>
        /// A single member of a pseudolayer.
        /// </summary>
        internal class PseudoLayerMember: ILayerMember {

            PseudoLayerRecord pseudoLayer;

            public PseudoLayerMember(PseudoLayerRecord layer) {
                pseudoLayer = layer;
                // This counts the new member as hidden. It calls UpdateVisibility directly because
                // the setter's change check would skip it, since _visible already starts false.
                UpdateVisibility(false);
            }

            bool _visible = false;
            /// <summary>
            /// Hiding this member increments the pseudolayer's hidden count; showing it decrements the count.
            /// </summary>
            public bool visible {
                get { return _visible; }
                set {
                    // The change check keeps increments and decrements paired.
                    if (value != _visible) {
                        UpdateVisibility(value);
                    }
                }
            }

            void UpdateVisibility(bool val) {
                _visible = val;
                if (val) {
                    pseudoLayer.DecrementHidden();
                } else {
                    pseudoLayer.IncrementHidden();
                }
            }
        }

        /// <summary>
        /// Number of hidden pseudolayer members. The members are visible when 0.
        /// </summary>
        int hiddenCount = 0;
        /// <summary>
        /// Nodes and/or assets whose visibility follows the hidden count
        /// </summary>
        List<ILayerMember> members;
        /// <summary>
        /// Helper members with the layer id each is registered on. Index 0 is the group layer.
        /// </summary>
        internal List<(string layerId, PseudoLayerMember layerMember)> layers = new List<(string, PseudoLayerMember)>();
        bool membersVisible {
            get {
                return hiddenCount == 0;
            }
        }

        void IncrementHidden() {
            // Members are hidden only on the step from 0 to 1.
            if ((hiddenCount++) == 0) {
                if (members != null) {
                    for (var i = 0; i < members.Count; ++i) {
                        members[i].visible = false;
                    }
                }
            }
        }

        void DecrementHidden() {
            // The guard keeps the count from going below zero, and members are shown only on the
            // step from 1 to 0.
            if (hiddenCount > 0 && (--hiddenCount) == 0) {
                if (members != null) {
                    for (var i = 0; i < members.Count; ++i) {
                        members[i].visible = true;
                    }
                }
            }
        }

        #region ILayerMember
        internal void Add(ILayerMember member) {
            if (members == null) {
                members = new List<ILayerMember>(1);
            }
            members.Add(member);
            // A member joins visible only while no helper is hidden.
            member.visible = membersVisible;
        }

        /// <summary>
        /// Removes a node and/or asset from this layer.
        /// </summary>
        /// <returns>True when I removed the last member of this layer. False otherwise.</returns>
        internal bool Remove(ILayerMember member) {
            if (members == null) {
                return false;
            }
            return members.Remove(member) && members.Count == 0;
        }
        #endregion

    }
}
