/*
 * Sets cameraAbilities.fovGesture while a trigger controller is inside this ability's trigger and
 * clears it when the controller leaves.
 */
using Port;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;

namespace Wild
{
  public class FovGestureAbility : Ability
  {
    public CameraAbilities cameraAbilities;

    public override void OnTriggerCtrlEnter(TriggerController trigger)
    {
      cameraAbilities.fovGesture = true;
    }

    public override void OnTriggerCtrlExit(TriggerController trigger)
    {
      cameraAbilities.fovGesture = false;
    }
  }
}
