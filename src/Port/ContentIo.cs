/*
 * Turns JSON content records into typed ContentUpdate objects. ReadNew reads a record's "wid",
 * asks Id.ExtractType for its type tag and picks the matching update class. ExtractContent creates
 * that class and fills it through DeserializeFromJson, and ReadArray does this for each element of
 * an array.
 */
using System.Collections.Generic;
using SimpleJSON;
using Port.Exp;

namespace Port
{
    internal static class ContentIo
    {
        public static List<ContentUpdate> ReadArray(JSONNode n)
        {
            // A null input or a non-array gives null, not an empty list. Records that ReadNew
            // rejects are dropped, so the list may be shorter than the array.
            if (n == null)
                return null;

            JSONArray arr = n.AsArray;
            if (arr == null)
                return null;

            List<ContentUpdate> list = new List<ContentUpdate>();
            foreach (JSONNode c in arr)
            {
                ContentUpdate update = ReadNew(c);
                if (update != null)
                    list.Add(update);
            }
            return list;
        }

        public static ContentUpdate ReadNew(JSONNode n)
        {
            if (n == null)
                return null;
            JSONNode value = n["wid"];
            if (value == null)
            {
                return null;
            }

            // determine the type
            switch(Id.ExtractType((string)value))
            {
                case "wb": return ExtractContent<BrowserUpdate>(n);
                case "z": return ExtractContent<CameraUpdate>(n);
                case "c": return ExtractContent<CubeUpdate>(n);
                case "f": return ExtractContent<FolderUpdate>(n);
                case "m": return ExtractContent<Group3dUpdate>(n);
                case "i": return ExtractContent<IssueUpdate>(n);
                case "l": return ExtractContent<LinkUpdate>(n);
                case "l3": return ExtractContent<Link3dUpdate>(n);
                case "lm": return ExtractContent<LinkMaterialUpdate>(n);
                case "d": return ExtractContent<MaterialUpdate>(n);
                case "pf": return ExtractContent<ProjectFolderUpdate>(n);
                case "p": return ExtractContent<PropUpdate>(n);
                case "s": return ExtractContent<SpaceUpdate>(n);
                case "tf": return ExtractContent<TeamFolderUpdate>(n);
                case "uf": return ExtractContent<UserFolderUpdate>(n);

                case "b": return ExtractContent<AnnotationUpdate>(n);
                case "sm": return ExtractContent<SketchMeshUpdate>(n);
                case "dm": return ExtractContent<DistanceUpdate>(n);
                case "val": return ExtractContent<ValueUpdate>(n);
                case "vpg": return ExtractContent<ViewpointGroupUpdate>(n);
                default:
                    break;
            }

            return null;
        }

        private static T ExtractContent<T>(JSONNode n) where T:ContentUpdate, new()
        {
            if (n == null)
                return null;

            T c = new T();
            c.DeserializeFromJson(n);

            // A parent id equal to the literal "root" is not left as a normal value: Ignore() is
            // called on it.
            if (c.parentid.value == "root")
                c.parentid.Ignore();

            return c;
        }
    }
}
