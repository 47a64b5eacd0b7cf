// Stand-in for Unity's ARKit plug-in (UnityEngine.XR.iOS): the session interface with its frame and
// tracking events, the camera frame data, the plane-anchor manager, ambient light and plane prefab
// helper. There is no AR session here, so no frame or tracking change is ever reported.
using System;
using UnityEngine;

namespace UnityEngine.XR.iOS
{
    public enum ARTrackingState { ARTrackingStateNotAvailable, ARTrackingStateLimited, ARTrackingStateNormal }

    public class ARPointCloud
    {
        public Vector3[] Points { get; } = Array.Empty<Vector3>();
    }

    public struct UnityARCamera
    {
        public ARTrackingState trackingState;
        public ARPointCloud pointCloud;
    }

    public class UnityARSessionNativeInterface
    {
        public delegate void ARFrameUpdate(UnityARCamera camera);
        public delegate void ARSessionTrackingChanged(UnityARCamera camera);
        public static event ARFrameUpdate ARFrameUpdatedEvent;
        public static event ARSessionTrackingChanged ARSessionTrackingChangedEvent;

        static readonly UnityARSessionNativeInterface session = new UnityARSessionNativeInterface();
        public static UnityARSessionNativeInterface GetARSessionNativeInterface() => session;
    }

    public class UnityARAnchorManager
    {
        public void Destroy() { }
    }

    public class UnityARAmbient : MonoBehaviour { }

    public static class UnityARUtility
    {
        static GameObject planePrefab;
        public static void InitializePlanePrefab(GameObject go) => planePrefab = go;
    }
}
