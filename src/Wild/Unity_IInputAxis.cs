/*
 * Exposes Unity's legacy Input manager through IInputButton and IInputAxis, reading the named
 * button or axis on every property access; NullInputAxis always reports 0.
 */
using UnityEngine;

namespace Wild {
  public struct UnityInputButton : IInputButton {
    private string buttonName;

    public UnityInputButton(string buttonName) {
      this.buttonName = buttonName;
    }

    public bool Pressed => UnityEngine.Input.GetButton(buttonName);
    public bool Down => UnityEngine.Input.GetButtonDown(buttonName);
    public bool Up => UnityEngine.Input.GetButtonUp(buttonName);
  }

  public struct UnityInputAxis : IInputAxis {
    private string axisName;
    public float Value => UnityEngine.Input.GetAxis(axisName);

    public UnityInputAxis(string axisName) {
      this.axisName = axisName;
    }
  }

  public struct NullInputAxis : IInputAxis {
    public float Value => 0;
  }

}
