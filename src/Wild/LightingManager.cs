/*
 * Keeps at most one of three lighting rigs switched on and lets a camera change the lighting for
 * its own render only. The LightingManager.SetLightingMode method switches rigs and returns the
 * mode that was active before. The LightingMode component on a camera calls it before culling and
 * passes the returned mode back after rendering, so other cameras still see the earlier lighting.
 */
using Jalvofen;
using UnityEngine;

namespace Wild {

public class LightingManager: WildspaceComponent {
    [SerializeField]
    GameObject workshopRig;
    [SerializeField]
    GameObject immersiveRig;
    [SerializeField]
    GameObject snapshotWorkshopRig;

    GameObject currentRig;

    public LightingMode currentMode { get; private set; }

    public enum LightingMode { None, Workshop, Immersive, Snapshot }
    
    /// <summary>
    /// All rigs start inactive, and currentMode starts as None, so no rig is lit until a mode is
    /// set.
    /// </summary>
    void Start() {
        workshopRig.SetActive(false);
        immersiveRig.SetActive(false);
        snapshotWorkshopRig.SetActive(false);
    }
    
    /// <summary>
    /// Returns the previous mode so that a caller can restore it. For example, if the mode is
    /// Workshop and this is called with Snapshot, the workshop rig is disabled, the snapshot rig is
    /// enabled, and Workshop is returned. With None, the current rig is only switched off.
    /// </summary>
    public LightingMode SetLightingMode(LightingMode mode) {
        LightingMode old = currentMode;
        if (currentRig) {
            currentRig.gameObject.SetActive(false);
        }
        switch(mode) {
            case LightingMode.Workshop:
                workshopRig.gameObject.SetActive(true);
                currentRig = workshopRig;
                break;
            case LightingMode.Immersive:
                immersiveRig.gameObject.SetActive(true);
                currentRig = immersiveRig;
                break;
            case LightingMode.Snapshot:
                snapshotWorkshopRig.gameObject.SetActive(true);
                currentRig = snapshotWorkshopRig;
                break;
        }
        currentMode = mode;
        return old;
    }

}

[RequireComponent(typeof(Camera))]
public class LightingMode : MonoBehaviour {
    public LightingManager.LightingMode mode;

    LightingManager.LightingMode savedMode;

    /// <summary>
    /// The mode returned here is kept so that OnPostRender can put back whatever was active before
    /// this camera rendered.
    /// </summary>
    void OnPreCull() {
        savedMode = Singleton<WildspaceController>.Instance.lightingManager.SetLightingMode(mode);
    }

    void OnPostRender() {
        Singleton<WildspaceController>.Instance.lightingManager.SetLightingMode(savedMode);
    }
}

}
