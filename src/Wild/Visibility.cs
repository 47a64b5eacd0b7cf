/*
 * Keeps a per-space tree of named nodes that record visibility, addressed by Trail paths.
 * VisibilityController registers four per-space message handlers that forward to a
 * VisibilityRegistry, which walks trails from its root to add, remove and update nodes. A node
 * never changes its own flag from the visible setter. That setter only asks the node's
 * IVisibilityNodeController, and the stored flag changes through UpdateVisibility, which the
 * registry calls on "ws_Vis_Upd_" messages. Renaming a node and changing its flag both raise
 * OnNodeUpdated. Adding or removing a child raises OnChildrenUpdated on the parent, with true for
 * added and false for removed.
 */
using System;
using System.Collections.Generic;
using Port;
using Port.Msg;


namespace Wild
{
    public class VisibilityNode
    {
        private string _name;
        private bool _visible;
        private readonly IVisibilityNodeController controller;
        private Dictionary<string, VisibilityNode> nodes;
        public readonly string id;
        public readonly VisibilityNode parent;
        /// <summary>
        /// Stored for consumers. Nothing here sorts by it, and children come in dictionary order.
        /// </summary>
        public readonly uint sortKey;

        public event Action<VisibilityNode> OnNodeUpdated;
        public event Action<VisibilityNode, VisibilityNode, bool> OnChildrenUpdated;

        /// <summary>
        /// Null until the first child is added, so callers must handle a null collection on leaf
        /// nodes.
        /// </summary>
        public IReadOnlyCollection<VisibilityNode> children => nodes?.Values;

        /// <summary>
        /// Rebuilt on each access by walking the parents. A root "s" with child "a" and grandchild
        /// "b" gives Append(Append(Trail("s"), "a"), "b").
        /// </summary>
        private Trail trail => parent != null ? Trail.Append(parent.trail, id) : new Trail(id);

        public bool visible
        {
            get => _visible;
            // A request whose value already matches the flag is skipped. Otherwise the controller
            // is asked, and _visible stays as it is until UpdateVisibility is called.
            set
            {
                if (_visible == value) return;
                controller.SetVisibility(trail, value);
            }
        }

        public string name
        {
            get => _name;
            set
            {
                _name = value;
                OnNodeUpdated?.Invoke(this);
            }
        }

        public void UpdateVisibility(bool visible)
        {
            if (_visible == visible) return;
            _visible = visible;
            OnNodeUpdated?.Invoke(this);
        }

        /// <summary>
        /// Root constructor, with no parent, controller or name. Every other node uses the second
        /// constructor, which needs a non-null parent.
        /// </summary>
        public VisibilityNode(string id)
        {
            this.id = id;
        }

        public VisibilityNode(VisibilityNode parent, string id, string name, uint sortKey,
            IVisibilityNodeController controller)
        {
            this.id = id;
            _name = name;
            this.controller = controller;
            this.parent = parent;
            this.sortKey = sortKey;
            // The node attaches to its parent before it reads its visibility. A duplicate id
            // throws in AddChild, so such a node is never registered. Since _visible starts false,
            // an initial false raises no event.
            parent.AddChild(this);
            UpdateVisibility(controller.GetVisibility(trail));
        }

        public VisibilityNode GetChild(string id)
        {
            VisibilityNode result = null;
            nodes?.TryGetValue(id, out result);
            return result;
        }

        private void AddChild(VisibilityNode child)
        {
            // Created lazily with capacity 1, so most leaves never allocate a dictionary.
            if (nodes == null) nodes = new Dictionary<string, VisibilityNode>(1);
            nodes.Add(child.id, child);
            OnChildrenUpdated?.Invoke(this, child, true);
        }

        public void RemoveChild(string id)
        {
            // An unknown id leaves the children unchanged and raises no event.
            var child = GetChild(id);
            if (child != null)
            {
                nodes.Remove(id);
                OnChildrenUpdated?.Invoke(this, child, false);
            }
        }
    }


    public class VisibilityRegistry
    {
        public readonly VisibilityNode root;

        public VisibilityRegistry(string rootId)
        {
            root = new VisibilityNode(rootId);
        }

        private VisibilityNode GetNode(Trail trail, int limit)
        {
            var node = root;
            // Walks the first limit segments of trail.Path from the root. For Path ["a","b"] and
            // limit 2, this goes root, then a, then b. A missing last segment yields null, and a
            // missing earlier one makes the next GetChild call fail on null.
            for (var i = 0; i < limit; ++i) node = node.GetChild(trail.Path[i]);
            return node;
        }

        private VisibilityNode GetParent(Trail trail)
        {
            // Uses one segment fewer than the trail, so a one-segment trail's parent is the root
            // (limit 0), and an empty trail has no parent.
            return trail.Count < 1 ? null : GetNode(trail, trail.Count - 1);
        }

        public VisibilityNode GetNode(Trail trail)
        {
            return trail.Count < 1 ? null : GetNode(trail, trail.Count);
        }

        public void RegisterVisibilityNode(Trail trail, VisNodeArgs args)
        {
            var id = trail.Path[trail.Count - 1];
            // The new node links itself into its parent in its constructor, so the result need not
            // be kept.
            new VisibilityNode(GetParent(trail), id, args.name, args.sortKey, args.controller);
        }

        public void UnregisterVisibilityNode(Trail trail)
        {
            var id = trail.Path[trail.Count - 1];
            // The last path segment is the child's id under the parent found from the earlier
            // segments.
            GetParent(trail).RemoveChild(id);
        }

        public void UpdateVisibilityNode(Trail trail, bool visible)
        {
            GetNode(trail).UpdateVisibility(visible);
        }
    }


    public class VisibilityController
    {
        private string id;
        private Api port;
        private VisibilityRegistry registry;

        public void Init(Api port, string spaceId)
        {
            this.port = port;
            id = spaceId;

            registry = new VisibilityRegistry(spaceId);

            // Each handler name carries the space id, so every controller hears only its own
            // space. OnDestroy must remove the same names with the same delegate casts.
            port.msg.Add("ws_Vis_Reg_" + id, (Router.Handler<Trail, VisNodeArgs>) registry.RegisterVisibilityNode);
            port.msg.Add("ws_Vis_Unreg_" + id, (Router.Handler<Trail>) registry.UnregisterVisibilityNode);
            port.msg.Add("ws_Vis_Upd_" + id, (Router.Handler<Trail, bool>) registry.UpdateVisibilityNode);
            // The caller supplies the list, and this space appends its root to it.
            port.msg.Add("ws_Vis_Roots_" + id, (Router.Handler<List<VisibilityNode>>) OnQueryVisRoots);
        }

        public void SetSpace(Port.Space space)
        {
            // A null space keeps the current root name. The name setter raises OnNodeUpdated on
            // the root.
            if (space != null) registry.root.name = space.name;
        }

        public void OnSpaceContentUpdate(ContentUpdate update, Content content)
        {
            // Renames the root only when the update actually carries a name.
            if (update.name.isSet) registry.root.name = update.name.value;
        }

        public void OnDestroy()
        {
            port.msg.Remove("ws_Vis_Reg_" + id, (Router.Handler<Trail, VisNodeArgs>) registry.RegisterVisibilityNode);
            port.msg.Remove("ws_Vis_Unreg_" + id, (Router.Handler<Trail>) registry.UnregisterVisibilityNode);
            port.msg.Remove("ws_Vis_Upd_" + id, (Router.Handler<Trail, bool>) registry.UpdateVisibilityNode);
            port.msg.Remove("ws_Vis_Roots_" + id, (Router.Handler<List<VisibilityNode>>) OnQueryVisRoots);
        }

        public VisibilityNode root => registry.root;

        public VisibilityNode GetNode(Trail trail)
        {
            return registry.GetNode(trail);
        }

        public void UpdateVisibilityNode(Trail trail, bool visible)
        {
            registry.UpdateVisibilityNode(trail, visible);
        }

        public void RegisterVisibilityNode(Trail trail, VisNodeArgs args)
        {
            registry.RegisterVisibilityNode(trail, args);
        }

        public void UnregisterVisibilityNode(Trail trail)
        {
            registry.UnregisterVisibilityNode(trail);
        }

        public void OnQueryVisRoots(List<VisibilityNode> list)
        {
            list.Add(root);
        }
    }
}
