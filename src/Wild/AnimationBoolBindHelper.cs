using UnityEngine;

/// <summary>
/// Helper script that bind bool value to an animization, therefore replace bool value with animation
/// Boolean Animation must follow the following guideline:
///     1. has 1 OnBoolTrue Animation           -- default name Enable
///     2. has 1 OnBoolFalse Animation          -- defualt name Disable
/// </summary>
namespace Wild
{
    internal class AnimationBoolBindHelper : MonoBehaviour
    {
        // References --

        // These should probably be implemented as a Property
        [SerializeField, Header("Prefab References")]
        private Animator animator;

        //Bool Parameters --

        // These should probably be implemented as a Property
        [SerializeField, Header("Bool Trigger Properties")]
        private string OnBoolTrueTrigger = "Enable";
        [SerializeField]
        private string OnBoolFalseTrigger = "Disable";
        [SerializeField]
        private bool Flip;
        private bool currentBoolValue = false;
        private bool lastBoolValue = false;

        private void OnEnable()
        {
            // OnEnable replays a value bound while the object was inactive, because lastBoolValue
            // only advances while active.
            TriggerBoolAnimation(currentBoolValue);
        }

        /// <summary>
        /// Bind Bool Trueness to Animation
        /// </summary>
        /// <param name="value"> Bool Value: True or False</param>
        public void BindBoolAnimation(bool value)
        {
            currentBoolValue = value;
            TriggerBoolAnimation(value);
        }

        /// <summary>
        /// Determine which bool animation need to play according to Bool Value
        /// </summary>
        /// <param name="value"></param>
        private void TriggerBoolAnimation(bool value)
        {
            // Skips when the value has not changed since the last played trigger. Both fields
            // start false, so binding false before any true fires no trigger.
            if (lastBoolValue == currentBoolValue)
            {
                return;
            }

            // While inactive, no trigger is set and lastBoolValue is left unchanged, so the
            // pending value plays on OnEnable.
            if (gameObject.activeInHierarchy)
            {
                bool boolValue = currentBoolValue;
                if (Flip)
                {
                    boolValue = !currentBoolValue;
                }
                if (boolValue == true)
                {
                    // Clears any pending copy of this trigger before setting it again.
                    animator.ResetTrigger(OnBoolTrueTrigger);
                    animator.SetTrigger(OnBoolTrueTrigger);
                }
                else
                {
                    animator.ResetTrigger(OnBoolFalseTrigger);
                    animator.SetTrigger(OnBoolFalseTrigger);
                }
                // Stores the unflipped value, so Flip changes which trigger fires but not the
                // change check.
                lastBoolValue = currentBoolValue;
            }
        }
    }
}
