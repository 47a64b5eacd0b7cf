/*
 * Drives a modal popup's text labels, its optional action button and its radial progress display.
 * Setting the action connects the button once to a handler, and that handler calls whatever action
 * is current at click time. Setting progressChannel moves the progress-report subscription on
 * port.msg from the old channel name to the new one. Each report that arrives then updates the
 * fill and the percent label.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Wild {

public class ModalPopup : WildspaceComponent {
    [Header("References")]
    [SerializeField]
    TMP_Text textComponent;
    [SerializeField]
    TMP_Text subTextComponent;
    [SerializeField]
    Transform progressBarGraphics;
    [SerializeField]
    Transform progressSpinnerGraphics;
    [SerializeField]
    Image radialProgressBar;
    [SerializeField]
    TMP_Text radialProgressBarText;
    [SerializeField]
    Button actionButton;
    [SerializeField]
    TMP_Text actionTextComponent;

    /// <summary>
    /// Ensures the button listener is added only once. Setting the action to null later leaves the
    /// listener in place, and a click then does nothing.
    /// </summary>
    bool registeredOnClick = false;

    System.Action currentAction;


    public string messageText { 
        get { return textComponent.text; }
        set { textComponent.text = value; }
    }

    public string subMessageText {
        get { return subTextComponent.text; }
        set { subTextComponent.text = value; }
    }

    public string actionText { 
        get { return actionTextComponent.text; }
        set { 
            actionTextComponent.text = value;
            // The label is hidden when the text is null or empty.
            actionTextComponent.gameObject.SetActive( !string.IsNullOrEmpty(value) );
        }
    }

    public System.Action action {
        get { return currentAction; }
        set {
            currentAction = value;
            if (value != null && !registeredOnClick) {
                actionButton.onClick.AddListener(OnAction); 
                registeredOnClick = true;
            }
        }
    }

    void OnAction() {
        currentAction?.Invoke();
    }

    string _progressChannel;

    public string progressChannel {
        get { return _progressChannel; }
        set {
            // The previous channel is unsubscribed before the new one is added. Assigning null
            // only unsubscribes and hides the progress bar.
            if (_progressChannel != null)
                port.msg.Remove<Port.ProgressReport>(_progressChannel, OnProgressReport);
            if (value != null) {
                port.msg.Add<Port.ProgressReport>(value, OnProgressReport);
            }
            _progressChannel = value;
            progressBarGraphics.gameObject.SetActive(value != null);
        }
    }

    void OnProgressReport( Port.ProgressReport report ) {
        if (radialProgressBar) {
            radialProgressBar.fillAmount = report.amount;
            // Truncates the fill to a whole percent. For example, a fill of 0.456 gives 45.6,
            // which floors to 45 and is shown as "45%".
            int percent = Mathf.Clamp(Mathf.FloorToInt( (radialProgressBar.fillAmount / 1f) * 100 ), 0, 100);
        
            if (radialProgressBarText) {
                radialProgressBarText.text = percent + "%";
            }
        }
    }

    /// <summary>
    /// Sets the bar and its label back to zero without changing the channel subscription.
    /// </summary>
    public void ResetProgress() {
        if (radialProgressBar) {
            radialProgressBar.fillAmount = 0;
            if (radialProgressBarText) {
                radialProgressBarText.text = "0%";
            }
        }
    }


}

}
