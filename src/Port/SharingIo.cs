/*
 * Builds a Sharing list from a JSON array of friend entries. Each entry's "wuser" is read by
 * UserIo.ReadUser and its "wrole" array is mapped to SharingRole values. Read keeps an entry only
 * when its user has an id and its roles were set.
 */
using System.Collections.Generic;
using SimpleJSON;

namespace Port
{
    internal static class SharingIo
    {
        public static Sharing Read(JSONNode _n)
        {
            Sharing sharing = new Sharing();

            JSONArray array = _n == null ? null : _n.AsArray;
            if (array == null)
                return sharing;

            foreach (JSONNode n in array)
            {
                Friend friend = ReadFriend(n as JSONNode);
                // roles is set only when a "wrole" key exists, and ReadRoles never returns null.
                // An entry whose "wrole" is empty or not an array therefore still passes this
                // test.
                if (friend != null && !string.IsNullOrEmpty(friend.user.userId) && friend.roles != null)
                    sharing._data.Add(friend);
            }

            return sharing;
        }

        public static Friend ReadFriend(JSONNode n)
        {
            JSONClass obj = n == null ? null : n as JSONClass;
            if (obj == null)
                return null;

            Friend friend = new Friend();
            User user = new User();

            // Keys other than wuser and wrole are ignored; without wuser the friend keeps the
            // fresh User made above.
            foreach (KeyValuePair<string, JSONNode> value2 in obj)
            {
                switch (value2.Key)
                {
                    case "wuser":
                        user = UserIo.ReadUser(value2.Value);
                        break;
                    case "wrole":
                        friend.roles = ReadRoles(value2.Value);
                        break;
                }
            }

            friend.user = user;

            return friend;
        }

        private static SharingRole[] ReadRoles(JSONNode _n)
        {
            List<SharingRole> list = new List<SharingRole>();

            JSONArray arr = _n == null ? null : _n.AsArray;

            if (arr == null)
                return list.ToArray();

            foreach (JSONNode n in arr)
            {
                JSONData jsonData = n as JSONData;
                if (jsonData == null)
                    continue;

                AddRole(jsonData.Value, list);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Matching is exact, so "View" adds nothing, and neither does any other unknown string.
        /// Duplicates are kept: ["view","view"] adds View twice.
        /// </summary>
        private static void AddRole(string role, List<SharingRole> roles)
        {
            switch (role)
            {
                case "view":
                    roles.Add(SharingRole.View);
                    return;
                case "edit":
                    roles.Add(SharingRole.Edit);
                    return;
                case "admin":
                    roles.Add(SharingRole.Admin);
                    return;
                case "owner":
                    roles.Add(SharingRole.Owner);
                    return;
                default:
                    return;
            }
        }
    }
}
