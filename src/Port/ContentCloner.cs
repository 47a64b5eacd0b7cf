/*
 * Turns a content tree into create-content commands. Clone starts a recursive walk over the tree.
 * At each node it copies the content update, lets an optional modifier edit the copy along with
 * the node's depth, and gives it a fresh id. It then sets the copy's parent to the new id of its
 * cloned parent and appends a create command. Old-to-new ids are remembered on the instance across
 * calls, so an id seen again maps to the same new id.
 */
using System;
using System.Collections.Generic;

namespace Port
{
    class ContentCloner
    {
        readonly Api api;

        /// <summary>
        /// Holds the new id of the first node this instance ever cloned; later Clone calls leave it
        /// unchanged.
        /// </summary>
        public string contentid { get; private set; }

        readonly Dictionary<string, string> idmap = new Dictionary<string, string>();

        public ContentCloner(Api api)
        {
            this.api = api;
        }

        public CommandBuilder Clone(Content c, string newParentid, Action<int, Content, ContentUpdate> modifier)
        {
            if (c == null)
            {
                return null;
            }
            var cb = new CommandBuilder();

            // An empty target parent places the copy beside the original, under the original's
            // parent.
            if (string.IsNullOrEmpty(newParentid))
            {
                newParentid = c.parentid;
            }

            this.CloneTo(c, 0, modifier, newParentid, cb);

            return cb;
        }

        void CloneTo(Content c, int depth, Action<int, Content, ContentUpdate> modifier, string parentid, CommandBuilder commands)
        {
            if (c == null)
            {
                return;
            }
            var u = c.content.Clone();
            if (modifier != null)
            {
                modifier(depth, c, u);
            }

            u.id = this.ReplaceId(c.id);
            u.ContentIdChanged();

            // The root is visited first, so a fresh instance records the root copy's id here.
            if (this.contentid == null)
            {
                this.contentid = u.id;
            }

            u.parentid.Set(parentid);

            commands.AddCreateContent(u);

            foreach (var i in c.children)
            {
                this.CloneTo(i, depth + 1, modifier, u.id, commands);
            }
        }

        string ReplaceId(string oldid)
        {
            string newid;
            if (this.idmap.TryGetValue(oldid, out newid))
            {
                return newid;
            }
            var type = Port.Exp.Id.ExtractType(oldid);
            newid = this.api.NewContentId(type);
            this.idmap[oldid] = newid;
            return newid;
        }
    }
}
