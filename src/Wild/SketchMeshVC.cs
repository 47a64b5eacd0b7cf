/*
 * Connects sketch-mesh content to its SketchMeshView. Each content update rebuilds the stroke from
 * the content's vertices, applies color, reacts to the sketch state and copies center and extents
 * into the view's local bounds. World bounds come from the view's collision component, local
 * bounds from the view's localBounds field.
 */
using System;
using System.Numerics;
using UnityEngine;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

namespace Wild
{
    public class SketchMeshVC : PaintableVC
    {
        private Port.SketchMesh sketchMeshContent;
        private SketchMeshView view;

        /// <summary>
        /// Assigning content that is not a SketchMesh leaves it null.
        /// </summary>
        public override Port.Content3d content
        {
            get
            {
                return sketchMeshContent;
            }

            protected set
            {
                sketchMeshContent = value as Port.SketchMesh;
            }
        }

        public override SpaceObject.Type contentType
        {
            get
            {
                return SpaceObject.Type.SKETCHMESH;
            }
        }

        protected override Wildspace.VisibilityClass visibilityClass => Wildspace.VisibilityClass.Sketch;
        protected override string visibilityClassLayerId => "_sketches_";
        protected override string visibilityClassLayerName => "sketches";

        /// <summary>
        /// The view must be on the same GameObject; the other members use it without a check.
        /// </summary>
        private void Awake()
        {
            view = this.GetComponent<SketchMeshView>();
        }

        public override void Init(SpaceVC space, Port.Content3d data, Port.Content3dUpdate update, Port.Content3d link3d, InitParams initParams = null)
        {
            base.Init(space, data, update, link3d, initParams);
        }

        protected override void UpdateContent(Port.Content co, Port.ContentUpdate update)
        {
            base.UpdateContent(co, update);

            Port.SketchMesh sketchMeshContent = co as Port.SketchMesh;
            Port.SketchMeshUpdate sketchUpdate = update as Port.SketchMeshUpdate;

            // Both the content and the update must be of the sketch-mesh types; anything else goes
            // to the base only.
            if (sketchUpdate == null || sketchMeshContent == null)
            {
                return;
            }

            if (sketchMeshContent != null && sketchMeshContent.vertices != null)
            {
                // Vertices are read from the content, not the update, so the stroke is rebuilt on
                // every sketch update.
                view.SetVertices(sketchMeshContent.vertices);
            }

            if (sketchUpdate != null && sketchUpdate.color.isSet)
            {
                view.SetColor(PortSdk.PortColor(sketchUpdate.color.value));
            }

            if (sketchUpdate.state.isSet)
            {
                switch (sketchUpdate.state.value)
                {
                    // COMPLETE adds colliders along the points of the last rebuild (null makes the
                    // view reuse them) and sets the collision bounds. The Bounds constructor takes
                    // a size, hence twice the extents: extents (0.1, 0.2, 0.3) give size (0.2,
                    // 0.4, 0.6).
                    case Port.SketchMeshUpdate.SketchState.COMPLETE:
                        view.AddCollidersToSketch(null);
                        view.SetBounds(new Bounds(PortSdk.PortVec(sketchMeshContent.boundsCenter), 2 * PortSdk.PortVec(sketchMeshContent.boundsExtents)));
                        boundsValid = false;
                        break;
                    // IN_PROGRESS sets the same bounds but adds no colliders.
                    case Port.SketchMeshUpdate.SketchState.IN_PROGRESS:
                        view.SetBounds(new Bounds(PortSdk.PortVec(sketchMeshContent.boundsCenter), 2 * PortSdk.PortVec(sketchMeshContent.boundsExtents)));
                        boundsValid = false;
                        break;
                    default:
                        break;
                }
            }

            // Center and extents are applied after the state handling and go to localBounds, which
            // ComputeLocalBounds returns, not to the collision bounds.
            if (sketchUpdate.center.isSet)
            {
                view.localBounds.center = PortSdk.PortVec(sketchUpdate.center.value);
                boundsValid = false;
            }

            if (sketchUpdate.extents.isSet)
            {
                view.localBounds.extents = PortSdk.PortVec(sketchUpdate.extents.value);
                boundsValid = false;
            }
        }

        public override Bounds GetBounds()
        {
            return view.worldBounds;
        }

        protected override Bounds ComputeLocalBounds()
        {
            return view.localBounds;
        }

        public override void OnError(VCError error)
        {
            base.OnError(error);
        }

        /// <summary>
        /// Write-only; the view toggles every collider under its graphics.
        /// </summary>
        public bool collisionEnabled
        {
            set { view.collisionEnabled = value; }
        }
    }
}
