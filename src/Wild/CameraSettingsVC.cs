/*
 * Builds and drives a camera's settings panel and its live preview. Awake hides the panel. Init
 * stores the preview camera and camera content, initialises the sibling CameraSettingsAbilities
 * and indexes the tab buttons. It then spawns one setting button per configured option, and each
 * button is also wired into the abilities component. UpdateContent is then fed incoming
 * Port.CameraSettings and applies only what differs from the cached render state: the visible tab,
 * the preview camera's field of view, its vertical lens shift, and the aspect ratio. An aspect
 * change rebuilds the half-resolution render texture shown on every preview screen.
 */
using Port;
using System;
using System.Collections.Generic;
using UnityEngine;
using Transform = UnityEngine.Transform;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

namespace Wild
{
    public class CameraSettingsVC : VCComponent
    {
        [Serializable]
        public struct AspectRatio
        {
            public string friendlyName;
            public Vector2Int resolution;
        }

        [Serializable]
        public struct SettingsPanel
        {
            public Transform rootT;
            public SettingsPanelOption[] options;
        }

        [Serializable]
        public struct SettingsPanelOption
        {
            public string friendlyName;
            public WildCamera.Options optionType;
            /// <summary>
            /// When set, used instead of settingsButtonTemplate for this option only.
            /// </summary>
            public CameraSettingButtonVC customTemplate;
        }

        [Header("Variables")]
        public float lerpSpeedMod = 10.0f;
        /// <summary>
        /// Vertical gap between stacked setting buttons in the panel's local units; each button
        /// sits this far below the previous one.
        /// </summary>
        public float settingsButtonMargin = 0.2f;

        [Header("References")]
        [SerializeField] Transform followTransform;
        [SerializeField] RawImage[] previewScreens;

        [Header("Templates")]
        [SerializeField] CameraSettingButtonVC settingsButtonTemplate;
        [SerializeField] SettingsPanel[] settingsPanelTemplates;
        [SerializeField] GameObject flashEffectTemplate;

        [Header("Settings")]
        public float fovMin = 30.0f;
        public float fovMax = 120.0f;
        public AspectRatio[] aspectRatios;
        public Vector2Int renderSize { get; private set; }
        /// <summary>
        /// Half of renderSize on each axis using integer division, e.g. 1920x1080 gives 960x540 and
        /// a height of 1081 gives 540.
        /// </summary>
        public Vector2Int previewSize { get { return new Vector2Int(renderSize.x / 2, renderSize.y / 2); } } // Currently set to half resolution to improve performance.
        public float lensShiftMin = -1.0f;
        public float lensShiftMax = 1.0f;

        /// <summary>
        /// Open means active; Awake deactivates the object, so the panel starts closed.
        /// </summary>
        public bool isOpen { get { return gameObject.activeSelf; } }

        private Vector3 targetLocalPosOffset = Vector3.zero; // (used when user presses hint buttons)
        private Quaternion targetLocalRotOffset = Quaternion.identity;//(used when user presses hint buttons)

        /// <summary>
        /// One button per option type. UpdateContent reads the FOV, LENS_SHIFT and ASPECT entries
        /// directly, so those options must be among the spawned panels. Dictionary.Add in
        /// SpawnSettings throws if two panels list the same option.
        /// </summary>
        Dictionary<WildCamera.Options, CameraSettingButtonVC> settingVCs = new Dictionary<WildCamera.Options, CameraSettingButtonVC>();

        UnityEngine.Camera previewCamera = null;
        Port.Camera content;
        RenderTexture customRenderTexture;

        // Current render state
        // To save on unnessary updates
        int currentOpenTab = -2;
        /// <summary>
        /// Starting at -1 makes the first UpdateContent apply FOV and lens shift unless the
        /// incoming value happens to equal -1; currentOpenTab's -2 matches the hidden-all state
        /// SpawnSettings sets.
        /// </summary>
        float currentFOV = -1.0f;
        float currentLensShift = -1.0f;
        float currentRoundedAspectRatio = -1.0f;

        CameraSettingButtonVC fovSlider;

        CameraSwitchVC[] tabVCs = null;

        void Awake()
        {
            gameObject.SetActive(false);
        }
        public void Init(SpaceVC space, Port.Camera cameraContent, UnityEngine.Camera previewCamera)
        {
            this.previewCamera = previewCamera;
            content = cameraContent;

            base.Init(space);
            // The sibling abilities component is required; it gets the same content and the follow
            // transform that its SendTransform uses.
            gameObject.GetComponent<CameraSettingsAbilities>().Init(content.id, cameraContent, followTransform);

            if (settingsPanelTemplates.Length > 0)
            {
                // One slot per panel, filled by CollectTabVCs; without panel templates tabVCs
                // stays null.
                tabVCs = new CameraSwitchVC[settingsPanelTemplates.Length];
                CollectTabVCs();
            }
            // SpawnSettings needs content, set above, and the abilities component initialised,
            // since it calls AddSetting on it.
            SpawnSettings();
        }

        #region Show / Hide
        public void Show(bool open)
        {
            if(open != isOpen)
            {
               gameObject.SetActive(open);
            }
        }
        #endregion Show / Hide

        #region Redering Logic
        public void UpdateContent(Port.CameraSettings settings)
        {
            // A tab index outside the panel range, such as -2, hides every panel.
            if (currentOpenTab != settings.tabI)
            {
                ShowTab(settings.tabI);
            }

            if (currentFOV != settings.FOV)
            {
                currentFOV = settings.FOV;
                // settings.FOV is normalised: with fovMin 30 and fovMax 120, 0.5 gives 75 degrees
                // and the button label shows "75".
                previewCamera.fieldOfView = Mathf.Lerp(fovMin, fovMax, currentFOV);
                settingVCs[WildCamera.Options.FOV].SetValue(currentFOV, previewCamera.fieldOfView.ToString("F0"));
            }

            if (currentLensShift != settings.lensShift)
            {
                currentLensShift = settings.lensShift;
                // Lens shift is applied on the vertical axis only, using the stored value
                // directly, and labelled with two decimals.
                previewCamera.lensShift = new Vector2(0.0f, currentLensShift);
                settingVCs[WildCamera.Options.LENS_SHIFT].SetValue(currentLensShift, previewCamera.lensShift.y.ToString("F2"));
            }

            // Maps the normalised aspect setting to an entry index: with three entries, 0.5 gives
            // floor(1.5) = 1 and 1.0 gives floor(3) = 3, clamped to the last index 2. The texture
            // is rebuilt only when this index changes, while the button receives the raw value.
            float sAR = Mathf.Min(aspectRatios.Length-1,Mathf.FloorToInt(settings.aspectRatio * aspectRatios.Length));
            if (currentRoundedAspectRatio != sAR)
            {
                currentRoundedAspectRatio = sAR;
                AspectRatio ar = aspectRatios[(int)sAR];
                CreateRenderTexture(ar.resolution);
                settingVCs[WildCamera.Options.ASPECT].SetValue(settings.aspectRatio, ar.friendlyName);
            }
        }
        #endregion Render Logic

        #region Texture Management
        private void CreateRenderTexture(Vector2Int resolution)
        {
            // renderSize keeps the entry's full resolution; the texture itself is created at
            // previewSize, half of it.
            renderSize = resolution;
            // Destroy previous render texture, if one exists.
            if (customRenderTexture)
            {
                Destroy(customRenderTexture);
            }

            // The new texture has a 16-bit depth buffer.
            customRenderTexture = new RenderTexture(previewSize.x, previewSize.y, 16);

            previewCamera.targetTexture = customRenderTexture;

            // The aspect comes from the actual texture size, after integer halving. Every preview
            // screen must have an AspectRatioFitter, or the lookup below returns null and the
            // assignment throws.
            float aspectRatio = customRenderTexture.width / (float)customRenderTexture.height;
            foreach (RawImage image in previewScreens)
            {
                image.texture = customRenderTexture;

                AspectRatioFitter arf = image.gameObject.GetComponent<AspectRatioFitter>();
                arf.aspectRatio = aspectRatio;
            }

            previewCamera.targetTexture = customRenderTexture;
        }
        #endregion Texture Management

        #region In-Page Tabs
        bool ValidTabVC(int index)
        {
            return index >= 0 && index < tabVCs.Length && tabVCs[index] != null;
        }

        void ShowTab(int tabI)
        {
            // Every panel is hidden before at most one is shown, so only one tab page is ever
            // active.
            for (int i = 0; i < settingsPanelTemplates.Length; i++)
            {
                settingsPanelTemplates[i].rootT.gameObject.SetActive(false);
            }
            if (tabI >= 0 && tabI < settingsPanelTemplates.Length)
            {
                settingsPanelTemplates[tabI].rootT.gameObject.SetActive(true);
            }
            currentOpenTab = tabI;
        }

        void CollectTabVCs()
        {
            // Only TAB buttons count, and their index must point into tabVCs; the first button
            // found for an index is kept and later ones just log a warning.
            CameraSwitchVC[] cameraSwitches = GetComponentsInChildren<CameraSwitchVC>();
            foreach (CameraSwitchVC vc in cameraSwitches)
            {
                if (vc.buttonType == WildCamera.CameraButtonType.TAB)
                {
                    if (vc.index >= 0 && vc.index < tabVCs.Length)
                    {
                        if (tabVCs[vc.index] == null)
                        {
                            tabVCs[vc.index] = vc;
                        }
                        else
                        {
                            Debug.LogWarning("Multiple CameraSwitchVCs on " + gameObject.name + " index the same panel.");
                        }
                    }
                    else
                    {
                        Debug.LogWarning("CameraSwitchVC on " + vc.gameObject.name + " does not index a settings panel.");
                    }
                }
            }
        }
        #endregion In-Page Tabs

        #region Camera Settings Management 

        private void SpawnSettings()
        {
            CameraSettingsAbilities abilities = gameObject.GetComponent<CameraSettingsAbilities>();
            // currentTemplatedI counts panels and i counts options within a panel, forming ids
            // such as "p1_0" for the first option of the second panel.
            int currentTemplatedI = 0;
            Vector3 templatePosOffset = Vector3.zero;

            foreach (SettingsPanel panel in settingsPanelTemplates)
            {
                for (int i = 0; i < panel.options.Length; i++)
                {
                    SettingsPanelOption panelOption = panel.options[i];

                    // Each button is parented to its panel's root and stacked downward at 0,
                    // -margin, -2*margin and so on, with the offset reset to 0 for the next panel.
                    CameraSettingButtonVC newButton = Instantiate(panelOption.customTemplate != null ? panelOption.customTemplate : settingsButtonTemplate, panel.rootT);
                    newButton.transform.SetLocalTransform(templatePosOffset);

                    newButton.Init(content, space, "p" + currentTemplatedI + "_" + i, panelOption.friendlyName, panelOption.optionType);
                    settingVCs.Add(panelOption.optionType, newButton);

                    templatePosOffset.y -= settingsButtonMargin;

                    // Registering with abilities wires the button's press, release and value
                    // events to the camera content.
                    abilities.AddSetting(newButton);
                }
                templatePosOffset.y = 0.0f;
                currentTemplatedI++;
            }

            // All panels start hidden; UpdateContent later opens the tab named by the settings.
            ShowTab(-2);
        }
        #endregion Camera Settings Management

        #region Camera Actions

        public void Flash()
        {
            // Parents the effect under the first preview screen's parent without keeping world
            // position, so previewScreens needs at least one entry.
            Instantiate(flashEffectTemplate, previewScreens[0].transform.parent, false);
        }
        #endregion Camera Actions

        #region Clean Up
        void OnDestroy()
        {
            // The render texture was created with new, so it is destroyed explicitly here, as
            // CreateRenderTexture does on rebuild.
            if (customRenderTexture)
            {
                Destroy(customRenderTexture);
            }
        }
        #endregion Clean Up 
    }
}
