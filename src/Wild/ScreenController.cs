/*
 * Shows the error screen when the connection monitor reports Error and hides it on Ok, announcing
 * each change on the "ws_ErrDisp" channel. It also initializes the screen UI with itself at Start.
 */
using UnityEngine;
using Port;
using Jalvofen;
namespace Wild {
public class ScreenController : WildspaceComponent {
    public ScreenUI ui;
    public GameObject errorScreen;

    public WebScreen webScreen => ui.webScreen;

    void Awake() {
        ConnectionMonitor views = Singleton<WildspaceController>.Instance.connectionMonitor;
        Singleton<WildspaceController>.Instance.connectionMonitor.OnConnectionStatusChanged += OnConnectionStatusChange;
        // Applies the current status at once, so an error that already exists at Awake is shown
        // without waiting for a change.
        OnConnectionStatusChange(views.status);
    }

    void Start() {
        ui.Init(this);
    }

    /// <summary>
    /// Unsubscribes so the monitor does not call back into a destroyed component.
    /// </summary>
    void OnDestroy() {
        Singleton<WildspaceController>.Instance.connectionMonitor.OnConnectionStatusChanged -= OnConnectionStatusChange;
    }

    void ShowConnectionError() {
        errorScreen.SetActive(true);
        port.msg.Send<bool>("ws_ErrDisp", true);
    }

    /// <summary>
    /// Sends false only if the error screen was showing, so repeated Ok reports produce no extra
    /// messages. Statuses other than Error and Ok leave the screen as it is.
    /// </summary>
    void HideConnectionError() {
        if (errorScreen.activeSelf) {
            errorScreen.SetActive(false);
            port.msg.Send<bool>("ws_ErrDisp", false);
        }
    }
    void OnConnectionStatusChange(ConnectionMonitor.ConnectionStatus status) {
        if (status == ConnectionMonitor.ConnectionStatus.Error) {
            ShowConnectionError();
        } else if (status == ConnectionMonitor.ConnectionStatus.Ok) {
            HideConnectionError();
        }
    }


}
}
