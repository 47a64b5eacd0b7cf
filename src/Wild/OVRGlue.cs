/*
 * Passes the Oculus audio output id to WildAudioWrapper as a hint, at Awake and on each change,
 * and unsubscribes on destroy.
 */
using UnityEngine;
using Wild.Audio;

namespace Wild
{
  class OVRGlue: MonoBehaviour
  {
    void Awake()
    {
      OVRManager.AudioOutChanged += OnAudioOutChanged;
      OnAudioOutChanged();
    }

    void OnAudioOutChanged() { WildAudioWrapper.SetOutputDeviceHint(OVRManager.audioOutId); }

    void OnDestroy() { OVRManager.AudioOutChanged -= OnAudioOutChanged; }
  }
}
