/*
 * Notification entry that stores its message and type, then, if active, grows its vertical scale
 * from zero to one over 0.08 seconds.
 */
using System.Collections;
using TMPro;
using UnityEngine;

namespace Wild
{
  internal class HudNotification : MonoBehaviour
  {
    const float ANIMATION_TIME_SECONDS = 0.08f;
    [System.NonSerialized]
    public PersonNotificationType notificationType;
    [SerializeField] TextMeshProUGUI textMesh;

    public void Init(string message, PersonNotificationType type)
    {
      textMesh.text = message;
      notificationType = type;

      if (isActiveAndEnabled)
      {
        StartCoroutine(AnimateIn(ANIMATION_TIME_SECONDS));
      }
    }

    IEnumerator AnimateIn(float duration)
    {
      float startTime = Time.time;
      float dt = 0.0f;
      while (dt < duration)
      {
        // Y scale is elapsed time over duration; for example, 0.04 s of 0.08 s gives 0.5. The text
        // object is activated only after the loop sets full scale.
        transform.localScale = new Vector3(1f, dt / duration, 1f);
        yield return null;
        dt = Time.time - startTime;
      }
      transform.localScale = Vector3.one;

      textMesh.gameObject.SetActive(true);
    }
  }
}
