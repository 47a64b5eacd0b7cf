using System.Collections.Generic;

namespace Port.ContentPrivate
{
    // The user's virtual folders ("uf." ids): the server sends them as content, but they live here, not in the tree.
    internal sealed class UserContent
    {
        readonly Api _api;
        readonly Dictionary<string, Content> _folders = new Dictionary<string, Content>();

        public UserContent(Api api)
        {
            _api = api;
        }

        /// <summary>
        /// Returns null for a null update or when AsContent gives null. A later folder with the
        /// same id replaces the earlier one.
        /// </summary>
        public Content AddUserFolder(ContentUpdate c)
        {
            if (c == null) { return null; }
            Content folder = c.AsContent(_api);
            if (folder != null)
            {
                _folders[c.id] = folder;
            }
            return folder;
        }

        /// <summary>
        /// Returns null for an unknown id. A null id throws, as it would for any Dictionary key.
        /// </summary>
        public Content UserFolder(string id)
        {
            Content folder;
            _folders.TryGetValue(id, out folder);
            return folder;
        }

        public void Clear()
        {
            _folders.Clear();
        }
    }
}
