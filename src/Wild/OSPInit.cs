using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Wild
{
  static class OSPInit
  {
    const int voiceLimit = 64;

#if UNITY_ANDROID && !UNITY_EDITOR
		const string strONSPS = "AudioPluginOculusSpatializer";
#elif UNITY_CLOUD_BUILD
		const string strONSPS = "AudioPluginOculusSpatializer";
#else
		const string strONSPS = "AudioPluginOculusSpatializer";
#endif

    [DllImport(strONSPS)]
    private static extern void ONSP_GetVersion(ref int Major, ref int Minor, ref int Patch);
    [DllImport(strONSPS)]
    private static extern int OSP_SetGlobalVoiceLimit(int VoiceLimit);


    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void OnBeforeSceneLoadRuntimeMethod()
    {
      int Major = 0;
      int Minor = 0;
      int Patch = 0;
      ONSP_GetVersion(ref Major, ref Minor, ref Patch);
      Debug.Log(String.Format("Loaded oculus audio spatializer {0}.{1}.{2}", Major, Minor, Patch));
      OSP_SetGlobalVoiceLimit(voiceLimit);
    }
  }

}
