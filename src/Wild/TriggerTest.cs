using UnityEngine;

namespace Wild
{
  public class TriggerTest : WildspaceComponent
  {

    // Fire on copy trigger enter, fire on trigger stay, fire on copy exit, output the same states to the log

    private bool inTrigger;
    private bool triggeredThisFrame;
    void OnTriggerEnter(Collider other)
    {
      // Unity still delivers trigger callbacks to a disabled component, so each handler checks
      // enabled.
      if (!enabled)
        return;

      Debug.Log("ENTER: " + other.name);
      CheckFrame();
    }

    // There are cases where the OnTriggerEnter happens more than once so this is used as a failsafe.
    void OnTriggerStay(Collider other)
    {
      if (!enabled)
        return;

      // inTrigger is shared by all colliders, so only the first stay after an exit is logged.
      if (!inTrigger)
      {
        Debug.Log("STAY: " + other.name);
        CheckFrame();
      }

      inTrigger = true;
    }

    void OnTriggerExit(Collider other)
    {
      if (!enabled)
        return;

      Debug.Log("EXIT: " + other.name);
      inTrigger = false;
      CheckFrame();
    }

    void CheckFrame()
    {
      // The flag is cleared only in LateUpdate, so a second event in the same frame is reported
      // here.
      if (triggeredThisFrame)
      {
        Debug.Log("Multiple Events in 1 frame");
      }
      triggeredThisFrame = true;
    }

    void LateUpdate()
    {
      if (triggeredThisFrame)
      {
        Debug.Log("EndOfFrame");
      }
      triggeredThisFrame = false;
    }
  }
}
