/*
 * Ordered list of child Content nodes, with replace-by-id, remove-by-id and a callback-driven
 * depth-first walk.
 */
using System.Collections.Generic;
namespace Port
{
    internal class Children
    {
        public List<Content> children = new List<Content>();

        public void Clear()
        {
            children.Clear();
        }

        /// <summary>
        /// With safe set, a child whose id is already present replaces that entry in place.
        /// Otherwise the child is appended even if the id repeats. Null is ignored.
        /// </summary>
        public void Add(Content c, bool safe = true)
        {
            if (c != null)
            {
                if (safe)
                {
                    var idx = children.FindIndex(needle => needle.id == c.id);
                    if (idx >= 0)
                    {
                        children[idx] = c;
                        return;
                    }
                }

                children.Add(c);
            }
        }

        /// <summary>
        /// Removes only the first child with a matching id and clears its parent link.
        /// </summary>
        public bool Remove(string id)
        {
            int pos = children.FindIndex(c => c.id == id);
            if (pos >= 0)
            {
                children[pos].parent = null;
                children.RemoveAt(pos);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The callback's Flow steers the walk. Descend recurses into that child's children. Stop,
        /// from any depth, ends the whole walk and is returned. Anything else moves on to the next
        /// sibling.
        /// </summary>
        internal Flow Walk(System.Func<Content, Flow> a)
        {
            for (var ii = 0; ii < children.Count; ii++)
            {
                var c = children[ii];
                var c2 = a(c);
                if (c2 == Flow.Descend)
                {
                    c2 = c._children.Walk(a);
                }
                if (c2 == Flow.Stop)
                {
                    return c2;
                }
            }

            return Flow.Continue;
        }
    }
}
