/*
 * Runs the AR variant of the navigation bar. It shows the calibration, edit or run panel for the
 * current AR mode, displays the AR scale as text, and turns slider and laser-button input into
 * port messages. Init applies Calibrate mode and scale 1, then subscribes to the scale, mode,
 * touch and presentation messages that OnDestroy removes. In Calibrate mode the screen hides
 * itself (AFK) after a tap outside the UI or after afkTimeInSeconds with no reset, and other
 * touches bring it back.
 */
using Jalvofen;
using Port;
using TMPro;
using UnityEngine;
using Color = UnityEngine.Color;
using UnityEngine.UI;

namespace Wild {
public class NavBarScreenAR: NavBarScreenBase
{
    [Header("AR References")]
    
    [Tooltip("Reference to button that starts edit mode")] public Button editButton;
    public Button laserPointerButton;
    public GameObject calibrationMode;
    public GameObject editMode;

    public TextMeshProUGUI sizeTxt;
    public TextMeshProUGUI instructionsTxt;

    public GameObject pushTalkBtn;
    public GameObject pushTalkBtnPressed;

    public CenterSlider verticalSlider;
    public float verticalSpeed = 0.2f;

    private ARMode mode = ARMode.Calibrate;

    /// <summary>
    /// Seconds without a reset in Calibrate mode before Update hides the screen.
    /// </summary>
    private float afkTimeInSeconds = 6.0f;
    private float lastTouchTime;

    private bool isAFK;
    
    public override void Init(ScreenUI screen)
    {
        base.Init(screen);
        OnARModeChange(ARMode.Calibrate);
        OnARScale(1f);
        verticalSlider.onValueManuallyChanged += OnSliderChanged;

        port.msg.Add<float>("ws_Ar_Scale", OnARScale);
        port.msg.Add<ARMode>("ws_Ar_Mode", OnARModeChange);
        port.msg.Add<GenericTouchInput>("ws_inputT_" + 1, OnTouchInput);
        port.msg.Add<bool>("ws_PresentationActive", OnPresentationActive);
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        
        port.msg.Remove<float>("ws_Ar_Scale", OnARScale);
        port.msg.Remove<ARMode>("ws_Ar_Mode", OnARModeChange);
        port.msg.Remove<GenericTouchInput>("ws_inputT_" + 1, OnTouchInput);
        port.msg.Remove<bool>("ws_PresentationActive", OnPresentationActive);
    }

    private void OnPresentationActive(bool active) {
        // Edit mode cannot be entered while a presentation is running.
        editButton.interactable = !active;
    }

    public override void OnScreenUIResize(RectTransform screenUIRectTransform) {
        base.OnScreenUIResize(screenUIRectTransform);
        // Instructions are shown only when the screen UI is wider than 1400 units.
        instructionsTxt.gameObject.SetActive(screenUIRectTransform.rect.width > 1400f);
    }

    public void CalibrateMode()
    {
        // The panels are switched in OnARModeChange, which Init registers under this same message
        // name.
        port.msg.Send("ws_Ar_Mode", ARMode.Calibrate);
    }

    public void EditMode()
    {
        port.msg.Send("ws_Ar_Mode", ARMode.Edit);
    }

    public void RunMode()
    {
        port.msg.Send("ws_Ar_Mode", ARMode.Run);
    }

    public void ToggleLaser()
    {
        // Laser state is read from the button's own normal color: green means on, so a click turns
        // it off, and any other color turns it on.
        bool turnLaserOn = laserPointerButton.colors.normalColor != WildColor.GREEN;

        ColorBlock block = laserPointerButton.colors;
        block.normalColor = turnLaserOn ? WildColor.GREEN : new Color(0.0f, 0.0f, 0.0f, 0.0f);

        // Off uses a fully transparent normal color and black at 0.2 alpha for the highlighted and
        // pressed colors.
        block.highlightedColor = block.pressedColor = (turnLaserOn) ? WildColor.GREEN :new Color(0.0f, 0.0f, 0.0f, 0.2f);
        laserPointerButton.colors = block;

        port.msg.Send("ws_LaserToggle", turnLaserOn);
    }

    public void OnSliderChanged(object sender, float value)
    {
        // Recenters the value around 0.5 and scales it: 0.8 with verticalSpeed 0.2 gives (0.8 −
        // 0.5) × 0.2 = 0.06, and 0.2 gives −0.06.
        value = (value - 0.5f) * verticalSpeed;
        port.msg.Send("ws_pm_", new UnityEngine.Vector3(0, value, 0));
    }

    void OnARScale(float scale)
    {
        // F0 rounds to a whole number, so a scale of 24.6 shows as 1:25.
        sizeTxt.text = "1:" + scale.ToString("F0");
    }

    void OnARModeChange(ARMode m)
    {
        mode = m;
        ResetAFK();
        screenView.gameObject.SetActive(m == ARMode.Run);
        calibrationMode.SetActive(m == ARMode.Calibrate);
        editMode.SetActive(m == ARMode.Edit);
        if (m == ARMode.Calibrate)
        {
            ResetAFK();
        }
    }

    protected override void OnPushTalkSetting(bool pttEnabled) {
        ShowPushTalkButton(pttEnabled);
        base.OnPushTalkSetting(pttEnabled);
    }
    
    private void ShowPushTalkButton(bool show)
    {
        if (pushTalkBtn != null)
        {
            pushTalkBtn.SetActive(show);
        }
    }

    public override void OnPushTalkButtonDown()
    {
        pushTalkBtnPressed.SetActive(true);
        base.OnPushTalkButtonDown();
    }

    public override void OnPushTalkButtonUp()
    {
        pushTalkBtnPressed.SetActive(false);
        base.OnPushTalkButtonUp();
    }

    public void OnTouchInput(GenericTouchInput e) {
        // Touches are ignored while the main menu overlays the screen and in any mode other than
        // Calibrate.
        if (ScreenUI.mainMenuOverlayed) return;
        
        if (mode == ARMode.Calibrate)
        {
            // A tap on the scene hides the screen; any other gesture, a tap over UI, or any touch
            // while hidden restores it and restarts the idle timer.
            if (!isAFK && e.gestureType == TouchGesture.Tap && !e.TouchOverUI())
            {
                GoAFK();
            }
            else
            {
                ResetAFK();
            }
        }
    }

    void ResetAFK()
    {
        lastTouchTime = Time.time;
        if (!isAFK) return;
        isAFK = false;
        SetScreenActive(true);
        
    }

    void GoAFK()
    {
        if (isAFK) return;
        isAFK = true;
        SetScreenActive(false);
    }

    protected void Update() {
        // Idle timeout: hides the screen once afkTimeInSeconds pass without a reset, except while
        // the main menu overlays the screen or settings are open.
        if (!ScreenUI.mainMenuOverlayed &&
            mode == ARMode.Calibrate &&
            !isAFK &&
            Time.time - lastTouchTime > afkTimeInSeconds &&
            !settingsOn.activeSelf) {
            GoAFK();
        }
    }

    protected override void SetScreenActive(bool active) {
        bool savedPTTSetting = PlayerController.GetSavedPushTalkSetting(port.userid);
        // When hiding with push-to-talk saved as on, the button moves out to this object's parent
        // so deactivating this object does not hide it; otherwise it goes back under screenView.
        if (!active & savedPTTSetting) {
            pushTalkBtn.transform.SetParent(transform.parent);
        }else {
            pushTalkBtn.transform.SetParent(screenView);
        }

        base.SetScreenActive(active);
    }
}
}
