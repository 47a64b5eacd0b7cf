/*
 * Collects vertex lists with local face indices, merges equal vertex values into one global
 * numbering in vertexMap, and groups the translated indices per material in indexListMap. Build
 * then keeps only vertices used by the selected materials and renumbers them in first-use order.
 * When more than 0xFFFF vertices remain, it splits the result into several meshes so each can use
 * 16-bit indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
//using static Port.SystemExtensions;

namespace Wild
{
    internal class MeshBuilder<V,M> where V : struct {

        /// <summary>
        /// Maps each distinct vertex value to its global index; indices are handed out in insertion
        /// order, so Count is the next free index.
        /// </summary>
        public readonly Dictionary<V, int> vertexMap = new Dictionary<V, int>();
        public readonly Dictionary<M, List<int>> indexListMap = new Dictionary<M, List<int>>();

        /// <summary>
        /// Returns the global index for each input position: with an empty map, input A, B, A gives
        /// 0, 1, 0.
        /// </summary>
        private int[] AddVertices(IReadOnlyList<V> vertices) {
            int[] remap = new int[vertices.Count];
            for( int  i=0; i<vertices.Count; i++ ) {
                int index;
                if( !vertexMap.TryGetValue(vertices[i], out index) ) {
                    index = vertexMap.Count;
                    vertexMap[vertices[i]] = index;
                }
                remap[i] = index;
            }
            return remap;
        }

        private List<int> GetIndexList(M material) {
            List<int> indices;
            if(!indexListMap.TryGetValue(material, out indices)) {
                indexListMap[material] =
                indices = new List<int>();
            }
            return indices;
        }

        /// <summary>
        /// Each entry of faces indexes into vertices and is stored under material as the matching
        /// global index; Build later reads these lists in groups of three.
        /// </summary>
        public void AddFaces( IReadOnlyList<V> vertices, int[] faces, M material ) {
            var remap = AddVertices(vertices);
            var indices = GetIndexList(material);
            for(int i=0; i<faces.Length; i++) {
                indices.Add(remap[faces[i]]);
            }
        }

        /// <summary>
        /// Stores the indices in reverse, which flips winding: faces 0,1,2,3,4,5 become
        /// 5,4,3,2,1,0, i.e. triangles (5,4,3) and (2,1,0).
        /// </summary>
        public void AddFacesReverse( IReadOnlyList<V> vertices, int[] faces, M material ) {
            var remap = AddVertices(vertices);
            var indices = GetIndexList(material);
            for(int i=faces.Length-1; i>=0; i--) {
                indices.Add(remap[faces[i]]);
            }
        }

        public (V[],MeshBuilderSubmesh<M>[])[] Build(Func<M,bool> filter = null) {
            // remap turns a global index into an output index, with -1 meaning unused by any kept
            // material, so vertices used only by filtered-out materials are dropped. If the kept
            // lists reference globals 4 then 2, these become 0 and 1.
            var remap = new int[vertexMap.Count];
            var rremap = new int[vertexMap.Count];
            var kvps = filter == null ? indexListMap : indexListMap.Where(kvp => filter(kvp.Key));
            var submeshes = new MeshBuilderSubmesh<M>[kvps.Count()];
            Array.Fill(remap, -1);
            int oc = 0;
            int osm = 0;
            foreach(var kvp in kvps) {
                var indices = kvp.Value;
                var submesh = submeshes[osm++] = new MeshBuilderSubmesh<M>( kvp.Key, new List<int>(indices.Count) );
                for(int i=0; i<indices.Count; i++) {
                    var j = indices[i];
                    var o = remap[j];
                    if(o<0) {
                        o=oc++;
                        remap[j]=o;
                        rremap[o]=j;
                    }
                    submesh.indices.Add( o );
                }
            }

            // An empty array is returned when the kept materials reference nothing.
            if( oc == 0 ) {
                return new(V[],MeshBuilderSubmesh<M>[])[0];
            }

            var overtices = new V[oc];
            foreach(var kvp in vertexMap) {
                var o = remap[kvp.Value];
                if(o>=0) {
                    overtices[o] = kvp.Key;
                }
            }

            // Up to 65535 distinct vertices fit in one mesh, so the compacted arrays are returned
            // unchanged.
            if( oc <= 0xFFFF ) {
                return new[] { (overtices,submeshes) };
            }

            // mmap maps a compacted index to its index in the current chunk, and each triangle is
            // placed whole.
            var meshes = new List<(V[],MeshBuilderSubmesh<M>[])>();
            int sbase = 0;
            var msubmeshes = new List<MeshBuilderSubmesh<M>>();
            Dictionary<int,int> mmap = new Dictionary<int,int>();
            for(int i=0; i<submeshes.Length; i++) {
                var submesh = submeshes[i];
                int j = 0;
                var ind = new List<int>();
                while(j<submesh.indices.Count) {
                    int i0 = submesh.indices[j+0]+submesh.baseVertex;
                    int i1 = submesh.indices[j+1]+submesh.baseVertex;
                    int i2 = submesh.indices[j+2]+submesh.baseVertex;
                    int o0, o1, o2;
                    bool c0 = mmap.TryGetValue( i0, out o0 );
                    bool c1 = mmap.TryGetValue( i1, out o1 );
                    bool c2 = mmap.TryGetValue( i2, out o2 );
                    // c counts the triangle's vertices not yet in the chunk. If adding them would
                    // pass 0xFFFF, the chunk is closed with the indices gathered so far, and the
                    // same triangle is retried on an empty chunk because j does not advance.
                    int c = (c0?0:1)+(c1?0:1)+(c2?0:1);
                    if(mmap.Count + c > 0xFFFF) {
                        msubmeshes.Add(new MeshBuilderSubmesh<M>(submesh.material, ind, sbase));
                        if(msubmeshes.Count>0 && mmap.Count>0) {
                            var mmesh = new V[mmap.Count];
                            foreach(var kvp in mmap) {
                                mmesh[kvp.Value] = overtices[kvp.Key];
                            }
                            meshes.Add((mmesh,msubmeshes.ToArray()));
                        }
                        msubmeshes.Clear();
                        ind = new List<int>();
                        mmap.Clear();
                    } else {
                        if(!c0) mmap[i0] = o0 = mmap.Count;
                        if(!c1) mmap[i1] = o1 = mmap.Count;
                        if(!c2) mmap[i2] = o2 = mmap.Count;
                        ind.Add(o0);
                        ind.Add(o1);
                        ind.Add(o2);
                        j+=3;
                    }
                }
                if(ind.Count>0) {
                    msubmeshes.Add(new MeshBuilderSubmesh<M>(submesh.material, ind, sbase));
                }
            }

            // Flushes the last open chunk, which the loop leaves unwritten.
            if(msubmeshes.Count>0 && mmap.Count>0) {
                var mmesh = new V[mmap.Count];
                foreach(var kvp in mmap) {
                    mmesh[kvp.Value] = overtices[kvp.Key];
                }
                meshes.Add((mmesh,msubmeshes.ToArray()));
            }

            return meshes.ToArray();
        }
    }

}
