/*
 * Draws a three-axis measurement box from three DistanceVC copies, one per axis, each coloured and
 * placed along one edge of a transform or a bounds. Metric display follows the default space's
 * units at Awake and is updated from the ws_SwitchUnits message while the component is enabled.
 */
using UnityEngine;

namespace Wild
{

    public class MeasurementBoxVC : WildspaceComponent
    {
        private const string UnitKey = "Wild_Import_Units";

        public Color colorX = Color.red, colorY = Color.green, colorZ = Color.blue;

        public DistanceVC distanceTemplate;

        public Transform autoFollowTarget;

        DistanceVC X, Y, Z;

        /// <summary>
        /// Unity runs Awake before OnEnable, so X, Y and Z exist before the units message can call
        /// SetUnits on them.
        /// </summary>
        void Awake ()
        {
            X = Instantiate(distanceTemplate, transform);
            Y = Instantiate(distanceTemplate,  transform);
            Z = Instantiate(distanceTemplate, transform) ;

            // Metric display is on only when the units are Meters; any other unit value turns it
            // off.
            X.metricSystem = Y.metricSystem = Z.metricSystem =  GetUnits() == Port.Units.Meters;


            X.SetColor ( colorX );
            Y.SetColor ( colorY );
            Z.SetColor ( colorZ );
        }

        // the space's units switched (Units.UpdateUnits)
        void OnEnable () => port.msg.Add<Port.Units>("ws_SwitchUnits", SetUnits);

        /// <summary>
        /// Removes the same handler that OnEnable added, so a disabled box gets no unit switches.
        /// </summary>
        void OnDisable () => port.msg.Remove<Port.Units>("ws_SwitchUnits", SetUnits);

        void Update ()
        {
            if ( autoFollowTarget != null )
                SetMeasurment ( autoFollowTarget );
        }

        Port.Units GetUnits()
        {
            return Space.GetDefaultSpace( port.spacename )
                .units.value;
        }

        public void SetUnits ( Port.Units units )
        {
            X.metricSystem = Y.metricSystem = Z.metricSystem = units == Port.Units.Meters;
        }

        /// <summary>
        /// Each axis edge runs from the corner with that axis negated to the +half-size corner,
        /// rotated and offset in local space. Example: localScale (2,4,6) with no rotation at the
        /// origin gives X from (-1,2,3) to (1,2,3), length 2.
        /// </summary>
        public void SetMeasurment ( Transform t )
        {
            Vector3 scaledDown = t.localScale * 0.5f;

            X.labelOffsetDir = t.localRotation * Vector3.up;
            Y.labelOffsetDir = Z.labelOffsetDir = t.localRotation * Vector3.right;

            X.SetDistance ( t.localPosition +  t.localRotation *  new Vector3 ( -scaledDown.x  , scaledDown.y , scaledDown.z)  , t.localPosition + t.localRotation *  scaledDown, 1);
            Y.SetDistance ( t.localPosition +  t.localRotation *  new Vector3 ( scaledDown.x , -scaledDown.y  , scaledDown.z ) , t.localPosition + t.localRotation *  scaledDown, 1);
            Z.SetDistance ( t.localPosition +  t.localRotation *  new Vector3 ( scaledDown.x , scaledDown.y , -scaledDown.z ) , t.localPosition + t.localRotation * scaledDown , 1);
        }

        /// <summary>
        /// Same three edges as for a transform, but axis-aligned on the bounds, with no rotation,
        /// and with the caller's unit scale passed on.
        /// </summary>
        public void SetMeasurement ( Bounds bounds, float localUnitScale = 1 )
        {
            Vector3 scaledDown = bounds.size * 0.5f;

            X.labelOffsetDir = Vector3.up;
            Y.labelOffsetDir = Z.labelOffsetDir = Vector3.right;

            X.SetDistance ( bounds.center +  new Vector3 ( -scaledDown.x  , scaledDown.y , scaledDown.z)  , bounds.center + scaledDown, localUnitScale);
            Y.SetDistance ( bounds.center +  new Vector3 ( scaledDown.x , -scaledDown.y  , scaledDown.z ) , bounds.center + scaledDown, localUnitScale);
            Z.SetDistance ( bounds.center +  new Vector3 ( scaledDown.x , scaledDown.y , -scaledDown.z ) , bounds.center + scaledDown , localUnitScale);
        }

        public void SetSize(float size)
        {
            Vector3 sizeV3 = Vector3.one * size;
            X.SetScale(sizeV3);
            Y.SetScale(sizeV3);
            Z.SetScale(sizeV3);
        }

        internal void SetUnits(WorkspaceVC space)
        {
           SetUnits(space.units.unitType);
        }
    }
}
