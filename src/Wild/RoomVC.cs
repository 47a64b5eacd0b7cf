/*
 * Applies a room's serialized state to a person's view. UpdateData copies the transform first,
 * then re-parents the view, then updates viewpoint membership, and finally raises OnDataUpdated. A
 * parent id resolves to the workshop transform when it is empty, to the space transform when it
 * equals the space's id, and otherwise to an object found in the workspace. The
 * IViewpointParticipant members mostly forward identity, icon and voice events to the owning
 * person.
 */
using UnityEngine;
using Port;
using Transform = UnityEngine.Transform;
using System;

namespace Wild {
    public class RoomVC : VCComponent, IViewpointParticipant {
        private Transform workshopTransform;
        private Transform spaceTransform;
       
        /// <summary>
        /// This starting value is neither empty nor, presumably, a space id, so the first real
        /// parent id triggers re-parenting.
        /// </summary>
        private string currentParentId = "No Space";
        private Transform currentParentTransform;
        private string viewpointId = string.Empty;
        private IViewpoint currentViewpoint;
        /// <summary>
        /// Records whether the last id received was non-empty, even when the viewpoint lookup
        /// failed. OnViewpointStateChanged fires only when this flag flips.
        /// </summary>
        private bool viewpointParticipant = false;

        public event Action OnDataUpdated;

        public bool inWorkshop {
            get {
                return string.IsNullOrEmpty(currentParentId);
            }
        }

        public bool inSpace {
            get {
                return currentParentId == space.id;
            }
        }

        /// <summary>
        /// Must be called before UpdateData, because UpdateParent needs both transforms.
        /// </summary>
        public void Init(PersonVC person, Transform workshopTransform, Transform spaceTransform) {
            base.Init(person);
            this.workshopTransform = workshopTransform;
            this.spaceTransform = spaceTransform;
        }

        public override void UpdateData(ISerializer newData) {
            // Expects a RoomSerializer. Any other type becomes null here.
            RoomSerializer roomSerializer = newData as RoomSerializer;
            WildspaceUtils.ApplyDataToTransform(roomSerializer.transform, transform, true);
            UpdateParent(roomSerializer.parentId);
            UpdateViewpoint(roomSerializer.vpId);
            OnDataUpdated?.Invoke();
        }

        /// <summary>
        /// If the id can't be resolved, this.viewpointId is left unchanged, so the same id is
        /// looked up again on the next update.
        /// </summary>
        private void UpdateViewpoint(string viewpointId) {
            if (viewpointId == this.viewpointId) {
                return;
            }
            bool viewpointSwitched = false;
            if (currentViewpoint != null) {
                currentViewpoint.UnregisterParticipant(this);
                Debug.Log("RoomVC dettached from viewpoint " + currentViewpoint.Id, this);
            }
            if (!string.IsNullOrEmpty(viewpointId)) {
                var vm = space.viewpointManager;
                if (vm != null) {
                    vm.TryGetViewpoint(viewpointId, out var vp);
                    if (vp != null) {
                        vp.RegisterParticipant(this);
                        this.viewpointId = viewpointId;
                        currentViewpoint = vp;
                        Debug.Log("RoomVC attached to viewpoint "+viewpointId,this);
                    }
                }
                // The flag and the event depend only on whether an id was given, not on whether
                // registration succeeded.
                if (!viewpointParticipant) {
                    viewpointParticipant = true;
                    viewpointSwitched = true;
                }
            } else {
                this.viewpointId = string.Empty;
                currentViewpoint = null;
                if (viewpointParticipant) {
                    viewpointParticipant = false;
                    viewpointSwitched = true;
                }
            }
            if (viewpointSwitched) {
                OnViewpointStateChanged?.Invoke();
            }
        }


        /// <summary>
        /// The new id is set before the inWorkshop and inSpace checks because both of those read
        /// currentParentId.
        /// </summary>
        private void UpdateParent(string parentId) {
            if (currentParentId == parentId) {
                return;
            }
            string previousParentId = currentParentId;
            currentParentId = parentId;
            Transform parent = null;
            if (inWorkshop) {
                parent = workshopTransform;
            } else if (inSpace) {
                parent = spaceTransform;
            } else {
                WorkspaceVC workspaceVC = person.space as WorkspaceVC;
                if (workspaceVC != null && workspaceVC.FindObject(parentId) != null) {
                    parent = workspaceVC.FindObject(parentId).transform;
                }
            }
            // Restores the previous id so that the same parent id is attempted again on the next
            // update instead of being skipped as unchanged.
            if (parent == null) {
                currentParentId = previousParentId;
                Debug.LogWarning("Can't find parent: " + parentId);
                return;
            }

            transform.SetParent(parent, false);

            // For the local person, and only when re-parenting from an earlier parent, the
            // workspace view's scale is reset uniformly. The new scale is its x scale multiplied
            // by the x component GetSca returns for the inverse of the new parent's local-to-world
            // matrix. On the first parenting, currentParentTransform is null, so this step is
            // skipped.
            if (person.isMine) {
                if (currentParentTransform != null) {
                    var workspace = person.roomVC.space.viewT.parent.transform;

                    var pWTL = Matrix4x4.Inverse(parent.transform.localToWorldMatrix);
                    var workspaceScale = workspace.localScale.x * pWTL.GetSca().x;
                    workspace.localScale = Vector3.one * workspaceScale;
                }
            }

            currentParentTransform = parent;

        }

        /// <summary>
        /// Unregisters so the viewpoint does not keep a destroyed participant.
        /// </summary>
        void OnDestroy() {
            if (currentViewpoint != null) {
                currentViewpoint.UnregisterParticipant(this);
                currentViewpoint = null;
            }
        }

        string IViewpointParticipant.Id => person.id;

        Texture2D IViewpointParticipant.UserIcon => person.UserIcon;

        event Action<Texture2D> IViewpointParticipant.OnUserIconChanged {
            add {
                person.OnUserIconChanged += value;
            }
            remove {
                person.OnUserIconChanged -= value;
            }
        }

        event Action<WalkieLevels> IViewpointParticipant.OnVoiceLevels {
            add {
                person.OnVoiceLevels += value;
            }
            remove {
                person.OnVoiceLevels -= value;
            }
        }

        bool IViewpointParticipant.IsSelf => person.isSelf;

        bool IViewpointParticipant.AudioSpatialization {
            set => person.head.speaker.Spatialized = value;
        }

        /// <summary>
        /// Clears only the local references. The participant flag and OnViewpointStateChanged are
        /// left untouched, and a later UpdateViewpoint with a different id can register again.
        /// </summary>
        void IViewpointParticipant.Eject() {
            currentViewpoint = null;
            viewpointId = string.Empty;
        }

        public bool IsViewpointParticipant => viewpointParticipant;
        public event Action OnViewpointStateChanged;
    }
}
