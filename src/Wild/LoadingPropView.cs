/*
 * Drives the placeholder shown while a prop loads: a bounding-box mesh and an optional line view.
 * Init binds it to the prop's PropVC and GrabbableView and decides which parts show.
 * ScaleLoadingGraphics sizes them to the prop's local bounds. Each frame until ShowLoadingError,
 * the color follows grab state and the alpha pulses.
 */
using UnityEngine;
using Port;
using Color = UnityEngine.Color;

namespace Wild
{
    public class LoadingPropView : MonoBehaviour
    {
        public float startAlpha = 0.2f;
        public float endAlpha = 0.3f;
        public float alphaPulseSpeed = 0.5f;
        public bool pulseBoundingBoxMeshAlpha = true;
        public bool showBoundingBoxMesh = true;
        public MeshRenderer boundingBoxMeshRenderer;

        public GameObject loadingBoundingBox;
        public BoundingBoxVisualization boundingBoxView;
        public Color boundingBoxHighlightColor;
        public Color boundingBoxIdleColor;
        public Color boundingBoxErrorColor;

        private float currentAlpha = 1.0f;

        private GrabbableView grabView;
        private PropVC propVC;
        private bool loadingErrorOccured = false;
        public bool pulseBoundingBoxLinesAlpha = false;
        public bool showBoundingBoxLines = false;

        public void Init(PropVC prop)
        {
            propVC = prop;
            grabView = prop.transform.GetComponent<GrabbableView>();
            gameObject.SetLayerRecursively(prop.layer);

            // The lines are either aimed at the space's vipCamera or switched off entirely. The
            // mesh renderer is shown or hidden to match showBoundingBoxMesh.
            if(showBoundingBoxLines)
            {
                boundingBoxView.targetCamera = prop.space.vipCamera;
            }
            else
            {
                boundingBoxView.enabled = false;
            }

            if (boundingBoxMeshRenderer != null)
            {
                boundingBoxMeshRenderer.enabled = showBoundingBoxMesh;
            }
        }

        // Update is called once per frame
        void Update()
        {
            // Once ShowLoadingError sets this flag, Update stops changing colors, so the error
            // color stays. Nothing in this class clears the flag.
            if (!loadingErrorOccured)
            {
                // Highlighting runs first and sets the whole color from grab state. Pulsing then
                // replaces only the alpha, so RGB follows grab state while alpha pulses.
                UpdateLoadingHighlights();
                if (pulseBoundingBoxMeshAlpha)
                {
                    PulseBoundingBoxMeshAlpha();
                }
                if (pulseBoundingBoxLinesAlpha)
                {
                    PulseBoundingBoxLinesAlpha();
                }
            }
        }

        void PulseBoundingBoxMeshAlpha()
        {
            if (showBoundingBoxMesh && boundingBoxMeshRenderer != null)
            {
                var t = Time.time * alphaPulseSpeed;
                // PingPong over a range scaled by ten, offset and scaled back by 0.1, sweeps alpha
                // between startAlpha and endAlpha. With 0.2, 0.3 and speed 0.5, PingPong(t, 1)
                // climbs from 0 to 1 over two seconds and back over two, giving alpha 0.2 to 0.3.
                var alpha = (startAlpha * 10f + Mathf.PingPong(t, (endAlpha - startAlpha) * 10f)) * 0.1f;
                currentAlpha = alpha;

                Color color = boundingBoxMeshRenderer.material.color;
                boundingBoxMeshRenderer.material.color = new Color(color.r, color.g, color.b, alpha);
            }
        }

        void PulseBoundingBoxLinesAlpha()
        {
            if (showBoundingBoxLines && boundingBoxView != null)
            {
                var t = Time.time * alphaPulseSpeed;
                // Same sweep as the mesh pulse, written into boxColor and every line color.
                var alpha = (startAlpha * 10f + Mathf.PingPong(t, (endAlpha - startAlpha) * 10f)) * 0.1f;
                currentAlpha = alpha;
                var color = boundingBoxView.boxColor;
                color = new Color(color.r, color.g, color.b, alpha);
                boundingBoxView.boxColor = color;
                boundingBoxView.SetLineColors(color);
            }
        }

        public void HighlightLoadingBoundingBox(Color c)
        {
            if (showBoundingBoxLines && boundingBoxView != null)
            {
                boundingBoxView.boxColor = c;
                boundingBoxView.SetLineColors(c);
            }

            if (showBoundingBoxMesh && boundingBoxMeshRenderer != null)
            {
                boundingBoxMeshRenderer.material.color = c;
            }
        }

        void UpdateLoadingHighlights()
        {
            if (grabView != null)
            {
                // Grabbed or focused props use the highlight color and any other state uses the
                // idle color. Without a GrabbableView, no color is set here.
                if (grabView.state == GrabbableView.State.GRABBED || grabView.state == GrabbableView.State.FOCUSED)
                {
                    HighlightLoadingBoundingBox(this.boundingBoxHighlightColor);
                }
                else
                {
                    HighlightLoadingBoundingBox(this.boundingBoxIdleColor);
                }
            }
        }

        public void ScaleLoadingGraphics(Bounds localBounds)
        {
            var trans = boundingBoxMeshRenderer.transform;

            (loadingBoundingBox.transform.localScale, trans.localScale) =
                (new Vector3(localBounds.size.x, localBounds.size.y, localBounds.size.z),
                new Vector3(localBounds.size.x, localBounds.size.y, localBounds.size.z));

            if (showBoundingBoxLines && boundingBoxView != null)
            {
                boundingBoxView.boxCollider.center = localBounds.center;
                boundingBoxView.boxCollider.size = localBounds.size;
           }
        }

        //In the event of a loading error, stop pulsing the textbox, and set the wireframe to a red, error color.
        public void ShowLoadingError()
        {
            loadingErrorOccured = true;
            HighlightLoadingBoundingBox(boundingBoxErrorColor);
        }
    }
}
