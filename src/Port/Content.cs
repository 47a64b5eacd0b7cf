/*
 * Base node of a content tree. Each node wraps a ContentUpdate that supplies its id, name and
 * other data, and keeps a parent link and a Children list. AddChild, RemoveChild and RemoveSelf
 * keep the parent links and lists in step. They raise OnChildrenUpdated on the node itself and
 * OnTreeChildrenUpdated on every ancestor. SetFault changes the fault on the wrapped data and
 * reports the change through OnUpdated. Subclasses supply IdType and Clone.
 */
using System;
using System.Collections.Generic;

namespace Port
{
    public abstract class Content
    {
        public delegate void Updated(Content c, ContentUpdate u);

        public delegate void ChildrenUpdated(ChildrenUpdate u);

        public delegate void TreeChildrenUpdated(Content parent);

        internal LockState _lockstate = LockState.NewUnknown();

        private readonly ContentUpdate _content;
        internal readonly Children _children = new Children();
        internal bool _found;

        internal Content(ContentUpdate update)
        {
            _content = update;
        }

        /// <summary>
        /// Used when cloning: takes that node's lock state but starts with no parent, children, src
        /// or event handlers.
        /// </summary>
        internal Content(Content that, ContentUpdate update)
        {
            _lockstate = that._lockstate;
            _content = update;
        }

        public abstract string IdType();

        public abstract Content Clone();

        public string id => _content.id;

        public string name => _content.name.value;

        public LockState lockstate => _lockstate;

        public bool editable => _content.editable;

        internal string ownerid => _content.ownerid.value;

        public DateTime dateCreated => _content.dateCreated;

        public string parentid => _content.parentid.value;

        public Content parent { get; internal set; }

        public IList<Content> children => _children.children.AsReadOnly();

        public int childCount => _content.childCount;

        public bool linked => _content.linked.value;

        public Content src { get; internal set; }

        public string srcid => src?.id;

        internal string notify => _content.notify.value;

        public event Updated OnUpdated;
        public event ChildrenUpdated OnChildrenUpdated;
        public event TreeChildrenUpdated OnTreeChildrenUpdated;

        internal string sub => _content.sub.value;

        public IList<Ref> refs => _content.refs;

        public ContentUpdate content => _content;

        public Fault fault => _content.fault.value;

        public float weight => _content.weight.value;

        public string teamid => _content.teamid.value;

        /// <summary>
        /// True only when this node's fault is Ok and every descendant also returns true, so a leaf
        /// whose fault is Ok gives true.
        /// </summary>
        public bool IsFaulted()
        {
            if (fault != Fault.Ok)
            {
                return false;
            }

            if (_children == null || _children.children.Count < 1)
            {
                return true;
            }

            foreach (var c in _children.children)
            {
                if (!c.IsFaulted())
                {
                    return false;
                }
            }

            return true;
        }

        public Ref FindRef(string name)
        {
            return _content.FindRef(name);
        }

        public Ref FindRefByTag(string tag)
        {
            return _content.FindRefByTag(tag);
        }

        public string FindRefSrcid(string name)
        {
            return _content.FindRefSrcid(name);
        }

        /// <summary>
        /// Sets the parent link before adding the child. With safe set, a child with the same id
        /// replaces the old entry. Passing notify as false skips the events.
        /// </summary>
        internal void AddChild(Content c, bool safe = true, bool notify = true)
        {
            if (c != null)
            {
                c.parent = this;
                _children.Add(c, safe);
                if (notify)
                {
                    SendChildrenUpdate(ChildrenUpdate.Added(c));
                }
            }
        }

        /// <summary>
        /// Events fire only when a child was actually removed.
        /// </summary>
        internal bool RemoveChild(string id)
        {
            var removed = _children.Remove(id);
            if (removed)
            {
                SendChildrenUpdate(ChildrenUpdate.Removed(id));
            }

            return removed;
        }

        /// <summary>
        /// The local copy keeps the parent while RemoveChild runs, because Children.Remove clears
        /// this node's parent link along the way.
        /// </summary>
        internal void RemoveSelf()
        {
            if (parent != null)
            {
                var p = parent;
                p.RemoveChild(id);
                parent = null;
            }
        }

        /// <summary>
        /// Returns early when the fault is unchanged, so no redundant update is sent.
        /// </summary>
        internal void SetFault(Fault fault, bool notify = true)
        {
            if (content.fault.value == fault)
            {
                return;
            }

            content.fault.value = fault;
            if (notify)
            {
                var update = ContentPrivate.UpdateCache.GetUpdate(this);
                update.id = id;
                update.fault = fault;
                SendUpdate(update);
            }
        }

        /// <summary>
        /// Null updates and a missing handler are ignored.
        /// </summary>
        internal void SendUpdate(ContentUpdate update)
        {
            if (OnUpdated != null && update != null)
            {
                OnUpdated.Invoke(this, update);
            }
        }

        /// <summary>
        /// Raises this node's own event first, then walks up the parent chain. Each ancestor's
        /// handler receives this node, not its own direct child on the path.
        /// </summary>
        internal void SendChildrenUpdate(ChildrenUpdate update)
        {
            if (OnChildrenUpdated != null)
            {
                OnChildrenUpdated.Invoke(update);
            }

            var child = this;
            for (var p = parent; p != null; p = p.parent)
            {
                if (p.OnTreeChildrenUpdated != null)
                {
                    p.OnTreeChildrenUpdated.Invoke(child);
                }
            }
        }

        /// <summary>
        /// Pre-order and depth-first: fn sees a node before any of its children.
        /// </summary>
        internal void WalkTree(WalkTreeFn fn)
        {
            fn(this);
            if (_children == null || _children.children.Count < 1)
            {
                return;
            }

            foreach (var child in _children.children)
            {
                child.WalkTree(fn);
            }
        }
    }
}
