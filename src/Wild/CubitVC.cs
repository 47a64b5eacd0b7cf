/*
 * Shows a cube item of a space by driving the CubitMesh on the same GameObject. Incoming cube
 * updates become corner changes and bounds changes, and transform updates refresh the mesh's
 * texture scaling. Painted state is passed to the mesh so that an unscaled, unpainted cube can
 * fall back to its shared mesh.
 */
using System;
using UnityEngine;

namespace Wild
{
    public class CubitVC : PaintableVC
    {
        static public readonly Color DEFAULT_COLOR = Color.white;

        private Port.Cube cube;
        override public Port.Content3d content { get => cube; protected set => cube = value as Port.Cube; }

        override public SpaceObject.Type contentType => SpaceObject.Type.CUBIT;
        override protected Wildspace.VisibilityClass visibilityClass => Wildspace.VisibilityClass.Mass;
        override protected string visibilityClassLayerId => "_masses_";
        override protected string visibilityClassLayerName => "masses";

        private CubitMesh mesh;

        public Vector3[] vertices => PortSdk.PortVerts(cube.vertices);

        /// <summary>
        /// The mesh is initialised before base.Init so that the overrides below, which all use it,
        /// find it ready if the base calls them.
        /// </summary>
        public override void Init(SpaceVC space, Port.Content3d data, Port.Content3dUpdate update, Port.Content3d link3d, InitParams initParams = null)
        {
            mesh = GetComponent<CubitMesh>();
            mesh.Init(space.viewT);

            base.Init(space, data, update, link3d);
        }

        /// <summary>
        /// Collision is switched back on after each reparent.
        /// </summary>
        public override void SetParent(Transform newParentT)
        {
            base.SetParent(newParentT);
            mesh.EnableCollision();
        }

        public override Bounds GetBounds()
        {
            return mesh.GetBounds();
        }

        protected override Bounds ComputeLocalBounds()
        {
            return mesh.GetLocalBounds();
        }

        public Vector3 GetVerticePositionWorld(int vertI)
        {
            return mesh.GetVerticePositionWorld(vertI);
        }
        public Vector3 GetVerticePositionLocal(int vertI)
        {
            return mesh.GetVerticePositionLocal(vertI);
        }

        /// <summary>
        /// While selected, grab state changes are not passed on to the base class.
        /// </summary>
        public override void GrabStateChange(GrabbableView.State state, GrabToolVC grabToolVC)
        {
            if (selected)
            {
                return; // ignore for lock!
            }
            base.GrabStateChange(state, grabToolVC);
        }

        protected override void UpdateContent(Port.Content co, Port.ContentUpdate update)
        {
            base.UpdateContent(co, update);

            var coUpdate = update as Port.CubeUpdate;
            if (coUpdate != null)
            {
                if (coUpdate.vertices.isSet && coUpdate.vertices.value != null)
                {
                    UpdateVertices(coUpdate.vertices.value);
                }

                if (coUpdate.measuring.isSet)
                {
                    UpdateBounds(coUpdate.measuring.value);
                }
            }
        }

        /// <summary>
        /// A blue channel below zero marks the cube as unpainted, as in PaintableVC.UpdateColor,
        /// and white also counts as unpainted. For example, color (1, 0, 0, 1) gives true, so
        /// LoadMesh keeps a per-object mesh for its UVs.
        /// </summary>
        public void UpdateVertices(Port.Corners vertices)
        {
            var colors = cube.color;
            var paintedEffect = colors.Z >= 0f && PortSdk.PortColor(colors) != Color.white;

            mesh.LoadMesh(PortSdk.PortVerts(vertices), paintedEffect);
        }

        /// <summary>
        /// UVs depend on localScale, so they are recomputed after every transform change.
        /// </summary>
        protected override void UpdateTransform(Vector3 pos, Vector3 scale, Quaternion rot)
        {
            base.UpdateTransform(pos, scale, rot);
            mesh.updateUVs();
        }
    }
}
