/*
 * Parks content and updates that cannot be placed yet because their parent is not loaded, and
 * keeps deleted content so it can be restored. MissingParent and ConsumeParentlessUpdate store
 * items by id. AssignParents retries them: it looks each parent up through the Api and attaches,
 * or replays, the items whose parent now exists. Deleted and Undelete form a plain id-keyed store.
 * Removal and _updateRemoval gather entries during enumeration so the maps are changed only after
 * each loop.
 */
using System;
using System.Collections.Generic;

namespace Port.ContentPrivate
{
    internal sealed class Orphans
    {
        readonly Dictionary<string, Content> _missingParent = new Dictionary<string, Content>();

        readonly Dictionary<string, Content> _deleted = new Dictionary<string, Content>();

        // Some updates don't have the parent. We create these updates, and store them here
        // as this is more resilient. We then merge them when the updates arrive.
        readonly Dictionary<string, ContentUpdate> _parentlessUpdates = new Dictionary<string, ContentUpdate>();

        readonly Removal _removal = new Removal();
        readonly List<ContentUpdate> _updateRemoval = new List<ContentUpdate>();

        public void MissingParent(Content c)
        {
            if (c == null) { return; }
            // The map is keyed by id, so a second call with the same id replaces the first
            // content.
            _missingParent[c.id] = c;
        }

        /// <summary>
        /// Returns true when the update is absorbed here and the caller should not apply it. If an
        /// update with the same id is already stored, it is merged into src and the stored entry is
        /// kept. Otherwise the update is stored only when it sets a parent that differs from the
        /// content's parent and that parent cannot be found. Example: c has parent "A" and src sets
        /// parent "B". If "B" is not loaded, src is stored and true is returned. If "B" is loaded,
        /// false is returned.
        /// </summary>
        public bool ConsumeParentlessUpdate(Api api, Content c, ContentUpdate src)
        {
            ContentUpdate v;
            if (_parentlessUpdates.TryGetValue(src.id, out v))
            {
                // Special: Merge (not overwrite), because other changes may be set. 
                src.Merge(v);
                return true;
            }
            // New condition: In some cases now, parentless updates will be received in advance.
            // Because of this, if the update has a parentId that is different than the content's, it must be stored.
            if (src.parentid.isSet && src.parentid.value != c.parentid)
            {
                bool found = api.FindContent(src.parentid.value) != null;
                if (!found)
                {
                    _parentlessUpdates[src.id] = src;
                    return true;
                }
            }
            return false;
        }

        public void AssignParents(Api api)
        {
            // Both passes find parents through api.FindContent.
            AssignCreatedParents(api);
            AssignParentlessUpdates(api);
        }

        private void AssignCreatedParents(Api api)
        {
            if (this._missingParent.Count < 1) { return; }
            _removal.Clear();
            foreach (KeyValuePair<string, Content> kv in _missingParent)
            {
                var parent = api.FindContent(kv.Value.parentid);
                if (parent != null)
                {
                    // The child is attached to its parent, and its id is queued for removal from
                    // _missingParent once the loop ends.
                    parent.AddChild(kv.Value, true, true);
                    _removal.Add(kv.Value.id);
                }
            }
            // Removes the collected ids from _missingParent and empties the removal set.
            _removal.Remove(_missingParent);
        }

        private void AssignParentlessUpdates(Api api)
        {
            if (this._parentlessUpdates.Count < 1) { return; }
            this._updateRemoval.Clear();
            foreach (var kv in this._parentlessUpdates)
            {
                // Only updates with a set parent id are stored, so parentid.value is the parent
                // each one was waiting for.
                if (api.FindContent(kv.Value.parentid.value) != null)
                {
                    this._updateRemoval.Add(kv.Value);
                }
            }
            if (this._parentlessUpdates.Count < 1) { return; }
            foreach (var item in this._updateRemoval)
            {
                // Entries are removed before the replay. If the replay reaches
                // ConsumeParentlessUpdate, a still-stored entry with the same id would absorb the
                // update instead of letting it apply.
                this._parentlessUpdates.Remove(item.id);
            }
            foreach (var item in this._updateRemoval)
            {
                // Each released update is applied as an ordinary update with no receive rules.
                api._contentLogic.OnContentUpdated(item, ContentReceiveRules.None, null);
            }
        }

        public void Deleted(Content c)
        {
            if (c == null) { return; }
            _deleted[c.id] = c;
        }

        public void Clear()
        {
            _missingParent.Clear();
            _deleted.Clear();
            _removal.Clear();
        }

        /// <summary>
        /// Returns the stored content and forgets it. Returns null when the id was not stored.
        /// </summary>
        public Content Undelete(string contentid)
        {
            Content c;
            if (_deleted.TryGetValue(contentid, out c))
            {
                _deleted.Remove(contentid);
                return c;
            }
            return null;
        }

        /// <summary>
        /// A set of ids to delete from a dictionary after its enumeration ends; Remove empties the
        /// set once it has been applied.
        /// </summary>
        private sealed class Removal
        {
            private HashSet<string> ids = new HashSet<string>();

            public Removal()
            {
            }

            public void Clear()
            {
                ids.Clear();
            }

            public void Add(string id)
            {
                ids.Add(id);
            }

            public void Remove(Dictionary<string, Content> d)
            {
                if (ids.Count < 1) { return; }
                foreach (var s in ids)
                {
                    d.Remove(s);
                }
                ids.Clear();
            }
        }
    }
}
