/*
 * Redraws a sagging line between pointA and pointB every frame; the line gets thinner as the
 * points move apart, and both sag and width scale with the object's x scale.
 */
using UnityEngine;

namespace Wild
{
    [RequireComponent(typeof(LineRenderer))]
    public class Tether : WildspaceComponent
    {
        [Header("Connections")]
        public Transform pointA;
        public Transform pointB;

        [Header("Position Controls")]
        public float positionCurveMod = 1.0f;
        public AnimationCurve positionCurve;

        [Header("Width Controls")]
        public float minWidth = 0.005f;
        public float maxWidth = 0.02f;
        public float minWidthDistance = 0.1f;
        public float maxWidthDistance = 1.0f;

        private LineRenderer line;
        private void Awake()
        {
            line = gameObject.GetComponent<LineRenderer>();
        }

        private void Update()
        {
            // lossyScale.x multiplies both the sag and the width, so the tether keeps its
            // proportions under a scaled parent.
            float parentRatio = transform.lossyScale.x;

            // Position
            float t = 0.0f;
            for (int i = 0; i < line.positionCount; i++)
            {
                t = (float)i / (float)(line.positionCount-1);
                // Points are spaced evenly from A to B, and each is lowered by (1 - curve(t)) *
                // positionCurveMod; where the curve is 1 the line lies on the straight path, and
                // where it is 0 it hangs lowest.
                line.SetPosition(i, Vector3.Lerp(pointA.position, pointB.position, t) + new Vector3(0.0f, (1.0f - positionCurve.Evaluate(t)) * -positionCurveMod * parentRatio, 0.0f));
            }

            // Width
            float curveT = (Mathf.Clamp(Vector3.Distance(pointA.position, pointB.position), minWidthDistance, maxWidthDistance) - minWidthDistance) / (maxWidthDistance - minWidthDistance);
            // The distance is clamped to the width range and normalised: with the defaults a 0.55
            // gap gives (0.55 - 0.1) / 0.9 = 0.5 and width 0.0125 before scaling. Closer points
            // get maxWidth and farther ones minWidth.
            line.widthMultiplier = parentRatio * Mathf.Lerp(minWidth, maxWidth, 1.0f - curveT);
        }

    }
}
