/*
 * Chooses and starts an XR runtime during Unity startup. AfterAssembliesLoaded runs before
 * BeforeSplashScreen, so the loader kept in the first step is started in the second; initialized
 * is true only while a loader is kept.
 */
using Port;
using UnityEngine;
using UnityEngine.XR.Management;

namespace Wild
{
    internal static class XRInit
    {
        private static XRLoader initLoader;
        public static bool initialized => initLoader != null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void AttemptInitializeXRSDKOnLoad()
        {
            Debug.Log($"AttemptInitializeXRSDKOnLoad:\n  SystemInfo.deviceModel: {SystemInfo.deviceModel}");

            var manager = XRGeneralSettings.Instance?.Manager;
            if (!manager)
            {
                Debug.Log("No XRManagerSettings, skipping XR Initialization");
                return;
            }

            // Initialize the Meta Quest SDK if it is on the device
            var loader = manager.loaders.Find(loader => loader is global::Unity.XR.Oculus.OculusLoader);
            if (loader && loader.Initialize())
            {
                initLoader = loader;
                return;
            }

            // Initialize the SteamVR SDK if it is on the device
            loader = manager.loaders.Find(loader => loader is global::Unity.XR.OpenVR.OpenVRLoader);
            if (loader && loader.Initialize())
            {
                initLoader = loader;
                return;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        static void AttemptStartXRSDKOnBeforeSplashScreen()
        {
            // A loader that fails to start is dropped, so initialized becomes false.
            if (initLoader && !initLoader.Start())
            {
                Debug.LogError($"{initLoader.name} statup failed\n");
                initLoader = null;
            }
        }
    }
}
