/*
 * Each frame, shows the front quad, the back quad or both, depending on which side of the front
 * quad the main camera is on.
 */
namespace Wild {
    using UnityEngine;
    
    public class HideQuad : WildspaceComponent
    {
        const float margin = 0.1f;

        public GameObject frontQuad;
        public GameObject backQuad;
        
        float delta;

        void Update()
        {
            // Delta is the cosine between the front quad's forward axis and the direction to the
            // camera. At 1, the camera is straight along forward and only the back quad shows.
            // Below -0.1, only the front quad shows. Within ±0.1, both show.
            delta = Vector3.Dot(frontQuad.transform.forward, (Camera.main.transform.position - frontQuad.transform.position).normalized);

            if (delta > margin)
            {
                frontQuad.SetActive(false);
                backQuad.SetActive(true);
                return;
            }
            if (delta < -margin)
            {
                frontQuad.SetActive(true);
                backQuad.SetActive(false);
                return;
            }
            else
            {
                frontQuad.SetActive(true);
                backQuad.SetActive(true);
            }
        }
    }
}
