/*
 * Keeps track of a space's viewpoint groups and which one is the default, and routes viewpoint
 * creation and deletion through that default group. The default is found through the space's
 * "vpg_def" ref, whose "wid" metadata holds the group's content id. Space updates and child
 * add/remove notifications keep a registry of group controllers, keyed by content id, in step with
 * the space. A controller can be registered before its group content exists and is bound once that
 * content appears. Create and delete calls build command batches that touch both the viewpoint
 * content and the group's list, and hand back undo/redo objects that replay the matching inverse
 * batches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    internal class PortViewpointManager : IViewpointManager
    {
        private readonly Port.Api api;
        private readonly Port.Space portSpace;

        /// <summary>
        /// Content id of the default group, taken from the "vpg_def" ref or from the create
        /// command; it can be set before any controller for it is bound.
        /// </summary>
        private string defaultViewpointGroupId;

        /// <summary>
        /// Created on first access, so the reads that must not allocate (FindViewpointGroup,
        /// UnregisterViewpointGroup) use the backing field and treat null as an empty registry.
        /// </summary>
        private Dictionary<string, PortViewpointGroupController> ViewpointGroupRegistry
        {
            get
            {
                if (viewpointGroupRegistry == null)
                {
                    viewpointGroupRegistry = new Dictionary<string, PortViewpointGroupController>();
                }
                return viewpointGroupRegistry;
            }
        }
        /// <summary>
        /// Write-only; raises onUpdated only when the reference actually changes, so re-assigning
        /// the controller already in place (as ViewpointGroupCreated does for the default) raises
        /// nothing.
        /// </summary>
        private PortViewpointGroupController DefaultViewpointGroup
        {
            set
            {
                if (defaultViewpointGroup != value)
                {
                    defaultViewpointGroup = value;
                    onUpdated?.Invoke();

                }
            }
        }

        private System.Action onUpdated;
        private System.Action<string> onViewpointRegistered;
        private System.Action<string> onViewpointUnregistered;

        private Dictionary<string, PortViewpointGroupController> viewpointGroupRegistry;
        private PortViewpointGroupController defaultViewpointGroup;

        public PortViewpointManager(Port.Api api, Port.Space portSpace) {
            this.api = api;
            this.portSpace = portSpace;

            // The direct call after subscribing applies the space's current content, so a
            // "vpg_def" ref that already exists is found without waiting for the next update.
            this.portSpace.OnUpdated += Port_SpaceOnUpdated;
            this.portSpace.OnChildrenUpdated += Port_SpaceOnChildrenUpdated;
            Port_SpaceOnUpdated(portSpace, portSpace.content);
        }

        /// <summary>
        /// Only groups whose parentid is this space are registered. RegisterViewpointGroup reuses a
        /// controller made earlier for the same id, for instance for the default before its content
        /// arrived, so Bind attaches the content to that existing controller.
        /// </summary>
        private void ViewpointGroupCreated(Port.ViewpointGroup portViewpointGroup)
        {
            if (portViewpointGroup.parentid == portSpace.id)
            {
                var controller = RegisterViewpointGroup(portViewpointGroup.id);
                controller.Bind(portViewpointGroup);
                if (portViewpointGroup.id == defaultViewpointGroupId)
                {
                    DefaultViewpointGroup = controller;
                }
            }
        }

        private void ContentAdded(Port.Content content)
        {
            // Only direct children of this space that are viewpoint groups are handled; other
            // content is ignored.
            if (content.IsViewpointGroup() && content.parent == portSpace)
            {
                ViewpointGroupCreated((Port.ViewpointGroup)content);
            }
        }

        /// <summary>
        /// Called for any removed id, not only groups; Remove returns false for ids that were never
        /// registered. If the removed id is the default, the default is cleared but
        /// defaultViewpointGroupId is kept.
        /// </summary>
        private void ContentRemoved(string id)
        {
            UnregisterViewpointGroup(id);
            if (defaultViewpointGroupId == id)
            {
                DefaultViewpointGroup = null;
            }
        }

        private void Port_SpaceOnChildrenUpdated(Port.ChildrenUpdate update)
        {
            // An update carries either an added content or a removed id; when added is set,
            // removed is not looked at.
            if (update.added != null)
            {
                ContentAdded(update.added);
            }
            else if (update.removed != null)
            {
                ContentRemoved(update.removed);
            }
        }

        /// <summary>
        /// Get-or-create: the same id yields the same controller until it is unregistered.
        /// </summary>
        private PortViewpointGroupController RegisterViewpointGroup(string id)
        {
            var registry = ViewpointGroupRegistry;
            if (!registry.TryGetValue(id, out var viewpointGroup))
            {
                viewpointGroup = registry[id] = new PortViewpointGroupController(api, id);
            }
            return viewpointGroup;
        }

        private bool FindViewpointGroup(string id, out PortViewpointGroupController viewpointGroup)
        {
            if (viewpointGroupRegistry == null)
            {
                viewpointGroup = null;
                return false;
            }

            return viewpointGroupRegistry.TryGetValue(id, out viewpointGroup);
        }

        private bool UnregisterViewpointGroup(string id)
        {
            if (viewpointGroupRegistry == null)
            {
                return false;
            }

            return viewpointGroupRegistry.Remove(id);
        }


        /// <summary>
        /// With no "vpg_def" ref and create false it returns and the default stays null. With
        /// create true it sends one batch that creates the group under this space and writes the
        /// ref whose "wid" holds the new id, then registers a controller for that id at once,
        /// before the content exists, so binding waits for ViewpointGroupCreated.
        /// </summary>
        private void SetupDefaultViewpointGroup(bool create)
        {
            Port.Ref defaultRef = portSpace.FindRef("vpg_def");
            if (defaultRef == null)
            {
                if (!create)
                {
                    return;
                }
                Port.CommandBuilder cb = new Port.CommandBuilder();

                Port.ViewpointGroupUpdate createViewpointGroup = new Port.ViewpointGroupUpdate();
                createViewpointGroup.parentid = portSpace.id;
                // AddCreateContent returns the id the new content will have, which is what the ref
                // stores.
                defaultViewpointGroupId = cb.AddCreateContent(createViewpointGroup);

                Port.SpaceUpdate update = new Port.SpaceUpdate(portSpace.id);
                Port.Metadata metadata = new Port.Metadata();
                metadata.Set("wid", defaultViewpointGroupId);
                Port.Ref refUpdate = new Port.Ref("vpg_def", metadata);
                update.SetRef(refUpdate);
                cb.AddUpdateAtomicContent(update);

                api.RunCommands(cb);

            } else
            {
                defaultViewpointGroupId = defaultRef.metadata.Get("wid");
            }

            // Only set when no default is in place, so a default already chosen through a space
            // update is not replaced here.
            if (defaultViewpointGroup == null)
            {
                DefaultViewpointGroup = RegisterViewpointGroup(defaultViewpointGroupId);
            }
        }

        /// <summary>
        /// Runs on every space update; updates without a "vpg_def" ref leave the current default
        /// untouched.
        /// </summary>
        private void Port_SpaceOnUpdated(Port.Content content, Port.ContentUpdate update)
        {
            Port.Ref defaultRef = update.FindRef("vpg_def");
            if (defaultRef == null)
            {
                return;
            }

            defaultViewpointGroupId = defaultRef.GetString("wid");

            // Switches only when the ref names a different id. If the group's content is already
            // known it is bound now; otherwise the controller stays unbound until
            // ViewpointGroupCreated sees that id.
            if (defaultViewpointGroup == null || defaultViewpointGroup.id != defaultViewpointGroupId)
            {
                var controller = RegisterViewpointGroup(defaultViewpointGroupId);
                DefaultViewpointGroup = controller;

                if (api.FindContent(defaultViewpointGroupId) is Port.ViewpointGroup defaultPortViewpointGroup)
                {
                    controller.Bind(defaultPortViewpointGroup);
                }
            }
        }

        /// <summary>
        /// Setup runs only while no default is set, so with create false repeated calls keep
        /// returning null until a ref appears.
        /// </summary>
        public PortViewpointGroupController GetDefaultPortViewpointGroup(bool create)
        {
            if (defaultViewpointGroup == null)
            {
                SetupDefaultViewpointGroup(create);
            }
            return defaultViewpointGroup;
        }

        /// <summary>
        /// Puts the content creation and the append to the default group's list into one batch, so
        /// both are sent together. The returned id is the one AddCreateContent assigned to the new
        /// viewpoint; on the error path both the id and the action are null.
        /// </summary>
        public string CreateViewpoint(Port.Content3dUpdate content, out UndoRedoAction undoRedoAction)
        {
            var viewpointGroup = GetDefaultPortViewpointGroup(true);
            if (viewpointGroup == null)
            {
                Debug.Log("No default viewpoint group");
                api.Report(new Port.Report("No default Viewpoint Group", Port.Report.Level.Error));
                undoRedoAction = null;
                return null;
            }
            Port.CommandBuilder cb = new Port.CommandBuilder();
            var createCommandId = cb.AddCreateContent(content);
            // The action must get the same builder before RunCommands, because AddToViewpointGroup
            // adds its group command to it.
            var action = new CreateViewpointAction(this, createCommandId);
            action.AddToViewpointGroup(cb, viewpointGroup);
            api.RunCommands(cb);
            undoRedoAction = action;
            return createCommandId;
        }

        /// <summary>
        /// Nothing is sent here; the returned operation keeps the group so its
        /// ExtendedDeleteCommands can add the list removal to the batch it is given.
        /// </summary>
        public DeleteContentOperation StartDeleteViewpoint(DeleteContent3dOptions opts, out UndoRedoAction undoRedoAction)
        {
            var viewpointGroup = GetDefaultPortViewpointGroup(true);
            if (viewpointGroup == null)
            {
                Debug.Log("No default viewpoint group");
                api.Report(new Port.Report("No default Viewpoint Group", Port.Report.Level.Error));
                undoRedoAction = null;
                return null;
            }

            var operation = new DeleteViewpointOperation(this, opts);
            operation.RemoveFromViewpointGroup(viewpointGroup);
            undoRedoAction = operation;
            return operation;
        }

        /// <summary>
        /// Deletes at once via Run; the group is attached first so the operation's hooks can remove
        /// the id from the group's list and record its index for undo.
        /// </summary>
        public void DeleteViewpointImmediate(String id, out UndoRedoAction undoRedoAction)
        {
            var viewpointGroup = GetDefaultPortViewpointGroup(true);
            if (viewpointGroup == null)
            {
                Debug.Log("No default viewpoint group");
                api.Report(new Port.Report("No default Viewpoint Group", Port.Report.Level.Error));
                undoRedoAction = null;
                return;
            }
            var operation = new DeleteViewpointImmediateOperation(id);
            operation.RemoveFromViewpointGroup(viewpointGroup);
            operation.Run();
            undoRedoAction = operation;
        }

        /// <summary>
        /// Undo deletes the viewpoint and takes it out of the group list in one batch; redo
        /// undeletes it and appends it again. The viewpoint id is marked with creation and
        /// transformation action types, and the group's "&lt;id&gt;_ord" key is registered as well.
        /// </summary>
        private class CreateViewpointAction : UndoRedoAction
        {
            private readonly PortViewpointManager viewpointManager;
            private readonly string viewpointId;

            private PortViewpointGroupController viewpointGroup;

            public override string friendlyName => "Create Viewpoint";

            public CreateViewpointAction(PortViewpointManager viewpointManager, string viewpointId)
            {
                AddActionType(viewpointId, Wildspace.Actions.@CREATION);
                AddActionType(viewpointId, Wildspace.Actions.@TRANSFORMATION);
                this.viewpointManager = viewpointManager;
                this.viewpointId = viewpointId;
            }

            public void AddToViewpointGroup(Port.CommandBuilder cb, PortViewpointGroupController viewpointGroupController)
            {
                viewpointGroup = viewpointGroupController;
                viewpointGroupController.AddViewpointId(cb, viewpointId);
                AddActionType(viewpointGroup.id + "_ord", Wildspace.Actions.@_);
            }

            public override void Undo()
            {
                Port.CommandBuilder cb = new Port.CommandBuilder();
                cb.AddDeleteContent(viewpointId);

                // viewpointGroup is null if AddToViewpointGroup was never called; then only the
                // content itself is deleted.
                if (viewpointGroup != null)
                {
                    viewpointGroup.RemoveViewpointId(cb, viewpointId);
                }
                port.RunCommands(cb);
            }

            public override void Redo()
            {
                Port.CommandBuilder cb = new Port.CommandBuilder();
                cb.AddUndeleteContent(viewpointId);

                if (viewpointGroup != null)
                {
                    // Appends through AddViewpointId rather than restoring a recorded index,
                    // unlike the delete operations below.
                    viewpointGroup.AddViewpointId(cb, viewpointId);
                }

                port.RunCommands(cb);
            }
        }

        /// <summary>
        /// Deletes a viewpoint through the base delete operation and keeps the default group's list
        /// in step.
        /// </summary>
        private class DeleteViewpointOperation : DeleteContentOperation
        {
            private readonly PortViewpointManager viewpointManager;
            /// <summary>
            /// Index returned by RemoveViewpointId, -1 until a delete ran; undelete restores only
            /// at a recorded index, so a viewpoint that was not in the list is not put into it.
            /// </summary>
            private int oldIndex = -1;

            public DeleteViewpointOperation(PortViewpointManager viewpointManager, DeleteContent3dOptions opts)
                : base(opts)
            {
                this.viewpointManager = viewpointManager;
            }

            private PortViewpointGroupController viewpointGroup;

            public void RemoveFromViewpointGroup(PortViewpointGroupController viewpointGroupController)
            {
                viewpointGroup = viewpointGroupController;
            }

            public override string friendlyName
            {
                get
                {
                    return "Delete Viewpoint";
                }
            }

            protected override void ExtendedDeleteCommands(Port.CommandBuilder cb)
            {
                if (viewpointGroup != null)
                {
                    // Each delete overwrites oldIndex, so a redo records the position the id had
                    // at that time.
                    oldIndex = viewpointGroup.RemoveViewpointId(cb, resetState.id);
                }
            }

            protected override void ExtendedUndeleteCommands(Port.CommandBuilder cb)
            {
                if (viewpointGroup != null && oldIndex >= 0)
                {
                    viewpointGroup.RestoreViewpointId(cb, resetState.id, oldIndex);
                }
            }
        }

        /// <summary>
        /// The first run and every redo remove the id from the group and record its position; undo
        /// puts it back at that position.
        /// </summary>
        private class DeleteViewpointImmediateOperation : DeleteContentImmediateOperation
        {
            private PortViewpointGroupController viewpointGroup;
            public override string friendlyName => "Delete Viewpoint Immediate";

            private int restoreIndex = -1;

            public DeleteViewpointImmediateOperation(string contentId) : base(contentId)
            {
            }

            public void RemoveFromViewpointGroup(PortViewpointGroupController viewpointGroupController)
            {
                viewpointGroup = viewpointGroupController;
            }

            protected override void ExtendedUndoCommands(Port.CommandBuilder cb)
            {
                if (viewpointGroup != null && restoreIndex >= 0)
                {
                    viewpointGroup.RestoreViewpointId(cb, contentId, restoreIndex);
                }
            }

            protected override void ExtendedRedoCommands(Port.CommandBuilder cb)
            {
                if (viewpointGroup != null)
                {
                    restoreIndex = viewpointGroup.RemoveViewpointId(cb, contentId);
                }
            }

            /// <summary>
            /// Shares the redo logic so the first run and later redos remove the id the same way
            /// and both refresh restoreIndex.
            /// </summary>
            protected override void ExtendedRunCommands(Port.CommandBuilder cb)
            {
                ExtendedRedoCommands(cb);
            }
        }

        #region IViewpointManager

        IViewpointGroup IViewpointManager.GetDefaultViewpointGroup(bool create)
        {
            return GetDefaultPortViewpointGroup(create);
        }

        /// <summary>
        /// Registering creates the default group if needed; the members below never create one and
        /// do nothing without a default.
        /// </summary>
        void IViewpointManager.RegisterViewpoint(IViewpointData viewpoint)
        {
            var defaultGroup = GetDefaultPortViewpointGroup(true);
            if (defaultGroup != null)
            {
                defaultGroup.RegisterViewpoint(viewpoint);
                // Fires only when a default group took the viewpoint.
                onViewpointRegistered?.Invoke(viewpoint.Id);
            }
        }

        void IViewpointManager.UnregisterViewpoint(IViewpointData viewpoint)
        {
            if (defaultViewpointGroup != null) {
                defaultViewpointGroup.UnregisterViewpoint(viewpoint);
                onViewpointUnregistered?.Invoke(viewpoint.Id);
            }
        }

        bool IViewpointManager.TryGetViewpoint(string id, out IViewpoint viewpoint)
        {
            if (defaultViewpointGroup != null) {
                return defaultViewpointGroup.TryGetViewpoint(id, out viewpoint);
            }
            else
            {
                viewpoint = null;
                return false;
            }
        }

        void IViewpointManager.SignalUpdate()
        {
            if (defaultViewpointGroup != null)
            {
                defaultViewpointGroup.SignalUpdate();
            }
        }

        /// <summary>
        /// The interface events are stored in private delegates; onUpdated is raised by the
        /// DefaultViewpointGroup setter, the other two by RegisterViewpoint and
        /// UnregisterViewpoint.
        /// </summary>
        event Action IViewpointManager.OnUpdated
        {
            add
            {
                onUpdated += value;
            }
            remove
            {
                onUpdated -= value;
            }
        }

        event Action<string> IViewpointManager.OnViewpointRegistered
        {
            add
            {
                onViewpointRegistered += value;
            }
            remove
            {
                onViewpointRegistered -= value;
            }
        }

        event Action<string> IViewpointManager.OnViewpointUnregistered
        {
            add
            {
                onViewpointUnregistered += value;
            }
            remove
            {
                onViewpointUnregistered -= value;
            }
        }

        #endregion
    }
}
