/*
 * View for material content. Its world bounds come from the assigned mesh renderer and its local
 * bounds are a box of its local scale at the origin; grab state changes are ignored while it is
 * selected, and material id updates reach the effects after the base transform handling.
 */
using System;
using Wild;
using UnityEngine;
using Port;

namespace Wild
{
    public class MaterialVC : SpaceObjectVC
    {
        Port.Material material;

        public override Content3d content
        {
            get {
                return material;
            }
            protected set {
                material = value as Port.Material;
            }
        }

        public MeshRenderer mesh;
        public override SpaceObject.Type contentType { get { return SpaceObject.Type.MATERIAL; } }

        public override void Init(SpaceVC space, Content3d data, Content3dUpdate update, Content3d link3d, InitParams initParams = null)
        {
            // initParams is not passed on, so the base receives its default of null.
            base.Init(space, data, update, link3d);
        }

        public override Bounds GetBounds()
        {
            return mesh.bounds;
        }

        protected override Bounds ComputeLocalBounds()
        {
            // A local scale of (2,1,1) gives a box from -1 to 1 on x and -0.5 to 0.5 on y and z.
            return new Bounds(Vector3.zero, localScale);
        }

        public override void GrabStateChange(GrabbableView.State state, GrabToolVC grabToolVC)
        {
            if (selected)
            {
                return;
            }

            base.GrabStateChange(state, grabToolVC);
        }

        protected override void UpdateContent(Content co, ContentUpdate update)
        {
            base.UpdateContent(co, update);
            // Only updates that set a material id change the effects; other fields are left to the
            // base.
            if (update is MaterialUpdate materialUpdate && materialUpdate.materialId.isSet)

            {

                effects.SetMaterial(materialUpdate.materialId.value);
            }
        }
    }
}
