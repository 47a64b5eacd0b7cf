/*
 * Abstract base view controller for one space. Init must be called first. It stores the id, finds
 * the sibling SpaceController, allocates a render layer for the id and applies it to the view
 * hierarchy, spawns the people view, subscribes to the switch and unloading broadcasts, announces
 * "ws_SpLoading", and opens per-space channels for registering layer members. A "ws_SpSwitch"
 * naming this id runs Load, which subscribes to "_spaceready", whose arrival sends "ws_SpLoaded".
 * A matching "ws_SpUnloading" runs Unload, which releases the layer and drops the handlers.
 * Several read-only properties just forward to the SpaceController.
 */
using System;
using Port;
using Port.Msg;
using UnityEngine;
using Camera = UnityEngine.Camera;
using Material = UnityEngine.Material;
using Transform = UnityEngine.Transform;

namespace Wild
{
    public abstract class SpaceVC : VCComponent
    {
        [Header("Mandatory References")]
        public Transform viewT;

        [Header("Optional References")] public Transform peopleHolder;
        public SpaceSunVC sun;

        [Header("Templates")] public PeopleVC peopleTemplate;

        //
        // View Controllers (Optional)
        //
        [NonSerialized] public PersonVC playerVC;

        private Router.Channel<LayerMemberArgs> registerLayerMemberChan;

        private Router.Channel<string, ILayerMember> unregisterLayerMemberChan;

        public PeopleVC people { get; private set; }
        public string id { get; private set; }
        public string spaceName { get; private set; }

        private float audioListenerWorldScale;

        private SpaceController spaceController;

        public float AudioListenerWorldScale
        {
            get => audioListenerWorldScale;
            set
            {
                // The event fires only on a real change. Setting 1 when the value is already 1
                // does nothing, and the comparison is exact float equality.
                if (audioListenerWorldScale != value)
                {
                    audioListenerWorldScale = value;
                    OnAudioListenerWorldScaleChanged?.Invoke();
                }
            }
        }

        public event Action OnAudioListenerWorldScaleChanged;

        public IViewpointManager viewpointManager => spaceController.ViewpointManager;

        public Material GetSkybox(bool workshop)
        {
            return spaceController.GetSkybox(workshop);
        }

        public bool showWorkshop => spaceController.showWorkshop;
        public Tool.Mode toolMode => spaceController.toolMode;
        public Camera vipCamera => spaceController.vipCamera;

        public virtual bool canEdit => false;
        public bool isWelcomeSpace => id == Space.WELCOME;

        public virtual void Init(string spaceID)
        {
            id = spaceID;
            _space = this;

            spaceController = GetComponent<SpaceController>();

            // The layer is held for the life of the space and released in Unload. It is applied to
            // the whole viewT hierarchy and to this object.
            var layerId = LayerManager.Allocate(id);
            SetLayerRecursive(viewT.gameObject, layerId);
            gameObject.layer = layerId;

            // Parented under peopleHolder when one is set, otherwise under this transform, without
            // keeping the template's world position. Its world position is then put at the origin.
            people = Instantiate(peopleTemplate, peopleHolder != null ? peopleHolder : transform, false);
            people.transform.position = Vector3.zero;
            people.Init(this, viewT);

            port.msg.Add("ws_SpSwitch", (Router.Handler<string>) OnSpaceSwitch);
            port.msg.Add("ws_SpUnloading", (Router.Handler<string>) OnSpaceUnloading);

            port.msg.Send("ws_SpLoading", id);

            // Both channels are keyed by the space id, so RegisterLayerMember and
            // UnregisterLayerMember reach only this space's layer handlers.
            registerLayerMemberChan = port.msg.GetChannel<LayerMemberArgs>("ws_Layers_RM_" + spaceID);
            unregisterLayerMemberChan =
                port.msg.GetChannel<string, ILayerMember>("ws_Layers_UM_" + spaceID);
        }

        protected void OnSpaceSwitch(string spaceId)
        {
            // Every SpaceVC receives every switch broadcast, and only the one whose id matches
            // loads.
            if (spaceId != id) return;

            Load();
        }

        protected virtual void Load()
        {
            // An override that skips base.Load never subscribes here, so this space would never
            // send "ws_SpLoaded".
            port.msg.Add("_spaceready", (Router.Handler<Content>) PORT_onSpaceReady);
        }

        protected virtual void Unload()
        {
            // After this, the controller no longer reacts to switch, unloading or ready messages.
            LayerManager.Release(id);

            port.msg.Remove("_spaceready", (Router.Handler<Content>) PORT_onSpaceReady);
            port.msg.Remove("ws_SpSwitch", (Router.Handler<string>) OnSpaceSwitch);
            port.msg.Remove("ws_SpUnloading", (Router.Handler<string>) OnSpaceUnloading);
        }

        private void PORT_onSpaceReady(Content space)
        {
            // The Content is ignored and "_spaceready" is not filtered by id, so each loaded
            // SpaceVC announces its own id when it arrives.
            OnModelQueueEmpty();
        }

        private void OnSpaceUnloading(string spaceId)
        {
            if (spaceId != id) return;

            Unload();
        }

        private void OnModelQueueEmpty()
        {
            port.msg.Send("ws_SpLoaded", id);
        }

        /// <summary>
        /// Sends over the per-space "ws_Layers_RM_" channel opened in Init.
        /// </summary>
        public void RegisterLayerMember(LayerMemberArgs args)
        {
            registerLayerMemberChan.Send(args);
        }

        public void UnregisterLayerMember(string layerId, ILayerMember member)
        {
            unregisterLayerMemberChan.Send(layerId, member);
        }
    }
}
