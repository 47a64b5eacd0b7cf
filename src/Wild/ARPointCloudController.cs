/*
 * Shows ARKit tracking feedback for the AR player: feature points as particles, detected planes
 * through the plugin's anchor manager, or both, depending on visualizationMode. ARKit frame events
 * store the latest point array, and Update copies it into the particle system once per new frame.
 * The particles are shown only while the AR mode is Calibrate.
 */
using System.Collections.Generic;
using UnityEngine;
using Port;
using Transform = UnityEngine.Transform;
using static Port.Msg.Router;
using UnityEngine.XR.iOS;

namespace Wild {
public class ARPointCloudController : ControllerComponent
{
    public enum VisualizationMode
    {
        POINT_CLOUD,
        PLANES,
        BOTH
    }

    [Header("Feature-Points Settings")]
    public ParticleSystem pointCloudParticlePrefab;
    public int maxPointsToShow;
    public float particleSize = 1f;

    [Space(5)]
    [Header("Plane Settings")]
    public GameObject planePrefab;

    public VisualizationMode visualizationMode = VisualizationMode.PLANES;

    /// <summary>
    /// BOTH turns on planes as well as the point cloud.
    /// </summary>
    bool usingPlanes {
        get { return visualizationMode != VisualizationMode.POINT_CLOUD; }
    }
    bool usingPointCloud {
        get { return visualizationMode != VisualizationMode.PLANES; }
    }
    /// <summary>
    /// Latest points from ARFrameUpdated; frameUpdated marks that Update has not copied them yet.
    /// </summary>
    Vector3[] m_PointCloudData;
    bool frameUpdated = false;
    ParticleSystem currentPS;
    ParticleSystem.Particle[] particles;

    UnityARAnchorManager unityARAnchorManager;
    /// <summary>
    /// Creates only what the visualization mode needs, so currentPS stays null without the point
    /// cloud and unityARAnchorManager stays null without planes.
    /// </summary>
    public override void Init(PlayerController pc){
        base.Init(pc);

         if (usingPointCloud)
         {
             currentPS = Instantiate(pointCloudParticlePrefab);
             frameUpdated = false;
         }
         if (usingPlanes)
         {
             unityARAnchorManager = new UnityARAnchorManager();
             UnityARUtility.InitializePlanePrefab(planePrefab);
         }

    }

    /// <summary>
    /// Reparents the particle object under the given room transform, keeping its local values, then
    /// resets its local transform.
    /// </summary>
    public void SetParent(Transform newParent){
        if(currentPS != null){
            currentPS.transform.SetParent(newParent, false);
            currentPS.transform.ResetTransform();
        }
    }

    /// <summary>
    /// Frame and mode subscriptions exist only in point-cloud modes and are removed again in
    /// OnDisable.
    /// </summary>
    void OnEnable () {
        if(usingPointCloud){
            UnityARSessionNativeInterface.ARFrameUpdatedEvent += ARFrameUpdated;
            this.port.msg.Add<ARMode>("ws_Ar_Mode", OnARModeChange);
        }
    }

    void OnDisable () {
        if(usingPointCloud){
            UnityARSessionNativeInterface.ARFrameUpdatedEvent -= ARFrameUpdated;
            this.port.msg.Remove<ARMode>("ws_Ar_Mode", OnARModeChange);
        }
    }

    void OnDestroy () {
        if(currentPS != null){
            Destroy(currentPS.gameObject);
        }
        // Null-conditional because the anchor manager exists only in plane modes.
        unityARAnchorManager?.Destroy();
    }

    void OnARModeChange(ARMode mode){
        currentPS.gameObject.SetActive(mode == ARMode.Calibrate);
    }

    public void ARFrameUpdated (UnityARCamera camera)
    {
        this.m_PointCloudData = camera.pointCloud.Points;
        frameUpdated = true;
    }

    void Update () {
        if(usingPointCloud){
            UpdatePointCloud();
        }
    }

    void UpdatePointCloud () {
        if (currentPS != null && currentPS.gameObject.activeSelf && frameUpdated) {

            if (m_PointCloudData != null && m_PointCloudData.Length > 0) {
 
                // At most maxPointsToShow particles are built; e.g. 800 points with a limit of 500
                // shows the first 500.
                var numParticles = Mathf.Min(this.m_PointCloudData.Length, maxPointsToShow);
 
                this.particles = new ParticleSystem.Particle[numParticles];
 
                int index = 0;
                foreach (var currentPoint in this.m_PointCloudData) {
                    if (index >= numParticles) {
                        break;
                    }
                    this.particles[index].position = currentPoint;
                    this.particles[index].startColor = new Color32(255, 255, 255, 255);
                    this.particles[index].startSize = particleSize;
                    index++;
                }
 
                currentPS.SetParticles(particles, numParticles);
 
            } else {
                // With no points, a single zero-size particle replaces the old set so stale points
                // disappear.
                this.particles = new ParticleSystem.Particle[1];
                this.particles[0].startSize = 0;
                currentPS.SetParticles(particles, 1);
            }
 
            // Clearing the flag means the particles are rebuilt only after the next ARKit frame
            // arrives.
            this.frameUpdated = false;
        }
    }
}
}
