// Stand-in for Oculus Integration's OVRManager: the audio-output notice. No headset is attached, so the
// output never changes and there is no headset audio device id.
using System;

public class OVRManager : UnityEngine.MonoBehaviour
{
    public static event Action AudioOutChanged;
    public static string audioOutId => null;
}
