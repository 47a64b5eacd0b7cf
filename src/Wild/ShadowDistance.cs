/*
 * During one camera's render, overrides the global shadow distance with a value scaled by the
 * camera transform's x lossy scale. It can also scale the clip planes and each listed light's
 * shadow bias by the same factor. Every value is saved before it changes and restored after
 * rendering. The same pair of methods runs from Unity's built-in camera callbacks and from the
 * render pipeline callbacks registered in OnEnable.
 */
using UnityEngine;
using Wild.Unity;

namespace Wild {

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class ShadowDistance : MonoBehaviour, RenderPipelineCamera.IPipelineCameraCallbackReceiver {
  [Tooltip("Override shadow distance to use for the attached camera")]
  public float shadowDistance;

  public bool scaleLightSettings;
  [SerializeField]
  Light[] lights;

  public bool scaleClipPlanes;

  float savedShadowDistance;

  float savedNearClip;
  float savedFarClip;

  SavedLightSettings[] savedLightSettings;

  struct SavedLightSettings {
    public float shadowBias;
  }

  Camera camera;
  
  void Awake() {
    camera = GetComponent<Camera>();
  }

  void OnEnable() {
    RenderPipelineCamera.RegisterCameraCallbackReceiver(camera, this);
  }

  void OnDisable() {
    RenderPipelineCamera.UnregisterCameraCallbackReceiver(camera, this);
  }

  void OnPreCull() {
    // For example, a scale of 0.1 with shadowDistance 50 gives a distance of 5 while this camera
    // renders.
    float scale = transform.lossyScale.x;
    savedShadowDistance = RenderPipelineQualitySettings.shadowDistance;
    RenderPipelineQualitySettings.shadowDistance = shadowDistance * scale;

    if (scaleClipPlanes) {
      var cam = RenderPipelineCamera.current;
      if (cam) {
        savedNearClip = cam.nearClipPlane;
        savedFarClip = cam.farClipPlane;
        cam.nearClipPlane = scale * savedNearClip;
        cam.farClipPlane = scale * savedFarClip;
      }
    }

    // Scale all lights proportionally to size ratio
    if (scaleLightSettings && lights != null && lights.Length > 0) {
      // Allocated once, with the lights count at first use, and reused every frame.
      if (savedLightSettings == null) {
        savedLightSettings = new SavedLightSettings[lights.Length];
      }

      // Each bias is saved before it is multiplied, so OnPostRender can write back the exact
      // original value.
      for (int i = 0; i < lights.Length; ++i) {
        savedLightSettings[i].shadowBias = lights[i].shadowBias;
        lights[i].shadowBias *= scale;
      }
    }
  }

  void OnPostRender(){
    RenderPipelineQualitySettings.shadowDistance = savedShadowDistance;

    if (scaleClipPlanes) {
      var cam = RenderPipelineCamera.current;
      if (cam) {
        cam.nearClipPlane = savedNearClip;
        cam.farClipPlane = savedFarClip;
      }
    }
    // Restores biases only if they were saved, which requires scaleLightSettings and a non-empty
    // lights array at the first pre-cull.
    if (scaleLightSettings && savedLightSettings != null) {
      for (int i = 0; i < savedLightSettings.Length; ++i) {
        lights[i].shadowBias = savedLightSettings[i].shadowBias;
      }
    }
  }

  /// <summary>
  /// Routes pipeline callbacks to the same save and restore logic as the built-in camera messages.
  /// </summary>
  void RenderPipelineCamera.IPipelineCameraCallbackReceiver.OnPipelineCameraPreRender() {
    OnPreCull();
  }

  void RenderPipelineCamera.IPipelineCameraCallbackReceiver.OnPipelineCameraPostRender() {
    OnPostRender();
  }
}

}
