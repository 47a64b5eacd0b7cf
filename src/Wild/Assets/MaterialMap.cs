/*
 * Groups mesh records by material index, so each material can be traced back to the meshes and
 * renderers that use it.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Wild.Assets
{
    public class MaterialMap
    {
        internal readonly Dictionary<int, List<Record>> map = new Dictionary<int, List<Record>>();

        internal struct Record
        {
            public int index;
            public readonly Mesh mesh;
            public readonly MeshRenderer meshRenderer;

            public Record(int index, Mesh mesh, MeshRenderer meshRenderer)
            {
                this.index = index;
                this.mesh = mesh;
                this.meshRenderer = meshRenderer;
            }
        }
        /// <summary>
        /// Creates the list on the first use of a material index. A record whose mesh index and
        /// mesh both match is a duplicate, and nothing is added; the renderer is not compared, so
        /// the first renderer stored for that pair is kept.
        /// </summary>
        public void Add(int materialIndex, int meshIndex, Mesh mesh, MeshRenderer meshRenderer)
        {
            if (!map.TryGetValue(materialIndex, out var list))
            {
                list = new List<Record>();
                map[materialIndex] = list;
            }
            foreach (var record in list)
            {
                if (record.index == meshIndex && record.mesh == mesh)
                {
                    return;
                }
            }
            list.Add(new Record(meshIndex, mesh, meshRenderer));
        }
    }
}
