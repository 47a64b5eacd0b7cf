/*
 * Helpers over the PropMetadata components under a content object. The remap pass makes each
 * prop's source point at a prop inside the same subtree. The query returns the distinct set of
 * sources those props reference.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Wild {
    public static class ContentMetadataExtensions {
        public static void RemapSourcePropsToSubtree(this ContentMetadata contentMeta) {
            var sourceMap = new Dictionary<PropMetadata, PropMetadata>();
            var props = new List<PropMetadata>();
            contentMeta.GetComponentsInChildren<PropMetadata>(props);
            foreach (var prop in props) {
                PropMetadata mapped;
                // The first prop seen with a given source claims that source's slot, but a prop
                // that is its own source always overwrites it. With D then C both sourced from C,
                // the map ends as C→C. A null source throws, because Dictionary rejects null keys.
                if (!sourceMap.TryGetValue(prop.source, out mapped) || prop.source == prop) {
                    sourceMap[prop.source] = prop;
                }
            }
            foreach (var prop in props) {
                // Every source was added as a key in the first pass, so this lookup cannot miss.
                prop.source = sourceMap[prop.source];
            }
        }

        public static ICollection<PropMetadata> GetSourceProps(this GameObject obj) {
            var props = new List<PropMetadata>();
            obj.GetComponentsInChildren<PropMetadata>(props);
            return new HashSet<PropMetadata>(props.Select(p => p.source));
        }

        public static ICollection<PropMetadata> GetSourceProps(this ContentMetadata obj) {
            return GetSourceProps(obj.gameObject);
        }
    }
}
