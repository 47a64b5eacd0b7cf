/*
 * Base view for a piece of 3D content in a space. Init binds the content and optional link and
 * picks the hierarchy content, the link if present and otherwise the content, which drives
 * transform, lock and parent updates. It then wires effects, the grabbable view and child
 * abilities, applies the current state, subscribes to updates and joins a visibility layer;
 * OnDestroy undoes the subscriptions and layer membership. All transform access goes through
 * targetTransform, which may be a separate object from this one. AddChild and RemoveChild keep
 * parent and child links in step through the parent setter, which swaps the Rigidbody and
 * deselects, and local bounds stay cached until a child change marks them stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Port;
using Transform = UnityEngine.Transform;

namespace Wild
{
    /**
	Primary visual/physical representation of a piece of content.  This just holds the objects on the screen. Put logic in obj controllers
    Abstract class to handle common visual elements of SpaceObjects.  Will scale and update visual elements and effects
    damping.*/
	[RequireComponent( typeof( GrabbableView ) )]
	public abstract class SpaceObjectVC : VCComponent, ISpaceObject, IHighlightable, IFacet, ILayerMember
    {
		/// <summary>
		/// Child views in insertion order. GetChildren returns this same list, not a copy, so
		/// callers see and can change it.
		/// </summary>
		protected readonly List<SpaceObjectVC> children = new List<SpaceObjectVC>();
		protected Rigidbody _rigid;
		[HideInInspector] public SpaceObjectEffects effects;
		protected MeasurementBoxVC measurement;
		protected GrabbableView grabView;
		protected bool selected;
		/// <summary>
		/// Last cursor world position seen in a grab state change; kept when a change comes without
		/// a tool.
		/// </summary>
		protected Vector3 lastCursorPosition = Vector3.zero;

        [HideInInspector] public abstract SpaceObject.Type contentType { get; }
        public abstract Content3d content { get; protected set; }

        protected abstract Bounds ComputeLocalBounds();
        public abstract Bounds GetBounds();

        protected Rigidbody rigid { get { return _rigid; } }
        protected GrabbableView.State currentGrabState
        {
            get;
            private set;
        }

        Transform _targetTransform;
        /// <summary>
        /// Falls back to this transform when unset, so every transform property below reads and
        /// writes this object by default.
        /// </summary>
        protected Transform targetTransform {
            get {
                if (_targetTransform == null)
                {
                    return transform;
                }
                return _targetTransform;
            }

            set {
                _targetTransform = value;

                // Edge case: If the transform is not the same as us, zero our position so the visuals have the same transform as physics
                if (_targetTransform != null && _targetTransform != transform)
                {
                    transform.localPosition = Vector3.zero;
                    transform.localScale = Vector3.one;
                    transform.localRotation = Quaternion.identity;
                }
            }
        }

        public Content3d link { get; private set; }
        /// <summary>
        /// The link when Init got one, otherwise the content; lock state, parent id and transform
        /// updates all read from it.
        /// </summary>
        public Content3d hierarchyContent { get; private set; }

        SpaceObjectGrabbable grabbable;
        bool appliedTransformLock;

        protected bool boundsValid;
        Bounds _localBounds;
        /// <summary>
        /// Computed lazily by the subclass and reused until boundsValid is cleared, which AddChild
        /// and RemoveChild do.
        /// </summary>
        public Bounds localBounds {
            get {
                if ( !boundsValid ) {
                    _localBounds = ComputeLocalBounds();
                    boundsValid = true;
                }
                return _localBounds;
            }
        }

        /// <summary>
        /// These read hierarchyContent, so they need Init to have run.
        /// </summary>
        public bool transformLocked { get { return hierarchyContent.transformLocked; } }
        public string id { get { return content.id; } }
        public bool isLockedByMe { get { return hierarchyContent.lockstate.isMine; } }

        public virtual Vector3 localPosition {
            get { return targetTransform.localPosition; }
            set { targetTransform.localPosition = value; }
        }

        public virtual Vector3 worldPosition {
            get { return targetTransform.position; }
            set { targetTransform.position = value; }
        }

        public virtual Vector3 localScale {
            get { return targetTransform.localScale; }
            set { targetTransform.localScale = value; }
        }

        public virtual Vector3 worldScale { get { return targetTransform.lossyScale; } }

        public virtual Quaternion localRotation {
            get { return targetTransform.localRotation; }
            set { targetTransform.localRotation = value; }
        }

        public virtual Quaternion worldRotation {
            get { return targetTransform.rotation; }
            set { targetTransform.rotation = value; }
        }

        private SpaceObjectVC _parent;
        /**Be careful with anything but adding objects to spaceT or a groupVC.  This is particularly important for note editors,
        since they move relative to display*/
        public SpaceObjectVC parent {
            get { return _parent; }
            // Setting the same value again does nothing. A parented object loses its Rigidbody,
            // and clearing the parent adds a kinematic one if none exists; either change then
            // calls OnGrouped or OnUnGrouped, which by default deselect.
            set {
                if (_parent == value) { return; }
                _parent = value;
                if (_parent != null && rigid != null) {
                    // Unity defers Destroy until the end of the frame; after that the stored
                    // reference compares equal to null, which the unparent branch tests.
                    GameObject.Destroy(rigid);
                } else if (_parent == null && rigid == null) {
                    CreateRigid();
                }
                
                if (_parent != null)
                {
                    OnGrouped();
                } else
                {
                    OnUnGrouped();
                }
            }
        }

        public string parentId { get { return hierarchyContent.parentid; } }

        public virtual string filename { get { return ""; } }
        public virtual string fileKey { get { return ""; } }
        public virtual IBrowserCommander browserCommander { get { return null; } }

        protected virtual void OnGrouped()
        {
            SetSelected(false);
        }
        protected virtual void OnUnGrouped()
        {
            SetSelected(false);
        }

        /// <summary>
        /// Follows parent links to the top object, or to itself when ungrouped; GrabStateChange
        /// uses the root's lock so children of a locked group show as locked.
        /// </summary>
        public SpaceObjectVC root { get { return parent != null ? parent.root : this; } }
        public Transform spaceT { get { return space.viewT; } }

        /**Which content to use when creating new entities against this.
         */
        public Content3d groupableContent { get {
                if(link != null) { return link; }
                return content;
            } }

        /**This is a default implementation of a simple way a space object could have many different forms of visibility.
         Intended use is for interpolation curves or computed shapes.*/
        protected virtual Wildspace.VisibilityClass visibilityClass { get { return Wildspace.VisibilityClass.Generic;  } }
        protected virtual string visibilityClassLayerId { get { return null; } }
        protected virtual string visibilityClassLayerName { get { return null; } }

        /// <summary>
        /// Registers only when a subclass supplies a layer id; the visibility class enum value
        /// becomes the sort key. The base returns null, so base objects join no layer.
        /// </summary>
        protected void AddToContentClassLayer()
        {
            string layerId = visibilityClassLayerId;
            if(string.IsNullOrEmpty(layerId))
            {
                return;
            }
            var sortKey = (uint)visibilityClass;
            var layerName = visibilityClassLayerName;
            space.RegisterLayerMember(new LayerMemberArgs()
            {
                layerId = layerId,
                name = layerName,
                sortKey = sortKey,
                member = this
            });
        }

        protected void RemoveFromContentClassLayer()
        {
            string layerId = visibilityClassLayerId;
            if(layerId != null)
            {
                space.UnregisterLayerMember(layerId, this);
            }
        }

        protected bool layerIsVisible;
        /// <summary>
        /// Only a real change calls LayerVisibilityUpdated, which by default turns the whole game
        /// object on or off. The flag starts false.
        /// </summary>
        public bool visible {
            get { return layerIsVisible; }
            set {
                if (layerIsVisible != value)
                {
                    layerIsVisible = value;
                    LayerVisibilityUpdated(value);
                }
            }
        }
        protected virtual void LayerVisibilityUpdated(bool value)
        {
            gameObject.SetActive(value);
        }

        public virtual void Init(SpaceVC space,
            Content3d content, Content3dUpdate update, Content3d link3d, InitParams initParams = null) {
            base.Init(space);

            this.content = content;
            this.link = link3d;
            this.hierarchyContent = link3d != null ? link3d : content;

            _rigid = GetComponent<Rigidbody>();

            // Gives names such as "GROUP_x", using the link's id when it is non-empty so that
            // linked copies of one content get distinct names.
            var path = id;
            if(link3d != null && !string.IsNullOrEmpty(link3d.id))
            {
                path = link3d.id; 
            }
            name = contentType.ToString() + "_" + path;

            // Hides any measurement box; on a fresh object none exists and the call returns at
            // once.
            UpdateBounds(false);

            // Effects
            effects = GetComponentInChildren<SpaceObjectEffects>();
            if (effects != null) {
                effects.Init(content);
            }

            // Grab abilities
            grabView = GetComponentInChildren<GrabbableView>();
            // RequireComponent puts a GrabbableView on this object, so the lookup finds one; it is
            // keyed by the hierarchy content id and reports back to GrabStateChange.
            grabView.Init( "so_" + hierarchyContent.id, GrabStateChange);
            this.currentGrabState = GrabbableView.State.IDLE;

            grabbable = GetComponentInChildren<SpaceObjectGrabbable>();

            // Abilities are searched under targetTransform, which may differ from this transform.
            var childAbilities = targetTransform.gameObject.GetComponentsInChildren<ISpaceObjectAbility>();
            foreach (var childAbility in childAbilities)
            {
                childAbility.Init(content, link3d, this);
            }

            // appliedTransformLock starts false, so an unlocked object only sets the grabbable
            // flag here, while a locked one also refreshes effects and becomes static.
            UpdateTransformLock( transformLocked );

            // Applies the current state of the content and then of the link. In the base only the
            // hierarchy content moves the transform, but subclasses see both.
            UpdateContent(content, update);
            if (link3d != null)
            {
                UpdateContent(link3d, link3d.content3d);
            }

            // Subscribed only after setup is done; OnDestroy removes both handlers.
            content.OnUpdated += UpdateContent;
            if(link != null)
            {
                link.OnUpdated += UpdateContent;
            }

            AddToContentClassLayer();
        }

        public virtual void GrabStateChange(GrabbableView.State state, GrabToolVC grabToolVC) {
            this.currentGrabState = state;

            if (effects != null) {
                // The root's lock is passed so children of a locked group show the locked look.
                effects.SetGrabbableViewState(state, root.transformLocked);

                // Calls from UpdateTransformLock pass no tool, leaving the cursor position
                // unchanged.
                if(grabToolVC != null) {
                    lastCursorPosition = grabToolVC.rootTool.cursor.transform.position;
                    effects.UpdateCursorPosition(lastCursorPosition);
                }
            }
        }

        public virtual void SetSelected(bool selected)
        {
            this.selected = selected;
            if (effects != null) {
                effects.SetSelected(selected);
            }
        }

        protected virtual void OnDestroy() {
            // All cleanup is skipped when no space is set.
            if(space) {
                RemoveFromContentClassLayer();
                if (measurement != null) {
                    Destroy(measurement.gameObject);
                }

                if(effects) {
                    effects.OnDestroy();
                }

                // With content already gone the handlers can't be removed, so cleanup stops after
                // the warning.
                if (content == null)
                {
                    Debug.LogWarning("Content has been destroyed before Space Object VC");
                    return;
                }

                content.OnUpdated -= UpdateContent;
                if (link != null)
                {
                    link.OnUpdated -= UpdateContent;
                }
            }
        }

        protected virtual void UpdateContent(Content co, ContentUpdate update) {
            // Only updates for the hierarchy content are applied; for a linked object that is the
            // link, so updates to the source content reach subclasses but move nothing here.
            if (co == hierarchyContent) {
                if (update is Content3dUpdate content3dUpdate) {

                    // Unset fields keep the current local value, so a position-only update leaves
                    // rotation and scale as they are.
                    Vector3 pos = content3dUpdate.position.isSet ? content3dUpdate.position.value.PortVec() : localPosition;
                    Vector3 scale = content3dUpdate.scale.isSet ? content3dUpdate.scale.value.PortVec() : localScale;
                    Quaternion rot = content3dUpdate.rotation.isSet ? content3dUpdate.rotation.value.PortVec() : localRotation;
                    UpdateTransform( pos, scale, rot );

                    if ( content3dUpdate.transformLocked.isSet ) {
                        UpdateTransformLock( content3dUpdate.transformLocked.value );
                    }

                    // A parent change is handed to the workspace, which places this object in its
                    // hierarchy.
                    if ( content3dUpdate.parentid.isSet ) {
                        UpdateParent( content3dUpdate.parentid.value );
                    }
                }
            }
        }

        protected void UpdateParent(string newParentId) {
            workspace.PlaceInHierarchy( this, newParentId );
        }

        /// <summary>
        /// true shows the measurement box and false hides it; asking for the state already shown
        /// does nothing.
        /// </summary>
        protected void UpdateBounds(bool active) {
            if (active == showingMeasurement){
                return;
            }
            if (active) {
                CreateMeasurementVC();
            } else {
                DestroyMeasurementVC();
            }
        }

        protected virtual void UpdateTransform(Vector3 pos, Vector3 scale, Quaternion rot) {
            this.targetTransform.localPosition = pos;
            this.targetTransform.localRotation = rot;
            this.targetTransform.localScale = scale;
        }

        /// <summary>
        /// lockMovement is set on every call, but the rest runs only when the lock differs from the
        /// last applied value.
        /// </summary>
        protected virtual void UpdateTransformLock(bool transformLocked) {

            if(grabbable != null)
            {
                grabbable.lockMovement = transformLocked;
            }

            if (appliedTransformLock == transformLocked)
            {
                return;
            }
            appliedTransformLock = transformLocked;

            GrabStateChange(currentGrabState, null);  // This will trigger UpdateMaterial

            // Locking combines the object's meshes for static batching and marks it static;
            // unlocking only clears the static flag.
            if(transformLocked) {
                StaticBatchingUtility.Combine(gameObject);
                gameObject.isStatic = true;
            }
            else
            {
                gameObject.isStatic = false;
            }
        }

        /// <summary>
        /// Kinematic with no gravity, so the body follows transform changes instead of being moved
        /// by physics.
        /// </summary>
        protected virtual void CreateRigid() {
            _rigid = gameObject.AddComponent<Rigidbody>();
            _rigid.isKinematic = true;
            _rigid.useGravity = false;
            _rigid.angularDrag = 0.5f;
            _rigid.drag = 0.5f;
        }

        /// <summary>
        /// Leaves the parent's child list before destroying its own game object.
        /// </summary>
        public virtual void OnDelete() {
            if (parent) {
                parent.children.Remove(this);
            }
            GameObject.Destroy(gameObject);
        }

        public void OnError(string msg) {
            Debug.LogError("Space Object Error: " + msg);
        }

        public void OnFileError(string filename, string msg)
        {
            Debug.LogError(filename + ": " + msg);
        }

        public bool showingMeasurement { get { return measurement != null; } }

        public void CreateMeasurementVC()
        {
            if(measurement != null)
            {
                return;
            }
            // Created once, under the space's view transform, on this object's layer, following
            // targetTransform.
            measurement = Instantiate(Wildspace.measurementPrefab, spaceT);
            measurement.transform.SetLayerRecursively(gameObject.layer);
            measurement.autoFollowTarget = targetTransform.transform;
            // The inverse of the space's x scale times 0.25; a space scaled 0.5 gives size 0.5,
            // keeping the box about the same size in world units.
            measurement.SetSize(1.0f / space.viewT.lossyScale.x * 0.25f); // Scale so that bounding box is fixed size in world coords
            measurement.SetUnits(space.workspace);
        }

        public void DestroyMeasurementVC()
        {
            if(measurement == null)
            {
                return;
            }
            Destroy(measurement.gameObject);
            measurement = null;
        }

        public virtual void SetParent(Transform newParentT) {
            // worldPositionStays false keeps local values, so the child's stored local transform
            // is read relative to the new parent.
            transform.SetParent(newParentT, false /*worldPositionStays*/);
        }

        /** Should also set scale in general,
         * and distance is relative to this instead of relative to the space the object is in */
        public void AddChild(SpaceObjectVC child) {
            // Reparents the child's transform under this one, sets its parent, which removes its
            // Rigidbody, and marks cached bounds stale. Adding the same child twice does nothing.
            if(children.Contains(child)) {
                return;
            }

            child.SetParent(transform);
            child.parent = this;
            children.Add(child);
            boundsValid = false;
        }

        public void RemoveChild(SpaceObjectVC obj, Transform newParent, bool worldPositionStays) {
            if(!children.Contains(obj)) {
                return;
            }
            // The caller chooses whether world position is kept; clearing parent gives the child a
            // kinematic Rigidbody again.
            obj.transform.SetParent(newParent, worldPositionStays);
            obj.parent = null;
            children.Remove(obj);
            boundsValid = false;
        }

        public List<SpaceObjectVC> GetChildren() {
            return children;
        }

        string IFacet.facetId {
            get {
                // The content id, not the link id, even for linked objects.
                return id;
            }
        }

        public virtual IFacet GetFacet( IReadOnlyList<string> path ) {
            return null;
        }

        /// <summary>
        /// Highlight counts go to effects; without effects they are dropped.
        /// </summary>
        void IHighlightable.Increment( HighlightState state ) {
            if ( effects != null ) {
                effects.IncrementHighlight( state );
            }
        }

        void IHighlightable.Decrement( HighlightState state ) {
            if ( effects != null ) {
                effects.DecrementHighlight( state );
            }
        }
    }

    public class InitParams
    {
        public bool justCreated;

        public InitParams()
        {
            this.justCreated = false;
        }
        
        public InitParams(bool createdJustNow)
        {
            this.justCreated = createdJustNow;
        }
    }
}
