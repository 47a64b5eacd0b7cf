using System;
using System.Collections.Generic;

namespace Wild
{
    /// <summary>
    /// Contains all logic for maintaining the viewpoints registered with a viewpoint group.
    /// </summary>
    class PortViewpointGroupController : IViewpointGroup
    {
        /// <summary>
        /// ViewpointController wraps a viewpoint, adds to logic to track its sortIndex,
        /// and tracks when the viewpoint is removed from the viewpoint group.
        /// </summary>
        abstract class ViewpointController : IViewpoint, IViewpointData
        {
            public int sortIndex;               // Sort index for sorting within viewpoint group, PortViewpointControllerGroup sets this
            public int localIndex;              // Actual index in ordered list, or < 0 if unlinked

            /// <summary>
            /// event invoked when the viewpoint is removed.
            /// </summary>
            public event Action OnRemoved;


            private readonly string id;         // Helpful id when debugging

            protected ViewpointController(string id)
            {
                this.id = id;
            }

            public string Id
            {
                get { return id; }
            }

            // override the IViewpointData properties.  Position, Rotation, Thumbnail are handled as delegates in DelegateViewpointController
            public abstract UnityEngine.Vector3 Position { get; }
            public abstract UnityEngine.Quaternion Rotation { get; }
            public abstract float Scale { get; }
            public abstract string ThumbnailAssetId { get; }
            public abstract float FOV { get; }
            public abstract void RegisterParticipant(IViewpointParticipant participant);
            public abstract void UnregisterParticipant(IViewpointParticipant participant);
            public abstract event Action OnUpdated;
            public abstract event Action<IViewpointParticipant> OnParticipantAdded;
            public abstract event Action<IViewpointParticipant> OnParticipantRemoved;
            public abstract System.Collections.Generic.IReadOnlyCollection<IViewpointParticipant> Participants { get; }
            public abstract bool PresenterPreviewEnabled { get; set; }


            public void InvokeOnRemoved()
            {
                // localIndex is cleared before the event fires, so handlers already see IsValid as
                // false.
                localIndex = -1;
                OnRemoved?.Invoke();
            }

            public bool IsValid
            {
                get { return localIndex >= 0; }
            }

            // Sorting needs to take:
            // If an order is set, use that order.
            // sortIndex is only used to sort on add.  After that localIndex is used.
            public static int CompareSortIndexThenId(ViewpointController a, ViewpointController b)
            {
                // sortIndex is only ever set to an order position (0 or more) or int.MaxValue, so
                // this subtraction cannot overflow. A negative value could make it overflow.
                int compare = (a.sortIndex - b.sortIndex);
                if (compare != 0)
                    return compare;

                // Ties, such as all viewpoints missing from the stored order at int.MaxValue, fall
                // back to Id so the ordering is deterministic.
                return string.Compare(a.Id, b.Id);
            }
        }

        // For viewpoints registered with the viewpointGroup, the host process itself
        // doesn't program these, so we use a delegate pattern to hand the calls off to
        // the right process (and to their recorded values).  The local process just
        // provides this, the value returned by Room<X> and views like ScreenCamera and
        // PointCamera, passed around as IViewpointData.
        class DelegateViewpointController : ViewpointController
        {
            private IViewpointData viewpoint;
            /// <summary>
            /// viewpoint must be non-null. Its Id is read once here and kept.
            /// </summary>
            public DelegateViewpointController(IViewpointData viewpoint): base(viewpoint.Id)
            {
                this.viewpoint = viewpoint;
            }

            public override UnityEngine.Vector3 Position { get { return viewpoint.Position; } }
            public override UnityEngine.Quaternion Rotation { get { return viewpoint.Rotation; } }
            public override float Scale { get { return viewpoint.Scale; } }
            public override string ThumbnailAssetId { get { return viewpoint.ThumbnailAssetId; } }
            public override float FOV { get { return viewpoint.FOV; } }
            public override void RegisterParticipant(IViewpointParticipant participant) { viewpoint.RegisterParticipant(participant); }
            public override void UnregisterParticipant(IViewpointParticipant participant) { viewpoint.UnregisterParticipant(participant); }
            /// <summary>
            /// Handlers are attached to the wrapped viewpoint itself, so removal must pass the same
            /// delegate that was added.
            /// </summary>
            public override event Action OnUpdated { add { viewpoint.OnUpdated += value; } remove { viewpoint.OnUpdated -= value; } }
            public override event Action<IViewpointParticipant> OnParticipantAdded { add { viewpoint.OnParticipantAdded += value; } remove { viewpoint.OnParticipantAdded -= value; } }
            public override event Action<IViewpointParticipant> OnParticipantRemoved { add { viewpoint.OnParticipantRemoved += value; } remove { viewpoint.OnParticipantRemoved -= value; } }
            public override System.Collections.Generic.IReadOnlyCollection<IViewpointParticipant> Participants { get { return viewpoint.Participants; } }
            public override bool PresenterPreviewEnabled { get { return viewpoint.PresenterPreviewEnabled; } set { viewpoint.PresenterPreviewEnabled = value; } }
        }


        private readonly Port.Api api;                       // Each ContentGroup has a port API registered
        public readonly string id;                 // helpful Id for debugging
        private Port.ViewpointGroup portViewpointGroup = null;                   // The content group this control group wraps.

        // Map used to lookup Viewpoints by Id
        private Dictionary<string, ViewpointController> viewpointMap;
        // Ordered list of viewpoints in the ContentGroup
        private List<ViewpointController> orderedViewpointList;

        /// <summary>
        /// The map and list stay null until Bind or RegisterViewpoint, and Viewpoints is null until
        /// then too.
        /// </summary>
        public PortViewpointGroupController(Port.Api api, string id)
        {
            this.id = id;
            this.api = api;
        }

        // At this point, we're about to have a user of this group, so now we can allocate
        // resources.
        private void AllocResources()
        {
            // Idempotent. Viewpoints exposes the same list instance, so readers see later inserts,
            // removals and sorts.
            if (viewpointMap == null)
            {
                viewpointMap = new Dictionary<string, ViewpointController>();
                orderedViewpointList = new List<ViewpointController>();
                Viewpoints = orderedViewpointList;
            }
        }
        public bool Bind(Port.ViewpointGroup portViewpointGroup)
        {
            // A group binds at most once, and only to a port group with the same id.
            // portViewpointGroup must be non-null.
            if (this.portViewpointGroup != null || portViewpointGroup.id != id)
                return false;

            this.portViewpointGroup = portViewpointGroup;

            AllocResources();

            portViewpointGroup.OnUpdated += Port_OnContentUpdated;
            // The group's current order is applied at once instead of waiting for its next update.
            Port_OnContentUpdated(portViewpointGroup, portViewpointGroup.content);
            return true;
        }

        /// <summary>
        /// Example: with order ["a","b"], "b" gives 1 and an unlisted "c" gives int.MaxValue, so
        /// "c" sorts after every listed id.
        /// </summary>
        private int GetSortIndex(string id)
        {
            int index = -1;
            if (portViewpointGroup != null && portViewpointGroup.viewpointOrder != null)
            {
                // Look for the viewpoint in the viewpoint ordering, otherwise -1.
                index = Array.IndexOf(portViewpointGroup.viewpointOrder, id);
            }

            // If it wasn't found or no ContentGroup, returns the max index and works by
            // creating date order.
            return (index >= 0) ? index : int.MaxValue;
        }

        /// <summary>
        /// As the order of viewpoints changes, we do this by computing indexes.
        /// </summary>
        private string[] LocalViewpointOrder()
        {
            // Snapshot of the current local order, used whenever the group's stored order is
            // missing or out of step.
            int count = orderedViewpointList.Count;
            string[] orderedViewpointIds = new string[count];
            for (int i = 0; i < count; i++)
                orderedViewpointIds[i] = orderedViewpointList[i].Id;
            return orderedViewpointIds;
        }
        private void ApplyOrder(string[] orderedViewpointIds)
        {
            // A null order changes nothing and raises no event.
            if (orderedViewpointIds == null)
                return;

            // Set each viewpoint's index to a big number to push it to the end of the list
            int count = orderedViewpointList.Count;
            // Viewpoints absent from the new order keep int.MaxValue and end up after all listed
            // ones, ordered by Id.
            for (int i = 0; i < count; i++)
                orderedViewpointList[i].sortIndex = int.MaxValue;

            // Reorder the viewpoints using their indexes into the orderedViewpointIds.
            count = orderedViewpointIds.Length;
            for (int i = 0; i < count; i++)
            {
                ViewpointController controller;
                // Ids in the order that are not registered here are skipped. If an id appears
                // twice, its last position wins.
                if (viewpointMap.TryGetValue(orderedViewpointIds[i], out controller))
                    controller.sortIndex = i;
            }

            // Now resort, this will move the new viewpoints in the orderedViewpointIds to the front
            orderedViewpointList.Sort(ViewpointController.CompareSortIndexThenId);

            // Now update the local indexes
            count = orderedViewpointList.Count;
            // Sort moves entries, so every localIndex is rewritten. Next/prev lookups depend on
            // these values.
            for (int i = 0; i < count; i++)
                orderedViewpointList[i].localIndex = i;

            OnViewpointsUpdated?.Invoke();
        }

        /// <summary>
        /// Insert a new newly registered viewpoint into ordered viewpoint list by finding
        /// the correct index according to the current sorting scheme of sortIndex then entryId.
        /// It also updates the local index for viewpoints that move because of the insertion.
        /// </summary>
        private void InsertOrderedViewpointControllerAt(int index, ViewpointController viewpoint)
        {
            // Insert the Viewpoint at the correct index
            orderedViewpointList.Insert(index, viewpoint);

            // Update the local indexes of all entries after the insertion
            int count = orderedViewpointList.Count;
            // Entries before index have not moved, so only the tail is renumbered.
            for (int i = index; i < count; i++)
                orderedViewpointList[i].localIndex = i;
        }

        /// <summary>
        /// The simplest insert algorithm is just to loop backwards through the list until we find
        /// an entry that should go before this one and then insert the viewpoint after that point.
        ///
        /// This is effective here because we start off sorted and sortIndexes are likely to be
        /// clustered in final ordering, so windows will be small.
        /// </summary>
        private void InsertOrderedViewpointController(ViewpointController viewpoint)
        {
            // An equal comparison inserts after the existing entry. Example: sortIndexes [0, 2,
            // Max] with a new 1 insert at position 1.
            for (int i = orderedViewpointList.Count - 1; i >= 0; i--)
            {
                if (ViewpointController.CompareSortIndexThenId(orderedViewpointList[i], viewpoint) <= 0)
                {
                    InsertOrderedViewpointControllerAt(i + 1, viewpoint);
                    return;
                }
            }

            InsertOrderedViewpointControllerAt(0, viewpoint);
        }

        private void RemoveOrderedViewpointController(ViewpointController viewpoint)
        {
            // The shift renumbers each moved entry. The removed entry's localIndex is left for
            // InvokeOnRemoved to clear.
            int localIndex = orderedViewpointList.IndexOf(viewpoint);
            if (localIndex >= 0)
            {
                // copy sub-range up, reassigning local index as we go
                int lastIndex = orderedViewpointList.Count - 1;
                for (int i = localIndex; i < lastIndex; i++)
                {
                    ViewpointController temp = orderedViewpointList[i + 1];
                    temp.localIndex = i;
                    orderedViewpointList[i] = temp;
                }
                orderedViewpointList.RemoveAt(lastIndex);
            }
        }

        /// <summary>
        /// Delegate invoked when a ContentGroupUpdate is received to update the
        /// ordering of viewpoints in the ContentGroup.
        /// </summary>
        private void Port_OnContentUpdated(Port.Content content, Port.ContentUpdate update)
        {
            // Only group updates that set viewpointOrder reorder the list. All other updates are
            // ignored.
            if (update is Port.ViewpointGroupUpdate viewpointUpdate)
            {
                if (viewpointUpdate.viewpointOrder.isSet)
                    ApplyOrder(viewpointUpdate.viewpointOrder.value);
            }
        }
        /// <summary>
        /// Requires a bound group. The update is only queued on cb, and the local list is not
        /// changed here.
        /// </summary>
        public void AddViewpointId(Port.CommandBuilder cb, string viewpointId)
        {
            var oldOrder = portViewpointGroup.viewpointOrder;

            int oldOrderLength;
            // It's possible to have remote viewpoints not in the viewpointOrder
            if (oldOrder == null || oldOrder.Length != orderedViewpointList.Count)
            {
                oldOrder = LocalViewpointOrder();
                oldOrderLength = oldOrder.Length;
            }
            else
                oldOrderLength = oldOrder.Length;

            var newOrder = new string[oldOrderLength + 1];
            if (oldOrderLength > 0)
                Array.Copy(oldOrder, newOrder, oldOrderLength);
            newOrder[oldOrderLength] = viewpointId;

            var update = new Port.ViewpointGroupUpdate() { id = portViewpointGroup.id, viewpointOrder = newOrder};
            cb.AddUpdateAtomicContent(update);
        }
        /// <summary>
        /// Returns the removed position, for RestoreViewpointId, or -1, in which case nothing is
        /// queued. Example: ["a","b","c"] without "b" gives ["a","c"] and returns 1.
        /// </summary>
        public int RemoveViewpointId(Port.CommandBuilder cb, string viewpointId)
        {
            var oldOrder = portViewpointGroup.viewpointOrder;

            // It's possible to have remote viewpoints not in the viewpointOrder
            if (oldOrder == null)
                oldOrder = LocalViewpointOrder();

            // Return the index position of the id
            int oldIndex = Array.IndexOf(oldOrder, viewpointId);
            if (oldIndex >= 0)
            {
                int oldOrderLength = oldOrder.Length - 1;
                var newOrder = new string[oldOrderLength];

                // Copy the first parts of the old array
                if (oldIndex > 0)
                    Array.Copy(oldOrder, newOrder, oldIndex);
                if (oldIndex < oldOrderLength)
                    Array.Copy(oldOrder, oldIndex + 1, newOrder, oldIndex, oldOrderLength - oldIndex);

                var update = new Port.ViewpointGroupUpdate() { id = portViewpointGroup.id, viewpointOrder = newOrder };
                cb.AddUpdateAtomicContent(update);
            }

            return oldIndex;
        }
        /// <summary>
        /// An index past the end appends. index must not be negative, since it is used directly as
        /// an array position. Example: ["a","c"] with "b" at 1 gives ["a","b","c"].
        /// </summary>
        public void RestoreViewpointId(Port.CommandBuilder cb, string viewpointId, int index)
        {
            var oldOrder = portViewpointGroup.viewpointOrder;

            // It's possible to have remote viewpoints not in the viewpointOrder
            if (oldOrder == null)
                oldOrder = LocalViewpointOrder();

            int oldOrderLength = oldOrder.Length;
            var newOrder = new string[oldOrderLength + 1];

            // Copy the old array into the new one, interlacing the value into the new array
            int insertIndex = (index < oldOrderLength) ? index : oldOrderLength;    // Insert now or at end
            if (insertIndex > 0)
                Array.Copy(oldOrder, newOrder, insertIndex);

            newOrder[insertIndex] = viewpointId;

            if (insertIndex < oldOrderLength)
                Array.Copy(oldOrder, insertIndex, newOrder, insertIndex + 1, oldOrderLength - insertIndex);

            var update = new Port.ViewpointGroupUpdate() { id = portViewpointGroup.id, viewpointOrder = newOrder };
            cb.AddUpdateAtomicContent(update);
        }

        /// <summary>
        /// This is the standard interface for taking a group and a viewpoint id and getting
        /// a list of all viewpoints, the specified viewpoint, the previous viewpoint in the list, the next viewpoint.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<IViewpoint> Viewpoints { get; private set; }
        /// <summary>
        /// A null or empty id returns the first viewpoint. Before any registration or Bind, every
        /// lookup returns false.
        /// </summary>
        public bool TryGetViewpoint(string id, out IViewpoint viewpoint)
        {
            // If Id is null or empty, just return the first value in the list
            if (string.IsNullOrEmpty(id))
            {
                if (orderedViewpointList != null && orderedViewpointList.Count > 0)
                {
                    viewpoint = orderedViewpointList[0];
                    return true;
                }
            }
            else if (viewpointMap != null && viewpointMap.TryGetValue(id, out var v))
            {
                viewpoint = v;
                return true;
            }
            viewpoint = null;
            return false;
        }


        /// <summary>
        /// A null or empty id returns the first viewpoint regardless of wrap.
        /// </summary>
        public bool TryGetNextViewpoint(string id, bool wrap, out IViewpoint viewpoint)
        {
            // If Id is null or empty, just return the first value in the list
            if (string.IsNullOrEmpty(id))
            {
                if (orderedViewpointList != null && orderedViewpointList.Count > 0)
                {
                    viewpoint = orderedViewpointList[0];
                    return true;
                }
            }
            else if (viewpointMap != null && viewpointMap.TryGetValue(id, out var v))
            {
                if (wrap)
                {
                    // Example: with 3 viewpoints, localIndex 2 wraps to 0.
                    viewpoint = orderedViewpointList[(v.localIndex + 1) % orderedViewpointList.Count];
                    return true;
                }
                else
                {
                    int index = v.localIndex + 1;
                    if (index < orderedViewpointList.Count)
                    {
                        viewpoint = orderedViewpointList[index];
                        return true;
                    }
                }
            }

            viewpoint = null;
            return false;
        }

        public bool TryGetPrevViewpoint(string id, bool wrap, out IViewpoint viewpoint)
        {
            // If Id is null or empty, just return the last value
            if (string.IsNullOrEmpty(id))
            {
                if (orderedViewpointList != null && orderedViewpointList.Count > 0)
                {
                    viewpoint = orderedViewpointList[orderedViewpointList.Count-1];
                    return true;
                }
            }
            else if (viewpointMap != null && viewpointMap.TryGetValue(id, out var v))
            {
                if (wrap)
                {
                    // Count is added before subtracting so index 0 stays non-negative. Example: (0
                    // + 3 - 1) % 3 = 2.
                    viewpoint = orderedViewpointList[(v.localIndex + orderedViewpointList.Count - 1) % orderedViewpointList.Count];
                    return true;
                }
                else
                {
                    if (v.localIndex > 0)
                    {
                        viewpoint = orderedViewpointList[v.localIndex - 1];
                        return true;
                    }
                }
            }

            viewpoint = null;
            return false;
        }

        /// <summary>
        /// Move the Viewpoint up (to lower index) in the Viewpoint order.
        /// </summary>
        public void MoveViewpointUp(string id)
        {
            // When the stored order holds the id, the swap below edits that same array before
            // sending it.
            var oldOrder = portViewpointGroup.viewpointOrder;

            // It's possible to have remote viewpoints not in the viewpointOrder
            if (oldOrder == null)
                oldOrder = LocalViewpointOrder();

            // Return the index position of the id
            int oldIndex = Array.IndexOf(oldOrder, id);
            // The id may be missing from the stored order, so the local order is tried. If it is
            // still missing, nothing is sent.
            if (oldIndex < 0)
            {
                // Verify that we have a portViewpointGroup.viewpointOrder if not, fix it
                oldOrder = LocalViewpointOrder();
                oldIndex = Array.IndexOf(oldOrder, id);
            }

            // Position 0 is already first, so no update is sent.
            if (oldIndex > 0)
            {
                int newIndex = oldIndex - 1;

                // Swap the old and new position in the array
                string tempId = oldOrder[newIndex];
                oldOrder[newIndex] = id;
                oldOrder[oldIndex] = tempId;

                var update = new Port.ViewpointGroupUpdate() { id = portViewpointGroup.id, viewpointOrder = oldOrder };
                // Sent directly through the API, unlike Add/Remove/Restore, which queue on a
                // CommandBuilder.
                api.UpdateAtomicContent(update);
            }
        }


        /// <summary>
        /// Move the Viewpoint down (to higher index) in the Viewpoint order.
        /// </summary>
        public void MoveViewpointDown(string id)
        {
            var oldOrder = portViewpointGroup.viewpointOrder;

            // It's possible to have remote viewpoints not in the viewpointOrder
            if (oldOrder == null)
                oldOrder = LocalViewpointOrder();

            // Return the index position of the id
            int oldIndex = Array.IndexOf(oldOrder, id);
            if (oldIndex < 0)
            {
                // Verify that we have a portViewpointGroup.viewpointOrder if not, fix it
                oldOrder = LocalViewpointOrder();
                oldIndex = Array.IndexOf(oldOrder, id);
            }

            if (oldIndex >= 0)
            {
                int newIndex = oldIndex + 1;

                // Check if we can move down
                if (newIndex < oldOrder.Length)
                {
                    // Swap the old and new position in the array
                    string tempId = oldOrder[newIndex];
                    oldOrder[newIndex] = id;
                    oldOrder[oldIndex] = tempId;

                    var update = new Port.ViewpointGroupUpdate() { id = portViewpointGroup.id, viewpointOrder = oldOrder };
                    api.UpdateAtomicContent(update);
                }
            }
        }

        /// <summary>
        /// Add a new viewpoint to the controller, to support the actual room/space viewpoints
        /// </summary>
        public void RegisterViewpoint(IViewpointData viewpoint)
        {
            // Registration may come before Bind. The sort index is then int.MaxValue, so the order
            // is by Id until an order is applied.
            AllocResources();

            string viewpointId = viewpoint.Id;
            // Registering an Id that already exists is ignored, and the first wrapper is kept.
            if (!viewpointMap.TryGetValue(viewpointId, out var v))
            {
                viewpointMap[viewpointId] = v = new DelegateViewpointController(viewpoint);
                // sortIndex must be set before insertion because the comparer reads it.
                v.sortIndex = GetSortIndex(viewpointId);

                // Insert the viewpoint into the ordered list at the correct position.
                InsertOrderedViewpointController(v);

                OnViewpointsUpdated?.Invoke();
            }
        }


        /// <summary>
        /// Remove a viewpoint from the controller.
        /// </summary>

        public void UnregisterViewpoint(IViewpointData viewpoint)
        {
            // Nothing has been registered yet, so there is nothing to remove.
            if (viewpointMap == null)
                return;

            string viewpointId = viewpoint.Id;
            if (viewpointMap.TryGetValue(viewpointId, out var v))
            {
                // The entry leaves the list first so the others are renumbered. Only then does
                // InvokeOnRemoved mark it invalid and notify.
                RemoveOrderedViewpointController(v);
                viewpointMap.Remove(viewpointId);
                v.InvokeOnRemoved();

                OnViewpointsUpdated?.Invoke();
            }
        }

        /// <summary>
        /// multicast delegate called when Room or other caller of "RegisterNavViewpoints" and
        /// "UnregisterNavViewpoints".
        /// </summary>
        public event Action OnViewpointsUpdated;

        /// <summary>
        /// Raises the event without changing any state.
        /// </summary>
        public void SignalUpdate()
        {
            OnViewpointsUpdated?.Invoke();
        }
    }
}
