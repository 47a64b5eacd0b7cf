/*
 * Reads users from JSON. ReadUser maps the w-prefixed keys onto a User, using NameIo for the full
 * name and Color.ColorsFromDb for the colors, and ReadUsers applies it to each element.
 */
using System.Collections.Generic;
using SimpleJSON;

namespace Port
{
    internal static class UserIo
    {
        public static UserList ReadUsers(JSONNode js)
        {
            UserList users = new UserList();

            // js must not be null. Every element is added, including ones that yield an empty
            // User.
            for (int i = 0; i < js.Count; i++)
            {
                User user = ReadUser(js[i]);
                users._users.Add(user);
            }
            return users;
        }

        public static User ReadUser(JSONNode n)
        {
            User user = new User();

            // null gives an empty User, never null, so callers in ConnectionIo and SharingIo can
            // read its fields right away.
            if (n == null)
                return user;

            JSONNode value = null;
            if ((value = n["wid"]) != null)
                user.userId = (string)value;
            if ((value = n["wname"]) != null)
                user.username = (string)value;
            if ((value = n["wlanguage"]) != null)
                user.language = value.AsInt;
            if ((value = n["wfullname"]) != null)
                user.name = NameIo.FromJson(value);
            if ((value = n["wcolors"]) != null)
                user.colors = ReadColors(value);
            if ((value = n["wavatar_description"]) != null)
                user.avatarDescription = (string)value;
            if ((value = n["wlogging"]) != null)
                user.logging = value.AsBool;

            return user;
        }

        /// <summary>
        /// Collects each element's string value and converts them all in one call; a non-array
        /// gives null rather than an empty array.
        /// </summary>
        private static Vec4[] ReadColors(JSONNode n)
        {
            JSONArray arr = n.AsArray;
            if (arr == null)
                return null;

            var list = new List<string>();

            foreach (JSONNode c in arr)
            {
                list.Add(c.Value);
            }

            return Color.ColorsFromDb(list.ToArray());
        }
    }
}
