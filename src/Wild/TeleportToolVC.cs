/*
 * Draws the teleport tool from serialized state. UpdateData swaps in the new data and then either
 * stops, for OFF, or runs. A run shows the graphics once and lays them out on every update. Layout
 * draws the arc and target markers for the current state and toggles each visual so that every
 * state shows only its own parts. The running flag pairs ShowGraphics with HideGraphics, and the
 * future-person holder, when present, moves between this object and the person's parent as the
 * graphics show and hide.
 */
using Jalvofen;
using Port;
using Port.Msg;
using Wild.Location;
using UnityEngine;
using Color = UnityEngine.Color;
using Transform = UnityEngine.Transform;

namespace Wild
{
    public class TeleportToolVC : ToolVC
    {
        public Color activeColor;
        public Color invalidColor;

        [Header("References")]
        public GameObject preview;
        public GameObject hitTarget;
        public GameObject hitXTarget;
        public GameObject cancelLine;
        public GameObject toWorkshop;
        public LineArc arc;

        [Header("Templates")]
        public PersonVC futurePersonTemplate;

        TeleportToolSerializer data = new TeleportToolSerializer();
        
        Transform futurePersonHolder;
        PersonVC futurePerson;

        bool running = false;

        /// <summary>
        /// Casts the raw state of the current data, so it always reflects the latest UpdateData.
        /// </summary>
        TeleportToolState state { get { return (TeleportToolState)data.state; } }

        void Awake()
        {
            // Starts hidden, so nothing shows until the first update that is not OFF.
            HideGraphics();
        }

        void OnDestroy()
        {
            // While running, the clone holder may be parented outside this object, so it is
            // destroyed explicitly.
            DestroyClone();
        }

        public override void UpdateData(ISerializer newData)
        {
            // Every state except OFF runs, including CANCELING and TO_WORKSHOP.
            data = newData as TeleportToolSerializer;
            switch (state)
            {
                case TeleportToolState.OFF: Stop(); break;
                default: Run(); break;
            }
        }

        void Run()
        {
            // Without a device the update is handled as OFF.
            if (device == null)
            {
                Stop();
                return;
            }

            // ShowGraphics runs once per run; Layout runs on every update.
            if (!running)
            {
                ShowGraphics();
                running = true;
            }

            Layout();
        }

        void Stop()
        {
            if (running)
            {
                HideGraphics();
                DestroyClone();
                running = false;
            }
        }

        void AddLerp(GameObject go, Transform target)
        {
            // Eases position and world scale toward the target and leaves rotation alone.
            FollowTransform follow = go.AddComponent<FollowTransform>();
            follow.followMode = FollowTransform.FollowMode.EASE_OUT;
            follow.target = target;
            follow.followPosition = true;
            follow.followScale = true;
            follow.globalScale = true;
            follow.followRotation = false;
            follow.lerpMod = 8;
        }

        void DestroyClone()
        {
            if (futurePersonHolder != null)
            {
                Destroy(futurePersonHolder.gameObject);
                futurePersonHolder = null;
                futurePerson = null;
            }
        }

        void ShowGraphics()
        {
            gameObject.SetActive(true);
            if (futurePersonHolder != null)
            {
                // Moves the holder under the person's parent while keeping its world pose.
                futurePersonHolder.transform.SetParent(person.transform.parent, true);
            }
        }

        void HideGraphics()
        {
            if (futurePersonHolder != null)
            {
                // Brings the holder back under this object before deactivation, so the clone hides
                // with it.
                futurePersonHolder.transform.SetParent(transform, true);
            }
            gameObject.SetActive(false);
        }

        void Layout()
        {
            TeleportCurveType type = (TeleportCurveType)data.curveType;
            switch (state)
            {
                case TeleportToolState.ACTIVE:
                    // LEGACY and PARABOLA2 take the true-arc path. FALLOFF uses the tool's
                    // rotation and the room's x scale. Any other type logs an error and leaves the
                    // arc points unchanged.
                    arc.trueArc = (type == TeleportCurveType.LEGACY || type == TeleportCurveType.PARABOLA2);
                    arc.arcHeight = data.arcHeight;
                    // Line width scales with end size and the person's parent y scale: endSize 1
                    // at scale 2 gives 0.06.
                    arc.line.widthMultiplier = 0.03f * data.endSize * person.transform.parent.lossyScale.y;
                    if (arc.trueArc || type == TeleportCurveType.LEGACY)
                    {
                        arc.calculateArc(transform.TransformPoint(data.start), transform.TransformPoint(data.endPos));
                    }
                    else if (type == TeleportCurveType.FALLOFF)
                    {
                        arc.calculateFalloffArc(
                            transform.TransformPoint(data.start),
                            transform.TransformPoint(data.endPos),
                            transform.rotation,
                            person.roomVC.transform.lossyScale.x
                        );
                    }
                    else
                    {
                        UnityEngine.Debug.LogError("Unknown teleport curve type.");
                    }
                    
                    arc.color = activeColor;

                    hitTarget.transform.localPosition = data.endPos;
                    hitTarget.transform.up = data.endNormal;
                    // Faces away from the head direction, then zeroes the quaternion's x and z,
                    // leaving only a turn about the vertical axis.
                    Quaternion startRot = Quaternion.LookRotation(person.head.transform.forward) * Quaternion.Euler(0, 180, 0);
                    startRot.x = startRot.z = 0;
                    hitTarget.transform.rotation = startRot;
                    // Dividing by this object's own y scale cancels it: endSize 1, parent scale 2
                    // and own scale 0.5 give a local scale of 4.
                    hitTarget.transform.localScale = Vector3.one * data.endSize * person.transform.parent.lossyScale.y / transform.lossyScale.y;

                    MovePersonVisualization();
                    break;
                // INVALID and EMPTY share the arc math but use the invalid color and the X marker.
                case TeleportToolState.INVALID:              
                case TeleportToolState.EMPTY:
                    arc.trueArc = (type == TeleportCurveType.LEGACY || type == TeleportCurveType.PARABOLA2);
                    arc.arcHeight = data.arcHeight;
                    arc.line.widthMultiplier = 0.03f * data.endSize * person.transform.parent.lossyScale.y;
                    if (arc.trueArc || type == TeleportCurveType.LEGACY)
                    {
                        arc.calculateArc(transform.TransformPoint(data.start), transform.TransformPoint(data.endPos));
                    }
                    else if(type == TeleportCurveType.FALLOFF)
                    {
                        arc.calculateFalloffArc(
                            transform.TransformPoint(data.start), 
                            transform.TransformPoint(data.endPos), 
                            transform.rotation,
                            person.roomVC.transform.lossyScale.x
                        );
                    }
                    else
                    {
                        UnityEngine.Debug.LogError("Unknown teleport curve type.");
                    }
                    arc.color = invalidColor;

                    hitXTarget.transform.localPosition = data.endPos;
                    hitXTarget.transform.up = data.endNormal;
                    hitXTarget.transform.localScale = Vector3.one * data.endSize * person.transform.parent.lossyScale.y / transform.lossyScale.y;
                    break;
            }

            // The clone shows only for ACTIVE.
            if (futurePersonHolder != null)
            {
                futurePersonHolder.gameObject.SetActive(state == TeleportToolState.ACTIVE);
            }

            // The arc shows for ACTIVE and INVALID only, so an EMPTY arc is computed but hidden;
            // the X marker shows for INVALID and EMPTY.
            arc.gameObject.SetActive(state == TeleportToolState.ACTIVE || state == TeleportToolState.INVALID);
            hitTarget.gameObject.SetActive(state == TeleportToolState.ACTIVE);
            cancelLine.SetActive(state == TeleportToolState.CANCELING);
            hitXTarget.SetActive(state == TeleportToolState.INVALID || state == TeleportToolState.EMPTY);
            toWorkshop.SetActive(state == TeleportToolState.TO_WORKSHOP);
        }

        void MovePersonVisualization()
        {
            if (futurePersonHolder == null)
            {
                return;
            }

            // Drops the head height and shifts the clone by the negated floor offset turned by the
            // person's local rotation: head (0.3, 1.7, 0.2) gives (-0.3, 0, -0.2) before rotation.
            Vector3 localHeadPos = person.head.transform.localPosition;
            localHeadPos.y = 0;
            futurePerson.transform.localPosition = person.transform.localRotation * -localHeadPos;
            futurePerson.transform.rotation = person.transform.rotation;
            futurePerson.transform.localScale = Vector3.one;
        }
    }
}
