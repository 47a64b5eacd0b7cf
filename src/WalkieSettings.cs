using UnityEngine;
using Wild.Voice;

// Voice chat settings, one per scene (made on first use when the scene has none)
public class WalkieSettings : MonoBehaviour
{
    private static WalkieSettings _instance;

    public static WalkieSettings Instance
    {
        get
        {
            // A destroyed settings object compares equal to null, so it is looked up again or
            // recreated rather than returned.
            if (_instance == null)
            {
                _instance = FindObjectOfType<WalkieSettings>();
                if (_instance == null)
                {
                    // No settings object in the scene: a new one gets the field defaults below.
                    _instance = new GameObject("WalkieSettings").AddComponent<WalkieSettings>();
                }
            }
            return _instance;
        }
    }

    // Outgoing stream
    public int OptimalSamplingRate = 24000;         // Hz
    public FrameDuration FrameDuration = FrameDuration.Frame20ms;
    public int Bitrate = 30000;                     // bps, announced in VoiceInfo
    public bool VoiceDetection = false;
    public float VoiceDetectionThreshold = 0.01f;

    // Incoming stream
    public int PlayDelayMs = 200;

    // Debugging
    public bool DebugInfo = false;
    public bool DebugEchoMode = false;              // hear your own voice
    public int DebugLostPercent = 0;                // drop received frames
}
