// Stand-in for the Igloo Toolkit's camera rig (IglooCameraCreator, IglooCamera), used when WILD_IGLOO is
// set. The creator makes the rig when it starts: one IglooCamera following followTransform, which then
// makes its Unity cameras (one per projector view, with URP's per-camera data as the toolkit sets them up in a URP
// project) and reports them. Projection warping is rendering.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class IglooCameraCreator : MonoBehaviour
{
    public Transform followTransform;
    public int cameraCount = 4;
    public event Action<IglooCamera> OnNewCamera;
    IglooCamera created;

    void Start()
    {
        if (created) return;
        var go = new GameObject("IglooCamera");
        created = go.AddComponent<IglooCamera>();
        created.Setup(cameraCount);
        OnNewCamera?.Invoke(created);
    }

    void LateUpdate()
    {
        if (created && followTransform) created.transform.SetPositionAndRotation(followTransform.position, followTransform.rotation);
    }

    public void DestroyCamera()
    {
        if (created) Destroy(created.gameObject);
        created = null;
    }
}

public class IglooCamera : MonoBehaviour
{
    readonly List<Camera> cameras = new List<Camera>();
    int count;
    public event Action<IglooCamera> OnCamerasCreated;

    internal void Setup(int cameraCount) => count = cameraCount;

    // the views are made on the rig's first frame, after its owner had the chance to listen
    void Start()
    {
        for (var i = 0; i < count; i++)
        {
            var go = new GameObject("IglooView" + i);
            go.transform.SetParent(transform, false);
            go.transform.localRotation = Quaternion.Euler(0f, 360f / count * i, 0f);
            var cam = go.AddComponent<Camera>();
            cam.fieldOfView = 360f / count;
            go.AddComponent<UniversalAdditionalCameraData>();
            cameras.Add(cam);
        }
        OnCamerasCreated?.Invoke(this);
    }

    public void ForEachUnityCamera(Action<Camera> action)
    {
        foreach (var cam in cameras.ToArray()) if (cam) action(cam);
    }

    public void SetCullingMask(int mask) => ForEachUnityCamera(cam => cam.cullingMask = mask);
}
