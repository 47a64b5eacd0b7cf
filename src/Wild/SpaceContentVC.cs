/*
 * Places the space's sun at the position from Port updates, or a default when that is zero, and
 * turns it toward the space view; its light is masked to the component's layer alone.
 */
using UnityEngine;
using Port;

namespace Wild
{
    public class SpaceSunVC : VCComponent
    {
        public Light sunLight;
        public GameObject sunMesh;

        public override void Init(SpaceVC space)
        {
            base.Init(space);
            GetComponent<SpaceSunGrabbable>().Init(space.id);

            sunLight.cullingMask = 1 << layer;
        }

        public void UpdateSun(Port.Transform t)
        {
            PositionSun(t.position.PortVec());
        }

        void PositionSun(Vector3 localPos)
        {
            transform.localPosition = localPos == Vector3.zero ? Space.defaultSunPos : localPos;
            transform.LookAt(space.viewT.position);
        }
    }
}
