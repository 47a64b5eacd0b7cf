/*
 * A Toggle that, while enabled, reports its integer value through onRadioSelection each time it is
 * switched on; switching off raises nothing.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Wild.Unity {
  public class RadioToggle : Toggle {
    [Serializable]
    public class RadioToggleEvent : UnityEvent<int> {
    }
    public int value;
    public RadioToggleEvent onRadioSelection;

    protected override void OnEnable() {
      base.OnEnable();
      onValueChanged.AddListener(OnToggleEvent);
    }
    protected override void OnDisable() {
      // Removing the listener here pairs with the add in OnEnable, so repeated enables don't
      // register duplicate listeners.
      onValueChanged.RemoveListener(OnToggleEvent);
      base.OnDisable();
    }

    private void OnToggleEvent(bool enabled) {
      if (enabled) {
        onRadioSelection.Invoke(value);
      }
    }
  }
}
