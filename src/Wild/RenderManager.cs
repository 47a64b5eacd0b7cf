/*
 * Adjusts global render settings around each render of the camera it sits on. OnPreCull saves the
 * lighting mode and LOD bias, switches Workshop lighting to Snapshot and applies a
 * quality-dependent LOD bias, and OnPostRender puts both back. SetRenderQuality selects preview or
 * snapshot settings and toggles the snapshot post-processing layer.
 */
using UnityEngine;

namespace Wild
{
  [RequireComponent(typeof(Camera))]
  public class RenderManager : WildspaceComponent
  {
    
    public enum RenderQuality
    {
      Preview,
      Snapshot
    }
  
    [SerializeField] Camera attachedCamera;
    [SerializeField] UnityEngine.Rendering.PostProcessing.PostProcessLayer snapshotPostProcessing;

    const float SnapshotLODBias = 256f;
    const float PreviewLODBias = 1f;

    SpaceVC spaceVC;
    CameraVC cameraVC;
    
    RenderQuality renderQuality = RenderQuality.Preview;

    float savedLODBias;
    RenderingPath savedRenderingPath;
    DepthTextureMode savedDepthTextureMode;
    LightingManager.LightingMode savedLightingMode;

    void Start()
    {
      SaveCameraSettings();
    }

    public void Init(SpaceVC spaceVC, CameraVC cameraVC)
    {
      this.spaceVC = spaceVC;
      this.cameraVC = cameraVC;
    }

    public void SetRenderQuality(RenderQuality mode)
    {
      if (mode != renderQuality)
      {
        renderQuality = mode;
        if (snapshotPostProcessing)
        {
          snapshotPostProcessing.enabled = (mode == RenderQuality.Snapshot);
        }
      }
    }
    
    void Update()
    {
      
    }

    void SaveCameraSettings()
    {
      savedRenderingPath = attachedCamera.renderingPath;
      savedDepthTextureMode = attachedCamera.depthTextureMode;
    }

    void OnPreCull()
    {
      savedLightingMode = Jalvofen.Singleton<WildspaceController>.Instance.lightingManager.currentMode;
      
      if (savedLightingMode == LightingManager.LightingMode.Workshop)
      {
        Jalvofen.Singleton<WildspaceController>.Instance.lightingManager.SetLightingMode(LightingManager.LightingMode.Snapshot);
      }

      savedLODBias = QualitySettings.lodBias;
      // Snapshot renders use an LOD bias of 256, keeping detailed meshes out to much greater
      // distances; previews use 1.
      QualitySettings.lodBias = (renderQuality == RenderQuality.Snapshot) ? SnapshotLODBias : PreviewLODBias;
    }

    void OnPreRender()
    {
     
    }

    void OnPostRender()
    {
      // Restores the saved global values so that later renders by other cameras see them
      // unchanged.
      QualitySettings.lodBias = savedLODBias;
      Jalvofen.Singleton<WildspaceController>.Instance.lightingManager.SetLightingMode(savedLightingMode);
    }
  }
}
