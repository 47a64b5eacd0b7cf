/*
 * Keeps one end of a person's networked portal pair in step with its serialized state and links it
 * to the other end. UpdateData shows, hides or relinks the portal, respawns the jumpable when
 * spawnId changes, and drives the rigidbody. Show subscribes to the partner's "ws_PoO_"
 * announcement: an entrance first completes a ShowRequest and then announces itself, while an exit
 * announces itself right away. A matching announcement links both ends through SetPartner, which
 * points the PortalView at the partner and initializes the jumpable a frame later. Hide undoes
 * this, and Update turns jumpable state into mesh deformation and effect strength.
 */
using System;
using System.Collections;
using UnityEngine;


namespace Wild {
    /// <summary>
    /// Init fetches this component to register the grab callback.
    /// </summary>
    [RequireComponent(typeof(GrabbableView))]
    public class PortalVC : VCComponent {
        [SerializeField]
        private PortalView portalView;

        [SerializeField]
        private GameObject graphics;

        [SerializeField]
        private GameObject errorGraphics;

        [SerializeField]
        private Renderer frame;

        /// <summary>
        /// Frame tints that GrabStateChange applies for the focused, grabbed and idle states.
        /// </summary>
        [SerializeField]
        private Color hoverColor = new Color(0.2f, 0.2f, 0.2f);
        [SerializeField]
        private Color grabColor = new Color(0f, 0.16862745f, 1f);
        [SerializeField]
        private Color idleColor = Color.white;

        [SerializeField]
        private SpaceJumpable jumpable;

        [SerializeField]
        private global::PortalImageEffect effect;

        /// <summary>
        /// The other end's id, which is exitId on an entrance and entranceId on an exit; it also
        /// names the subscription that Hide and OnDestroy remove.
        /// </summary>
        private string partnerId;

        private PortalErrorFilter errorFilter;

        private GrabbableView grabView;

        private ShowRequest showRequest;

        /// <summary>
        /// The role follows the serialized entrance id, so one object can switch roles between
        /// updates.
        /// </summary>
        public bool isEntrance {
            get { return entranceId == space.id; }
        }

        private string entranceId;
        private string exitId;

        /// <summary>
        /// A change in this value in UpdateData respawns a jumpable that is already shown and still
        /// linked.
        /// </summary>
        private int spawnId = 0;

        private Rigidbody rigid;
        private void Awake() {
            rigid = GetComponent<Rigidbody>();
            gameObject.SetActive(false);    // Deactivate to avoid accepting messages that will cause null ref

            // Leave graphics off until we are connected to the destination portal.
            graphics.SetActive(false);
        }

        public override void Init(PersonVC person) {
            base.Init(person);
            grabView = GetComponent<GrabbableView>();
            // The same name goes to both the GrabbableView and the PortalGrabbable.
            string grabbableName = "po_" + person.id;
            grabView.Init(grabbableName, GrabStateChange);
            gameObject.GetComponent<PortalGrabbable>().Init(grabbableName, person.spaceId, person.isSelf);

            port.msg.Add<string>("ws_SpJH_", OnHeadJumped);
        }

        /// <summary>
        /// Hide returns at once if the object is already inactive, so it only cleans up an open
        /// portal.
        /// </summary>
        void OnDestroy() {
            if (errorFilter != null) {
                errorFilter.OnDestroy();
            }

            port.msg.Remove<string>("ws_SpJH_", OnHeadJumped);
            port.msg.Remove<PortalVC>("ws_PoO_" + partnerId, OnPartnerCreated);
            Hide();
        }

        public override void UpdateData(Port.ISerializer newData) {
            base.UpdateData(newData);

            PortalSerializer pData = (PortalSerializer)newData;

            // When both ids equal this portal's space id, the update is dropped without storing
            // the ids, and an open portal is hidden.
            if (pData.entranceId == space.id && pData.exitId == space.id) {
                if (gameObject.activeSelf) {
                    Hide();
                }

                return;
            }

            entranceId = pData.entranceId;
            exitId = pData.exitId;

            // Compared before the value is overwritten, so a changed spawnId is seen only once.
            bool respawn = spawnId != pData.spawnId;
            this.spawnId = pData.spawnId;

            bool shown = gameObject.activeSelf;
            // Show reads entranceId and exitId, so both must be stored above first.
            if(shown != pData.open) {
                if(pData.open) {
                    Show();
                } else {
                    Hide();
                }
            } else if(shown) {
                // An entrance whose exit id has changed rebuilds the link with a full Hide and
                // Show.
                if (isEntrance && pData.exitId != partnerId) {
                    // Attempt to reconnect with new partner
                    Hide();
                    Show();
                } else {
                    if (!isEntrance && pData.entranceId != partnerId) {
                        // Can't actually do the reconnect thing here. Single sender for
                        // this state isn't assured. We trust that an update to partner will
                        // come through and reconnect us. Can log an error to verify that the
                        // logical flaw has not come to pass.
                        Debug.LogError("Logic flaw.  This case should have been handled by the 'isRelevant' check above.");
                    }

                    if (respawn) {
                        // exit side of portal might have changed due to jumping
                        jumpable.Respawn();
                    }
                }
            }

            if (!pData.open) {
                return;
            }

            // Any nonzero velocity hands the body to physics, with velocities converted from the
            // parent's space to world space; otherwise the body is kinematic and snapped to the
            // serialized transform.
            if (pData.velocity.magnitude > 0 || pData.angularVelocity.magnitude > 0) {
                rigid.isKinematic = false;
                rigid.velocity = transform.parent.TransformDirection(pData.velocity);
                rigid.angularVelocity = transform.parent.TransformDirection(pData.angularVelocity);
            } else {
                rigid.isKinematic = true;
                WildspaceUtils.ApplyDataToTransform(pData.transform, transform, true);
            }
        }

        public void SetPartner(PortalVC portal) {
            portalView.destinationTransform = portal.portalView.transform;
            int portalLayer;
            LayerManager.Find(Workshop.LayerKey(portal.space.id), out portalLayer);
            // The mask holds the partner's layer, its space's workshop layer, and the base space
            // layer only when that space shows the workshop and its person is in it. For example,
            // layers 9 and 10 give mask 1536.
            bool seeBaseSpace = (portal.space.showWorkshop && portal.person.inWorkshop);
            portalView.destinationCullingMask = (1 << portal.layer) | (1 << portalLayer) | (seeBaseSpace ? (1 << (int)LayerManager.BASE_SPACE) : 0);
            portalView.skyboxMaterial = portal.space.GetSkybox(portal.person.inWorkshop);
            // Re-enables the view that Show turned off while it waited for a partner.
            portalView.enabled = true;

            StartCoroutine(InitJumpable(portal));
        }

        IEnumerator InitJumpable(PortalVC portal) {
            // InitJumpable() uses destinationTransform
            yield return null;
            // Passes the head of this space's player, plus the partner's person transform and
            // jumpable.
            jumpable.Init(
                person.id,
                partnerId,
                isEntrance,
                portalView.twoSided,
                space.playerVC.head.transform,
                portal.person.transform,
                portal.jumpable
            );
        }

        // Initial setup. For both entrance and exit portals.
        private void Show() {
            gameObject.SetActive(true);
            // Stays off until SetPartner supplies a destination.
            portalView.enabled = false;

            // Start full connect process
            this.partnerId = isEntrance ? exitId : entranceId;
            port.msg.Add<PortalVC>("ws_PoO_" + this.partnerId, OnPartnerCreated);

            // Disposes of any filter left from an earlier Show before creating a new one.
            if (errorFilter != null) {
                errorFilter.OnDestroy();
            }
            errorFilter = new PortalErrorFilter(this, port, exitId);

            // Wait until partner portal is connected to finish initialization.

            if (isEntrance) {
                // The entrance announces itself only after the request for the partner's space
                // completes.
                showRequest = new ShowRequest(this, this.partnerId);
                showRequest.Start();
            } else {
                // Broadcast first phase of initialization to listen for entrance portals
                port.msg.Send<PortalVC>("ws_PoO_" + space.id, this);
            }

            name = "PortalVC to:" + this.partnerId;


        }

        private void Update() {
            if (jumpable.pendingSwitch) {
                // A headSide of +1 deforms toward POSITIVE, -1 toward NEGATIVE, and 0 (head in the
                // box but not on a registered side) toward BOTH.
                portalView.deformDirection =
                    jumpable.headSide > 0 ? MeshDeformer.Direction.POSITIVE :
                    (jumpable.headSide < 0 ? MeshDeformer.Direction.NEGATIVE :
                    MeshDeformer.Direction.BOTH);
            } else {
                portalView.deformDirection = MeshDeformer.Direction.NONE;
            }

            // Keep updating this, since portalJumpable can be disabled temporarily
            float z = transform.InverseTransformPoint(space.playerVC.head.transform.position).z;
            // Strength grows linearly with the head's distance from the plane and caps at 1 from
            // 0.5 units on; for example, 0.25 gives 0.5.
            effect.effectIntensity = Mathf.Min(1f, Mathf.Abs(z) / 0.5f);
        }

        /// <summary>
        /// Grab state callback registered in Init; any state not listed leaves the tint unchanged.
        /// </summary>
        void GrabStateChange(GrabbableView.State state, GrabToolVC grabToolVC) {
            switch (state) {
                case GrabbableView.State.IDLE:
                    frame.material.color = idleColor;
                    break;
                case GrabbableView.State.FOCUSED:
                    frame.material.color = hoverColor;
                    break;
                case GrabbableView.State.GRABBED:
                    frame.material.color = grabColor;
                    break;
            }
        }

        private void Hide() {
            // Returning early keeps repeated hides from resending the close message or resetting
            // the jumpable a second time.
            if (gameObject.activeSelf == false) {
                return;
            }

            if (showRequest != null) {
                showRequest.Stop();
            }

            name = "PortalVC";

            // Resets the jumpable, announces the close on this space's channel, and then drops the
            // partner subscription.
            jumpable.Reset();

            // If this has been initialized, need to clean up what was done.
            port.msg.Send<PortalVC>("ws_PoC_" + space.id, this);
            port.msg.Remove<PortalVC>("ws_PoO_" + partnerId, OnPartnerCreated);

            ResetErrorState();

            gameObject.SetActive(false);
        }

        void OnPartnerCreated(PortalVC portal) {
            // Only the same person's portal counts; one call links both ends, so whichever side
            // hears the other's announcement completes the pair.
            if (portal.person.id != person.id) {
                return;
            }

            SetPartner(portal);
            portal.SetPartner(this);
        }

        void ResetErrorState() {
            errorGraphics.SetActive(false);
            // Undoes the disabling done in OnError.
            jumpable.enabled = true;
        }

        public override void OnError(VCError error) {
            base.OnError(error);

            errorGraphics.SetActive(true);

            // Avoid error because of mismatched portal network IDs in jumping code.
            jumpable.enabled = false;
        }

        /// <summary>
        /// Graphics show only when the head jump landed in this portal's space.
        /// </summary>
        void OnHeadJumped(string spaceId) {
            // Keep exit portals off while jumping to maintain same feel, but
            // turn them back on upon arrival to show the connection.
            graphics.SetActive(spaceId == space.id);
        }

        /// <summary>
        /// Entrance-side handshake: Start asks for the partner's space with a completion callback.
        /// Only a request that is still running then sends "ws_PoR_" to the partner, announces this
        /// portal, shows the graphics and clears itself from the owner.
        /// </summary>
        class ShowRequest {
            PortalVC portalVC;
            public string partnerId { get; private set; }
            public bool running = false;
            public ShowRequest(PortalVC portalVC, string partnerId) {
                this.portalVC = portalVC;
                this.partnerId = partnerId;
            }

            void End() {
                portalVC.showRequest = null;
            }

            public void Stop() {
                // A callback that arrives after Stop does nothing, because running is false.
                running = false;
                End();
            }

            void OnSpaceRequestCompleted() {
                if (!running) {
                    return;
                }

                portalVC.port.msg.Send<PortalVC>("ws_PoR_" + partnerId, portalVC);
                portalVC.port.msg.Send<PortalVC>("ws_PoO_" + portalVC.space.id, portalVC);
                portalVC.graphics.SetActive(true);

                End();
            }

            public void Start() {
                running = true;
                portalVC.port.msg.Send<string, Action>("ws_SpReqC", this.partnerId, (Action)OnSpaceRequestCompleted);
            }
        }
    }
}
