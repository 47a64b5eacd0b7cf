/*
 * Tracks copies made from source materials. A source and every variant made from it share one list
 * whose first element is the source, and each of them is a key to that list.
 */
using System.Collections.Generic;

namespace Wild.Assets
{
    using UnityEngine;

    public class MaterialVariantRegistry
    {
        /// <summary>
        /// Created on first registration, so it is null until then.
        /// </summary>
        protected Dictionary<Material, List<Material>> variantMap;

        private List<Material> InternalRegister(Material source)
        {
            if (variantMap == null)
            {
                variantMap = new Dictionary<Material, List<Material>>();
            }

            if (!variantMap.TryGetValue(source, out var list))
            {
                variantMap[source] = list = new List<Material>(2);
                list.Add(source);
            }

            return list;
        }

        public IReadOnlyList<Material> Register(Material source)
        {
            return InternalRegister(source);
        }

        public Material CreateVariant(Material source)
        {
            var list = InternalRegister(source);
            var material = new Material(source);
            list.Add(material);

            // Add material separately so there's only one copy in variantMap
            variantMap.Add(material, list);
            return material;
        }

        public void DestroyVariant(Material variant)
        {
            // Throws KeyNotFoundException for a material not in the map; the variant leaves the
            // shared list and the map before Object.Destroy.
            var list = variantMap[variant];
            list.Remove(variant);

            variantMap.Remove(variant);
            Object.Destroy(variant);
        }

        /// <summary>
        /// Yields each material once. Several keys share one list, so a list is walked only under
        /// the key that is its first element, the source.
        /// </summary>
        public IEnumerable<Material> GetEnumerator()
        {
            if (variantMap != null)
            {
                foreach (var kv in variantMap)
                {
                    var variantList = kv.Value;
                    if (!object.ReferenceEquals(variantList[0], kv.Key))
                    {
                        continue;
                    }
                    int variantCount = variantList.Count;
                    for (int i = 0; i < variantCount; i++)
                    {
                        yield return variantList[i];
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a source or a variant and returns the shared list; returns null before any
        /// registration or for an unknown material.
        /// </summary>
        public IReadOnlyList<Material> this[Material source]
        {
            get
            {
                if (variantMap == null)
                {
                    return null;
                }
                variantMap.TryGetValue(source, out var variants);
                return variants;
            }
        }
    }
}
