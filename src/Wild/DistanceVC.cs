/*
 * Shows a measured distance as a line between two endpoint transforms with a text label at its
 * midpoint. SetDistance converts the length to metres or feet and places the endpoints, and the
 * child LineObject follows them. SetColor and SetScale restyle both the line and the label.
 */
namespace Wild
{
    using TMPro;
    using UnityEngine;
    using Jalvofen;

    public class DistanceVC : WildspaceComponent
    {
        public Vector3 labelOffsetDir = new Vector3(0f, 0f, 1f);
        public float labelOffsetMagnitude = 0.25f;
        public bool metricSystem = true;

        private TextMeshPro textMesh;
        private LineObject line;
        private Transform startT;
        private Transform endT;
        
        void Awake()
        {
            // Setup the startT and endT
            startT = new GameObject("StartEndPoint").transform;
            // The endpoints are parented to this object's parent, so the local positions given to
            // SetDistance are in that space. Because they are not children, OnDestroy must destroy
            // them explicitly.
            startT.transform.SetParent(transform.parent);

            endT = new GameObject("DistanceEndPoint").transform;
            endT.transform.SetParent(transform.parent);
            
            // Setup the TextMesh and line
            textMesh = gameObject.GetComponentInChildren<TextMeshPro>();

            line = gameObject.GetComponentInChildren<LineObject>();
            
            // The line follows these transforms, so moving them in SetDistance redraws it.
            line.autoFollowStartT = startT;
            line.autoFollowTargetT = endT;
        }

        private void OnDestroy()
        {
            Destroy(startT.gameObject);
            Destroy(endT.gameObject);
        }

        public void SetColor(Color newColor)
        {
            foreach (var mr in line.gameObject.GetComponentsInChildren<MeshRenderer>())
            {
                // Reading .material gives each renderer its own material instance, so the color
                // change does not alter the shared asset.
                mr.material.color = newColor;
            }

            textMesh.color = newColor;
        }

        public void SetDistance(Vector3 startLocalPosition, Vector3 endLocalPosition, float localUnitScale = 1f)
        {
            // The distance is scaled by localUnitScale. For example, points 4 units apart with a
            // scale of 0.5 read as "2.00 m".
            var distance = localUnitScale * Vector3.Distance(startLocalPosition, endLocalPosition);
            
            if (metricSystem)
            {
                textMesh.text = distance.ToString("F2") + " m";
            }
            else
            {
                textMesh.text = Units.MetersToFeet(distance).ToString("F2") + " ft";
            }
            
            // The label is placed at the midpoint plus an offset scaled by the label's x scale.
            // For a start of (0,0,0), an end of (2,0,0), offset direction (0,0,1), magnitude 0.25
            // and scale 1, it lands at (1,0,0.25).
            textMesh.transform.localPosition = Vector3.Lerp(startLocalPosition, endLocalPosition, 0.5f) + (labelOffsetDir.normalized * labelOffsetMagnitude * textMesh.transform.localScale.x);
            startT.localPosition = startLocalPosition;
            endT.localPosition = endLocalPosition;
        }

        public void SetScale(Vector3 scale)
        {
            line.transform.localScale = scale;

            textMesh.transform.localScale = scale;
        }
    }
}
