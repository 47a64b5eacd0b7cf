/*
 * Implements an inspect tool. While the trigger is held it casts a ray each frame, resolves the
 * hit to a metadata entry or a fallback space object, and writes the highlight target and ray
 * graphics into its serializer data. On release it requests that entry's metadata document,
 * reports that inspection is not supported, or clears focus on a miss. OnInputEvent moves a State
 * between Idle, Casting and Selecting, and Update acts on it one frame later. UpdateHit caches the
 * collider, triangle, metadata id and space object id between frames, so selectedId is rewritten
 * only when the pick changes. Attach registers the teleport handler and trigger action, and Detach
 * removes them.
 */
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;
using Wild.Location;
using Wild.Utils;

namespace Wild
{
    //A tool to inspect Objects of metadata.
    internal sealed class InspectToolController : ToolHeadController
    {
        /// <summary>
        /// Exposed through serializer; InspectToolVC reads selectedId, highlight, showRaycast,
        /// rayWidth and rayZEnd from it.
        /// </summary>
        private readonly InspectToolSerializer data = new InspectToolSerializer();

        public Transform inspectRayOrigin;
        /// <summary>
        /// Last collider hit; a different collider forces ColliderData to be fetched again.
        /// </summary>
        private Collider collider;

        ColliderData colliderData;

        AssetMetadata assetMetadata;
        MeshSubdata meshSubdata;

        /// <summary>
        /// Last triangle hit; metadata lookup reruns only when this or the collider changes.
        /// </summary>
        private int triangleIndex = -1;

        /// <summary>
        /// -1 means no metadata. metadataIndex also stays -1 when the id is not found in the
        /// runtime data.
        /// </summary>
        private int metadataId = -1;
        private int metadataIndex = -1;
        /// <summary>
        /// Hierarchy id of the last metadata hit; it forms the prefix of selectedId.
        /// </summary>
        private string spaceObjectId;

        //The content to inspect if asset inspect fails.
        private Content content;

        public override ISerializer serializer { get { return data; } }

        private State state;

        private const float rayWidth = 0.003f;
        /// <summary>
        /// Ray length drawn on a miss, measured along inspectRayOrigin's local z.
        /// </summary>
        private const float raycastGraphicsDistance = 0.5f;
        private RaycastHit hit;
        /// <summary>
        /// Result of the last cast; Select uses it to tell a miss from an unsupported hit.
        /// </summary>
        private bool raycastHitingObject;

        InspectTriggerAction triggerAction;

        private Ray inspectWorldRay
        {
            get { return new Ray(inspectRayOrigin.position, inspectRayOrigin.forward); }
        }

        /// <summary>
        /// Starts with highlight off, keeps the grab from acting on space objects, subscribes to
        /// the "ws_ptel_" message and binds the trigger action; Detach undoes these steps in
        /// reverse order.
        /// </summary>
        public override void Attach(DeviceController device, CursorController cursor)
        {
            base.Attach(device, cursor);
            data.highlight = false;
            rootTool.grab.IgnoreSpaceObjects();
            port.msg.Add<bool,float>("ws_ptel_", OnPlayerTeleported);
            triggerAction = new InspectTriggerAction();
            toolBody.AddAction(InputKey.TRIGGER_AXIS, triggerAction);
        }

        public override void Detach()
        {
            toolBody.RemoveAction(InputKey.TRIGGER_AXIS, triggerAction);
            port.msg.Remove<bool, float>("ws_ptel_", OnPlayerTeleported);
            base.Detach();
        }

        /// <summary>
        /// A teleport clears the selection and sends a null document on WS_MetadataFocus.
        /// </summary>
        void OnPlayerTeleported(bool inWorkshop, float scale)
        {
            data.selectedId = string.Empty;
            port.msg.Send<Document>("WS_MetadataFocus", null);
        }

        //Triggered when the server responds.
        void OnDocumentResponse(DocumentResponse resp)
        {
            port.msg.Send<Document>("WS_MetadataFocus", resp.document);
        }

        /// <summary>
        /// Raycast graphics show only while Casting. Casting repeats every frame; Selecting runs
        /// Select once and drops back to Idle.
        /// </summary>
        void Update()
        {
            ShowRaycastGraphics(state == State.Casting);
            switch (state)
            {
                default:
                    return;
                case State.Casting:
                    // highlight is true only while casting; the view side uses it to choose
                    // Selected or Focused highlighting.
                    data.highlight = true;
                    CastInspectRay();
                    UpdateRaycastGraphics();
                    return;               
                case State.Selecting:
                    data.highlight = false;
                    Select();
                    state = State.Idle;
                    return;
                case State.Idle:
                    data.highlight = false;
                    return;
            }
        }

        /// <summary>
        /// Trigger down always disables the pointer ray and starts Casting unless the grab has
        /// focus or UI mode is on. Held-down is consumed while casting. Trigger up re-enables the
        /// pointer ray and, if casting, schedules Select for the next Update. Anything else goes to
        /// the base class.
        /// </summary>
        public override ToolController OnInputEvent(InputArgs args)
        {
            if (args.e.GetKey() == InputKey.TRIGGER_AXIS)
            {
                if (args.e.action == InputEvent.Action.Down)
                {
                    DisablePointerRay();
                    if (!rootTool.grab.hasFocus && !rootTool.uiMode)
                    {
                        state = State.Casting;
                        return this;
                    }
                }
                else if (args.e.action == InputEvent.Action.HeldDown)
                {
                    if (state == State.Casting)
                        return this;
                }
                else if (args.e.action == InputEvent.Action.Up)
                {
                    EnablePointerRay();
                    if (state == State.Casting)
                    {
                        state = State.Selecting;
                        return this;
                    }
                }
            }
            return base.OnInputEvent(args);
        }

        private static LocalizedString inspectTriggerTip = new LocalizedString("InspectTriggerTip");

        /// <summary>
        /// Bound to the trigger axis with priority 1; sets the tooltip when a button is bound.
        /// </summary>
        private class InspectTriggerAction : ButtonAction<float>
        {
            public override int Priority
            {
                get { return 1; }
            }
            public override void OnBound(IButton<float> button)
            {
                button.Tooltip = inspectTriggerTip;
            }
        }
        //Intentially a state machine here so casting is responsive and triggers happen on the
        //Update of the next cycle. Selecting and Idle are single step states.
        private enum State { Idle, Casting, Selecting };

        /// <summary>
        /// A hit with a metadata id appends that id to the asset's metadata trail and requests the
        /// document, and the response is forwarded as focus. A hit without an id, including a
        /// fallback space object, sends WS_InspectNotSupported. A miss sends a null focus.
        /// </summary>
        private void Select()
        {
            if (raycastHitingObject)
            {
                if (metadataId >= 0)
                {
                    Trail? trail = assetMetadata?.metadataTrail;
                    Trail metadataTrail = Trail.Append(trail.Value, (metadataId.ToString()));
                    port.GetDocument(metadataTrail, OnDocumentResponse);
                    return;
                }
                else
                {
                    port.msg.Send("WS_InspectNotSupported");
                }
            }
            else
            {
                port.msg.Send<Document>("WS_MetadataFocus", null);
            }
        }

        //A collider may get declared as a child of another collider, if that's the case, another
        //attempt can be made.
        private SpaceObjectVC TryGetSpaceObjectVC(Collider c)
        {
            // Looks on the collider first, then on its attached rigidbody; returns null if neither
            // has a SpaceObjectVC.
            var spaceObjectVC = c.GetComponent<SpaceObjectVC>();
            if (spaceObjectVC)
                return spaceObjectVC;
            if (!c.attachedRigidbody)
                return null;
            spaceObjectVC = c.attachedRigidbody.GetComponent<SpaceObjectVC>();
            return spaceObjectVC;
        }

        //Returns true if a successful pick has been made with a valid metadata Id or a fallback
        //space object. Returns false if the object picked is not a valid metadata Target.
        private bool UpdateHit(RaycastHit hit)
        {
            // Named true constants, so each |= below states why the flag is set.
            const bool changed = true;
            const bool hierarchyContentChanged = true;
            const bool metadataChanged = true;
            //Establish the collider and get the meshSubdata
            bool dirty = false;
            // Starts dirty when nothing is selected, so the first metadata hit writes selectedId
            // even if the ids are unchanged.
            bool selectionDirty = string.IsNullOrEmpty(data.selectedId);
            // A new collider refetches its data and marks dirty, so the triangle lookup reruns
            // even if the triangle index is the same.
            if (hit.collider != collider)
            {
                collider = hit.collider;
                colliderData = hit.collider.gameObject.GetComponent<ColliderData>();
                meshSubdata = colliderData?.meshSubdata;
                assetMetadata = colliderData?.assetMetadata;
                dirty |= changed;
            }
            //If we do not have a meshSubdata, then we defer to hull raycast
           
            if (assetMetadata?.metadataTrail == null ||
                meshSubdata == null)
            {
                //Close the panel, this will only open again if the Controller has a valid 
                //Metadata ID. Note, we consider the Controller to have Metadata IDs for
                //Hull targets.
                metadataId = -1;
                // Without a trail or mesh subdata, the metadata is cleared and the space object
                // comes from ColliderData, or else from the collider or its rigidbody. When one is
                // found, selectedId becomes its hierarchy id and the method returns true, but
                // metadataId stays -1, so Select reports the object as not supported.
                metadataIndex = -1;

                var spaceObjectVC = colliderData?.spaceObjectVC;
                if (!spaceObjectVC)
                {
                    spaceObjectVC = TryGetSpaceObjectVC(hit.collider);
                }
                //This is the fallback case without asset inspection, we use the SpaceObjectVC's
                //hierarchyContent as the primary target.
                if (spaceObjectVC)
                {
                    content = spaceObjectVC.content;
                    data.selectedId = spaceObjectVC.hierarchyContent.id;
                    return true;
                }
                content = null;
                return false;
            }
            content = null;
            // Mesh subdata without metadata ids counts as no valid target.
            var metadataIds = meshSubdata.metadataIds;
            if(metadataIds == null)
            {
                metadataId = -1;
                return false;
            }
            // Triangle t maps to index 3t, its first entry in the mesh's triangle index list;
            // triangle 5 gives 15.
            if (dirty || hit.triangleIndex != triangleIndex)
            {
                triangleIndex = hit.triangleIndex;
                int root = hit.triangleIndex * 3;
                int newMetadataId = metadataIds[new DisjointIntRange(root)];
                //We only want to dirty on change
                if (metadataId != newMetadataId)
                {
                    selectionDirty |= metadataChanged;
                    metadataId = newMetadataId;

                    // The index stays -1 unless the id is non-negative and runtime data exists.
                    var index = -1;
                    if (metadataId >= 0)
                    {
                        var runtime = assetMetadata.runtimeData;
                        if (runtime != null)
                        {
                            index = runtime.GetMetadataIndex(metadataId);
                        }
                    }

                    metadataIndex = index;
                }
            }

            // Reached only when assetMetadata is set, which requires colliderData to exist.
            var newSpaceObjectId = colliderData.spaceObjectVC.hierarchyContent.id;
            if (spaceObjectId != newSpaceObjectId)
            {
                selectionDirty |= hierarchyContentChanged;
                spaceObjectId = newSpaceObjectId;
            }

            // selectedId takes the form id + "_metadata_" + index, such as "abc_metadata_4", and
            // is rewritten only when dirty. With no index the method returns false, and
            // CastInspectRay then clears selectedId.
            bool hasMetadataId = metadataIndex != -1;
            if (selectionDirty && hasMetadataId)
                data.selectedId = spaceObjectId + "_metadata_" + metadataIndex;

            return hasMetadataId;
        }

        private void CastInspectRay()
        {
            // Picks with unlimited distance on the Inspect mask. Any path that does not end in a
            // successful UpdateHit falls through and clears selectedId.
            if (rootCursor.LaserPick(inspectWorldRay, 
                float.PositiveInfinity, Wildspace.RaycastMask.Inspect, out hit))
            {
                raycastHitingObject = true;
                if (UpdateHit(hit))
                    return;
            }
            else
            {
                raycastHitingObject = false;           
            }
            data.selectedId = string.Empty;
        }

        public void ShowRaycastGraphics(bool show)
        {
            data.showRaycast = show;
        }

        /// <summary>
        /// On a hit, the hit point is moved into inspectRayOrigin's local space, and its z is the
        /// distance along the ray; on a miss the fixed length is used.
        /// </summary>
        private void UpdateRaycastGraphics()
        {
            float zEnd;
            if (raycastHitingObject)
            {
                Vector3 localHitZ = inspectRayOrigin.InverseTransformPoint(hit.point);
                zEnd = localHitZ.z;
            }
            else
            {
                zEnd = raycastGraphicsDistance;
            }
            data.rayZEnd = zEnd;
            data.rayWidth = rayWidth;
        }
    }
}
