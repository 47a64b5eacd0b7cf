/*
 * Views a group of space objects and its grabbable abilities. GroupVC keeps the shared children
 * list in step with Unity parenting: detaching children moves their transforms and clears both the
 * list and the ability's paintable map, and recentering briefly unparents children so that moving
 * the group origin leaves them where they are in the world. Bounds come either in world space, by
 * merging each child's bounds, or in local space, by mapping each child's local bounds into group
 * space. Grab state and selection are pushed down to every child. GroupAbilities paints a group by
 * painting each paintable child and gathering the results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WildMath;
using Wild.UnityExtensions;
using Port;
using Color = UnityEngine.Color;
using Transform = UnityEngine.Transform;

namespace Wild {

    public class GroupVC : SpaceObjectVC {
        Group3d data;
        public BoxCollider bc;

        GroupAbilities ability;
        public override Content3d content
        {
            get {
                return data;
            }
            protected set {
                data = value as Group3d;
            }
        }

        public override SpaceObject.Type contentType { get { return SpaceObject.Type.GROUP; } }

        public override void Init( SpaceVC space, Content3d group, Content3dUpdate update, Content3d link3d, InitParams initParams = null) {
            base.Init(space, group, update, link3d, initParams);
            // Looked up once here; RemoveObject and ClearObjects use it without a null check, so a
            // GroupAbilities component must sit on the same object.
            ability = gameObject.GetComponent<GroupAbilities>();
        }

        /// <summary>
        /// Detaches a child transform and clears its parent link. When doNotComplete is true the
        /// child stays in children and in the paintable map, so a caller that is enumerating
        /// children can leave list removal until after its loop.
        /// </summary>
        private void RemoveObject(SpaceObjectVC obj, Transform newParent, bool doNotComplete, bool worldPositionStays) {
            if(!children.Contains(obj)) {
                return;
            }
            obj.transform.SetParent(newParent, worldPositionStays);
            // Goes through the parent setter, which gives the child a kinematic Rigidbody again if
            // it has none and deselects it.
            obj.parent = null;
            if(!doNotComplete) {
                children.Remove(obj);
                ability.childrenPaintable.Remove(obj.id);
            }
        }

        public void ClearObjects(Transform newParent) {

            foreach(SpaceObjectVC obj in children) {
                obj.SetSelected(false);
            }
            // doNotComplete is true because children is being enumerated and removing items inside
            // the foreach would break the loop; the list and map are cleared in one go afterwards.
            foreach (SpaceObjectVC obj in children) {
                RemoveObject(obj, newParent, true, true);
            }
            children.Clear();
            ability.childrenPaintable.Clear();
        }

        /// <summary>
        /// Moves the group origin to the centre of its children's world bounds without moving the
        /// children. With the group at the origin, unit scale and children centred at (2,0,0), the
        /// group ends at (2,0,0) and each child's local x drops by 2.
        /// </summary>
        public void ReCenter() {
            Bounds bounds = GetBounds();

            // SetParent with worldPositionStays true puts children at the scene root unchanged, so
            // the move below doesn't carry them; reparenting afterwards also keeps world
            // positions.
            SetParentOnChildren(null);

            transform.position = bounds.center;

            SetParentOnChildren(transform);

        }

        private void SetParentOnChildren(Transform t) {
            foreach (SpaceObjectVC s in children) {
                s.transform.SetParent(t, true);
            }
        }

        /// <summary>
        /// World-space union of the children's bounds. The first child seeds the result so the
        /// default empty box at the origin is not merged in; with no children the result is that
        /// empty box.
        /// </summary>
        public override Bounds GetBounds() {
            var bounds = new Bounds();
            var first = true;
            foreach(var soVC in children) {
                if(first) {
                    bounds = soVC.GetBounds();
                    first = false;
                } else {
                    bounds.Encapsulate(soVC.GetBounds());
                }
            }

            return bounds;
        }

        /// <summary>
        /// Each child's cached localBounds is mapped through the child's local matrix into this
        /// group's space and merged. With no children the result is a zero-size box at the origin.
        /// </summary>
        protected override Bounds ComputeLocalBounds()
        {
            var bounds = new Bounds(Vector3.zero, Vector3.zero);

            var childrenCount = children.Count;
            for(var i = 0; i < childrenCount; ++i)
            {
                var child = children[i];
                var localChildBounds = child.localBounds;
                var localChildMatrix = child.transform.LocalMatrix();
                var childBounds = localChildMatrix.TransformBounds(localChildBounds);
                
                //we want to give the initial center to start, otherwise we default to an incorrect center offset
                if (i == 0)
                {
                    // For a lone child spanning x 4 to 6, the box ends as 4 to 6; without this
                    // step it would stretch to 0 to 6.
                    bounds.center = childBounds.center;
                }

                bounds.Encapsulate(childBounds);
            }

            return bounds;
        }

        /// <summary>
        /// Children are released into the space's view transform, keeping their world positions,
        /// before the base removes the group from its parent and destroys it, so the children
        /// outlive the group.
        /// </summary>
        public override void OnDelete() {
            this.ClearObjects(space.viewT);
            base.OnDelete();
        }
        
        /// <summary>
        /// The base call updates the group's own effects and state; each child then gets the same
        /// state and tool.
        /// </summary>
        public override void GrabStateChange(GrabbableView.State state, GrabToolVC grabToolVC) {
            base.GrabStateChange(state, grabToolVC);
            foreach(SpaceObjectVC child in children) {
                child.GrabStateChange(state, grabToolVC);
            }
        }

        public override void SetSelected(bool selected)
        {
            base.SetSelected(selected);

            foreach(SpaceObjectVC child in children) {
                child.SetSelected(selected);
            }
        }
    }

    public class GroupAbilities : SpaceObjectGrabbable, IGroupable, IPaintable {

        /// <summary>
        /// Maps child ids to their paintables; RemoveObject drops an entry when a child fully
        /// leaves and ClearObjects empties it.
        /// </summary>
        public Dictionary<string, IPaintable> childrenPaintable = new Dictionary<string, IPaintable>();

        /**This is the original content*/
        Content3d IGroupable.content { get {
                return content;
            } }

        /**This is the Group3d link that it is attached to*/
        public Content3d groupableContent { get {
                // Prefers the link so new entities are created against the linked group rather
                // than its source content.
                if(link != null) { return link; }
                return content;
            } }

        Bounds IGroupable.bounds { get {
                return so.GetBounds();
            } }

        Transform IGroupable.transform { get {
                return transform;
            } }


        /// <summary>
        /// Constant white and empty material id, whatever the children are painted with.
        /// </summary>
        public Color currentColor => Color.white;
        public string currentMaterialId => "";
        /// <summary>
        /// Null when the content is not a ContentPainted.
        /// </summary>
        public Port.ContentPainted paintContent => content as Port.ContentPainted;

        /// <summary>
        /// Walks the view's child list, not childrenPaintable, painting in list order each child
        /// that carries an IPaintable and appending all of its results. Children without one are
        /// skipped; with none the returned list is empty.
        /// </summary>
        public List<PaintResults> Paint(Color color, string materialId)
        {
            var results = new List<PaintResults>();
            foreach (SpaceObjectVC obj in gameObject.GetComponent<SpaceObjectVC>().GetChildren())
            {
                var p = obj.GetComponent<IPaintable>();
                if (p != null)
                {
                    foreach (var paintRes in p.Paint(color, materialId))
                    {
                        results.Add(paintRes);
                    }
                }

            }
            return results;
        }
    }
}
