/*
 * Drives one drag handle on a cubit mesh. In FACE or EDGE mode it controls a group of vertex
 * indices, and otherwise a single vertex. Init copies the mode from the controller, sets up the
 * serializer, places the handle at the mean of its vertices, and subscribes to a position channel
 * keyed by player, cubit and handle index; OnDestroy removes that subscription. Position updates
 * mark the handle dirty, and SetVertice then writes the handle position minus each stored offset
 * into a Cube's points.
 */
using System.Collections.Generic;
using Port;
using UnityEngine;
using Port.Msg;

namespace Wild{
    /// <summary>
    /// Basic handle type is a point.
    /// Faces and edges must store multiple vertices.
    /// </summary>
    public class MeshHandleController : ControllerComponent{
        public MeshHandleSerializer data { get; private set;}
        /// <summary>
        /// Indices into the cubit's vertex array; holds a single entry in VERT mode.
        /// </summary>
        private int[] vertIds;
        /// <summary>
        /// Offset of each vertex from the handle position at Init, so moving the handle moves its
        /// vertices rigidly.
        /// </summary>
        private Vector3[] vertOffsets;
        private Vector3[] oldVerts;
        public MeshModifierController controller { get; private set; }
        public int handleI { get; private set; }
        public string cubitId { get; private set; }
        public Vector3 dragOffset { get; private set; }
        /// <summary>
        /// Set on the first received position; nothing here clears it.
        /// </summary>
        public bool dirty { get; private set; }
        private Massit.MeshMode mode;
        // handle states (data.state); OTHER is the serializer's initial value
        static class HandleState { public const int OTHER = 0; }
        [Header("Variables")]
        public float faceSize = 0.6f;
        public float vertSize = 0.35f;
        /// <summary>
        /// Face handles use faceSize; edge and vertex handles use vertSize.
        /// </summary>
        private float baseSize{
            get{
                if(mode == Massit.MeshMode.FACE){
                    return faceSize;
                }else return vertSize;
            }
        }
        public void Init(PlayerController pc, MeshModifierController controller, int handleI, CubitVC cubit){
            base.Init(pc);
            this.handleI = handleI;
            this.controller = controller;
            this.cubitId = cubit.id;
            this.oldVerts = cubit.vertices;
            this.mode = controller.mode;

            data = new MeshHandleSerializer();
            data.state = HandleState.OTHER;
            data.index = handleI;
            data.cubitId = cubitId;

            switch(mode){
                case Massit.MeshMode.FACE:
                    vertIds = GetFaceVerts(handleI);
                    break;
                case Massit.MeshMode.EDGE:
                    vertIds = GetEdgeVerts(handleI);
                    break;
                default:
                    vertIds = new int[]{handleI};
                    break;
            }
            GetPositionFromCubit(cubit);
            vertOffsets = new Vector3[vertIds.Length];
            // Offsets come from positions at Init; for example, a handle at (0.5,1,0) and a vertex
            // at (0,1,0) give offset (0.5,0,0).
            for(int i = 0; i < vertIds.Length; i++){
                vertOffsets[i] = data.transform.position - oldVerts[vertIds[i]];
            }

               // The channel path is rebuilt from the same three values in OnDestroy, so they must
               // not change after Init.
               port.msg.Add<Vector3>(Massit.GetMeshHandlePath(player.Id, cubitId, handleI), OnHandleGrabbableUpdate);
        }
        private void OnDestroy(){
            port.msg.Remove<Vector3>(Massit.GetMeshHandlePath(player.Id, cubitId, handleI), OnHandleGrabbableUpdate);
        }
        private void GetPositionFromCubit(CubitVC cubit){
            TransformSerializer transform = new TransformSerializer();
            // Handles scale with the player's head; for example, face size 0.6 and head scale 2
            // give 1.2 per axis.
            Vector3 handleScale = Vector3.one * player.head.scale;

            switch(mode){
                case Massit.MeshMode.FACE:
                    transform.position = AverageVerticePosition(cubit);
                    transform.scale = baseSize * handleScale;
                    transform.rotation = Quaternion.identity;
                    break;
                case Massit.MeshMode.EDGE:
                    transform.position = AverageVerticePosition(cubit);
                    transform.scale = baseSize * handleScale;
                    transform.rotation = Quaternion.identity;
                    break;
                case Massit.MeshMode.VERT:
                    // In VERT mode the handle index is itself the vertex index.
                    transform.position = cubit.GetVerticePositionLocal(handleI);
                    transform.scale = baseSize * handleScale;
                    transform.rotation = Quaternion.identity;
                    break; 
            }

            data.transform = transform;
        }
        private void OnHandleGrabbableUpdate(Vector3 pos){
            data.transform.position = pos;
            dirty = true;
            // A received position also moves this handle's own transform.
            WildspaceUtils.ApplyDataToTransform(data.transform, transform, true);
        }
        /// <summary>
        /// An all-zero point is treated as not yet set.
        /// </summary>
        private bool PortVecIsNull(Port.Vec3 vec){
            return vec.X == 0 && vec.Y == 0 && vec.Z == 0;
        }
        /// <summary>
        /// Returns dirty, so a handle that never moved reports no change even though SetVert still
        /// writes.
        /// </summary>
        public bool SetVertice(ref Cube cube){
            switch(mode){
                case Massit.MeshMode.FACE:
                    SetVerts(ref cube);
                    break;
                case Massit.MeshMode.EDGE:
                    SetVerts(ref cube);
                    break;
                default:
                    SetVert(ref cube);
                    break;
               
            }
            return dirty;
        }
        private void SetVert(ref Cube cube){
            // Writes unconditionally, unlike SetVerts.
            cube.vertices.Points[handleI] = data.transform.position.PortVec();
        }
        private void SetVerts(ref Cube cube){
            for(int i = 0; i < vertIds.Length; i++){
                // Group vertices are written when the handle has moved, or to fill a point that is
                // still all zero.
                if(dirty || PortVecIsNull(cube.vertices.Points[vertIds[i]]))
                    cube.vertices.Points[vertIds[i]] = (data.transform.position - vertOffsets[i]).PortVec();
            }
        }
        /// <summary>
        /// Mean of the group's local vertex positions.
        /// </summary>
        private Vector3 AverageVerticePosition(CubitVC cubit){
            Vector3 center = Vector3.zero;
            for(int i = 0; i < vertIds.Length; i++){
                center += cubit.GetVerticePositionLocal(vertIds[i]);
            }
            center /= vertIds.Length;
            return center;
        }
        /// <summary>
        /// Maps edge indices 0 to 11 to their two vertex indices; any other index yields a
        /// four-entry array of -1.
        /// </summary>
        private int[] GetEdgeVerts(int edgeI){
            switch(edgeI){
                case 0:
                    return new int[]{7, 6};
                case 1:
                    return new int[]{6, 5};
                case 2:
                    return new int[]{5, 4};
                case 3:
                    return new int[]{4, 7};
                case 4:
                    return new int[]{3, 2};
                case 5:
                    return new int[]{2, 1};
                case 6:
                    return new int[]{1, 0};
                case 7:
                    return new int[]{0, 3};
                case 8:
                    return new int[]{3, 7};
                case 9:
                    return new int[]{2, 6};
                case 10:
                    return new int[]{1, 5};
                case 11:
                    return new int[]{0, 4};
            }
            return new int[]{-1, -1, -1, -1};
        }
        /// <summary>
        /// Maps face indices 0 to 5 to their four vertex indices; any other index yields four -1
        /// entries.
        /// </summary>
        private int[] GetFaceVerts(int faceI){
            switch(faceI){
                case 0:
                    return new int[]{4, 5, 6, 7}; // Top
                case 1:
                    return new int[]{1, 2, 5, 6}; // Right
                case 2:
                    return new int[]{0, 1, 2, 3}; // Front
                case 3:
                    return new int[]{0, 4, 7, 3}; // Left
                case 4:
                    return new int[]{0, 1, 4, 5}; // Back
                case 5:
                    return new int[]{2, 3, 6, 7}; // Bottom
            }
            return new int[]{-1, -1, -1, -1};
        }
    }
}
