/*
 * Presents a shared camera object in a space. It takes photos on "ws_TakePhoto", flashes its
 * preview on "ws_PhotoEffect" crowd notices, and reports its pose and participants to the
 * viewpoint manager. Its preview screen follows a four-state machine driven by grab state and
 * presenter preview: UpdatePreviewState picks a target state, and TransitionToPreviewState creates
 * or frees the render texture and material, starts or stops the realtime render coroutine and
 * schedules a delayed close. Coroutines run on the WildspaceController singleton, and
 * RenderManager is switched to snapshot quality only around a photo render.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Port;
using UnityEngine;
using Camera = UnityEngine.Camera;
using Material = UnityEngine.Material;
using UnityEngine.Serialization;
using WildMath;

namespace Wild
{
 
  public class CameraVC : SpaceObjectVC, IViewpointData
  {
    private Content3d deleteMe;
    public override Content3d content { get => deleteMe; protected set => deleteMe = value; }
    public override SpaceObject.Type contentType => SpaceObject.Type.CAMERA;

    // Visibility control
    protected override Wildspace.VisibilityClass visibilityClass => Wildspace.VisibilityClass.Frames;
    protected override string visibilityClassLayerId => "_cameras_";
    protected override string visibilityClassLayerName => "frames";

    [Header("References")] [SerializeField]
    Camera previewCamera;

    [SerializeField] private BoxCollider boxCollider;
    [SerializeField] RenderManager renderManager;
    [SerializeField] ViewpointParticipantsVC viewpointParticipants;
    [SerializeField] GameObject[] previewScreens;
    [SerializeField] Shader previewShader;
    public GameObject SnapshotButton;

    CameraRender render = null;
    RenderTexture renderTexture = null;
    Material previewMaterial = null;
    /// <summary>
    /// The preview aspect is forced to 16:9 (about 1.78) even though the preview texture is square.
    /// </summary>
    const float previewAspect = 1920f / 1080f;
    Ref thumbnailRef;
    Coroutine timedCloseRoutine = null;
    Coroutine realtimeRenderRoutine = null;

    /// <summary>
    /// Stopping keeps the screen visible while TimedClose counts down to Stopped.
    /// </summary>
    private enum PreviewState
    {
      Stopped, // No render target, no preview screen
      Stopping, // Waiting to close
      Ready, // Targets exist, but no render update, preview screen on
      Running // Targets exist, rendering in realtime, preview screen on
    }

    PreviewState previewState = PreviewState.Stopped;
    /// <summary>
    /// Mirrors IViewpointData.PresenterPreviewEnabled. Its setter changes this field only after
    /// UpdatePreviewState has read the old value.
    /// </summary>
    bool presenterPreviewEnabled;

    const float dragPreviewFPS = 30f;

    const float flashLength = 0.25f;
    /// <summary>
    /// Flash strength is set to 1 on a new flash and decays to 0 in UpdateFlash. A value above 0
    /// means the decay coroutine is running.
    /// </summary>
    float flash = 0;

    bool hiddenFromSelf;
    event Action viewpointUpdatedEvent;

    TransformSerializer photoSpawn = new TransformSerializer();

    /// <summary>
    /// Photos render at renderSize, while the live preview uses the smaller previewSize texture.
    /// </summary>
    Vector2Int renderSize = new Vector2Int(1280, 720);
    Vector2Int previewSize = new Vector2Int(512, 512);

    public override void Init(
      SpaceVC space,
      Content3d content,
      Content3dUpdate update,
      Content3d link3d,
      InitParams initParams = null)
    {
      _rigid = GetComponent<Rigidbody>();
      targetTransform = transform;
      render = gameObject.AddComponent<CameraRender>();
      renderManager.Init(space, this);
      base.Init(space, content, update, link3d);
      foreach (Collider col in GetComponentsInChildren<Collider>())
      {
        col.enabled = false;
        col.enabled = true;
      }
      // Inactive switches are included, so hidden setting switches are initialised too.
      CameraSwitchVC[] switches = gameObject.GetComponentsInChildren<CameraSwitchVC>(true);
      foreach (CameraSwitchVC s in switches)
      {
        s.Init(content, space);
      }

      // Don't see the data_ categories
      previewCamera.cullingMask =
        2 | LayerMask.GetMask(LayerMask.LayerToName(gameObject.layer));

      // The preview camera stays disabled, so it renders only through explicit Render calls or
      // RealtimePreview.
      previewCamera.enabled = false;
      ShowPreviewScreen(false);
      SnapshotButton.SetActive(false);
      port.msg.Add<string>("ws_TakePhoto", TakePhoto);
      port.msg.Add<CrowdNotified>("_crowdnotified", OnCrowdMessage);
      space.viewpointManager?.RegisterViewpoint(this);

      RequestThumbnail();
  
    }

    /// <summary>
    /// Requests a viewpoint thumbnail only when the content has no "thumbnail" ref and the
    /// self-level lock keyed by the content id is not held as a peer. If the current space is not a
    /// WorkspaceController, nothing is requested.
    /// </summary>
    void RequestThumbnail()
    {
      var old = content?.FindRef("thumbnail");
      if (old != null)
      {
        return;
      }

      var stampLock = port.GenericLock(content.id + "ylazythumbgen", LockLevel.self);
      if (stampLock.isPeer)
      {
        return;
      }
      
      var ws = Jalvofen.Singleton<WildspaceController>.Instance?.playerController?.room?.space as WorkspaceController;
      if (ws)
      {
        ws.RequestViewpointThumbnailUpdate(content.id);
      }
    }

    public override void OnDelete()
    {
      space.viewpointManager?.UnregisterViewpoint(this);
      base.OnDelete();
    }

    protected override void OnDestroy()
    {
      port.msg.Remove<string>("ws_TakePhoto", TakePhoto);
      port.msg.Remove<CrowdNotified>("_crowdnotified", OnCrowdMessage);
      TransitionToPreviewState(PreviewState.Stopped);
      base.OnDestroy();
    }

    public override void GrabStateChange(GrabbableView.State state, GrabToolVC grabToolVC)
    {
      // The preview state is updated before the base handler runs. UpdatePreviewState reads both
      // the incoming state and currentGrabState.
      UpdatePreviewState(presenterPreviewEnabled, state);
      base.GrabStateChange(state, grabToolVC);
    }

    public void ShowCameraSettings(bool value)
    {
      SnapshotButton.SetActive(value);
    }

    public float GetCurrentFOV()
    {
      return previewCamera.fieldOfView;
    }

    public override Bounds GetBounds()
    {
      return boxCollider.bounds;
    }

    protected override Bounds ComputeLocalBounds()
    {
      // Maps the collider's local box into this transform's space, so a collider on a scaled or
      // offset child yields bounds in root-local units.
      return (transform.worldToLocalMatrix * boxCollider.transform.localToWorldMatrix).TransformBounds(new Bounds(boxCollider.center, boxCollider.size));
    }

    protected override void UpdateContent(Content co, ContentUpdate update)
    {
      base.UpdateContent(co, update);
      // Any position, rotation or scale change invalidates cached bounds. Once the flag is false,
      // it is not set back to true here.
      if (boundsValid)
      {
        if (update is Content3dUpdate trans)
          boundsValid = !(trans.position.isSet || trans.rotation.isSet || trans.scale.isSet);
      }

      // A new thumbnail ref is cached for ThumbnailAssetId, and the viewpoint manager is told to
      // refresh.
      var thumb = update.FindRefByTag("thumbnail");
      if (thumb != null)
      {
        thumbnailRef = thumb;
        space.viewpointManager?.SignalUpdate();
      }

      if (update is CameraUpdate camUp)
      {
        if (camUp.settings.isSet)
        {
          var cachedFov = previewCamera.fieldOfView;
          // The decoded FOV is applied only when it differs; for example, a stored 0.5 becomes
          // 47.5 degrees.
          var newFov = DecodeContentFOV(camUp.settings.value.FOV);
          if (newFov != cachedFov)
          {
            previewCamera.fieldOfView = newFov;
          }
        }
      }
    }

    void OnCrowdMessage(CrowdNotified notice)
    {
      var topic = notice.Topic;
      // Notices are matched both on topic and on carrying this camera's id as the message.
      if (topic == "ws_PhotoEffect" && notice.Message == id)
      {
        Flash();
      }
    }

    /// <summary>
    /// Writes flash into the material's _Flash float each frame and lowers it by deltaTime/length.
    /// With length 0.25 at 60 fps, each frame removes about 0.067, so a full flash fades in about
    /// 15 frames. The loop ends early if the material is gone, and flash always ends at 0.
    /// </summary>
    IEnumerator UpdateFlash(float length)
    {
      while (previewMaterial && flash > 0)
      {
        previewMaterial.SetFloat("_Flash", flash);
        yield return null;
        flash -= Time.deltaTime / length;
      }

      if (previewMaterial)
      {
        previewMaterial.SetFloat("_Flash", 0);
      }

      flash = 0;
      yield break;
    }

    void Flash()
    {
      // A coroutine starts only when no flash is active; otherwise, resetting flash to 1 restarts
      // the running fade.
      var was = flash;
      flash = 1;
      if (was <= 0)
      {
        Jalvofen.Singleton<WildspaceController>.Instance.StartCoroutine(UpdateFlash(flashLength));
      }
    }

    /// <summary>
    /// Acts only for this camera's id. It turns on the images visibility node, then places the
    /// photo at half the camera's x scale, slightly below and in front of the camera origin and
    /// rotated 180 degrees about Y, expressed in space.viewT coordinates.
    /// </summary>
    void TakePhoto(string targetContentId)
    {
      if (id != targetContentId) return;
      port.msg.Send<Trail, bool>("ws_Vis_Set_" + space.id, Wildspace.VisibilityNodes.images, true);
      photoSpawn.scale = Vector3.one * (transform.localScale.x * .5f);
      photoSpawn.position = space.viewT.InverseTransformPoint(transform.TransformPoint(new Vector3(0, -0.145f, 0.005f)));
      photoSpawn.rotation = space.viewT.InverseTransformRotation(transform.TransformRotation(Quaternion.Euler(0, 180, 0)));

      // Quality is switched to Snapshot only around render.Render and set back to Preview straight
      // after.
      renderManager.SetRenderQuality(RenderManager.RenderQuality.Snapshot);
      render.Render(space.id, photoSpawn, previewCamera, renderSize, id);
      renderManager.SetRenderQuality(RenderManager.RenderQuality.Preview);
      Flash();
    }

    /// <summary>
    /// Hidden while the local participant is registered on this camera or while its layer is
    /// hidden.
    /// </summary>
    private bool ShouldBeVisible => !hiddenFromSelf && layerIsVisible;

    void UpdateVisibility()
    {
      gameObject.SetActive(ShouldBeVisible);
    }

    protected override void LayerVisibilityUpdated(bool value)
    {
      UpdateVisibility();
    }

    #region IViewpointData members

    /// <summary>
    /// Viewpoint pose is given in space.viewT local space. Scale is the camera's world x scale
    /// divided by the view's; for example, 2 over 0.5 gives 4.
    /// </summary>
    string IViewpointData.Id => hierarchyContent.id;

    Vector3 IViewpointData.Position => space.viewT.InverseTransformPoint(previewCamera.transform.position);

    Quaternion IViewpointData.Rotation => space.viewT.InverseTransformRotation(previewCamera.transform.rotation);

    float IViewpointData.Scale => previewCamera.transform.lossyScale.x / space.viewT.lossyScale.x;

    float IViewpointData.FOV => previewCamera.fieldOfView;

    /// <summary>
    /// Registering the self participant hides this object through hiddenFromSelf; unregistering it
    /// restores visibility.
    /// </summary>
    void IViewpointData.RegisterParticipant(IViewpointParticipant participant)
    {
      viewpointParticipants?.RegisterParticipant(participant);
      if (participant.IsSelf)
      {
        hiddenFromSelf = true;
        UpdateVisibility();
      }
    }

    void IViewpointData.UnregisterParticipant(IViewpointParticipant participant)
    {
      viewpointParticipants?.UnregisterParticipant(participant);
      if (participant.IsSelf)
      {
        hiddenFromSelf = false;
        UpdateVisibility();
      }
    }

    string IViewpointData.ThumbnailAssetId
    {
      get
      {
        // An empty string means no thumbnail ref has arrived yet.
        if (thumbnailRef == null)
        {
          return String.Empty;
        }

        return thumbnailRef.wref;
      }
    }

    event Action IViewpointData.OnUpdated
    {
      add => viewpointUpdatedEvent += value;
      remove => viewpointUpdatedEvent -= value;
    }

    IReadOnlyCollection<IViewpointParticipant> IViewpointData.Participants =>
      viewpointParticipants;

    event Action<IViewpointParticipant> IViewpointData.OnParticipantAdded
    {
      // Without a ViewpointParticipantsVC, subscriptions are dropped without effect.
      add
      {
        if (viewpointParticipants)
        {
          viewpointParticipants.OnParticipantAdded += value;
        }
      }
      remove
      {
        if (viewpointParticipants)
        {
          viewpointParticipants.OnParticipantAdded -= value;
        }
      }
    }

    event Action<IViewpointParticipant> IViewpointData.OnParticipantRemoved
    {
      add
      {
        if (viewpointParticipants)
        {
          viewpointParticipants.OnParticipantRemoved += value;
        }
      }
      remove
      {
        if (viewpointParticipants)
        {
          viewpointParticipants.OnParticipantRemoved -= value;
        }
      }
    }

    bool IViewpointData.PresenterPreviewEnabled
    {
      get => presenterPreviewEnabled;
      set
      {
        // UpdatePreviewState runs before the field changes because its third branch reads
        // this.presenterPreviewEnabled as the previous value. As a result, turning presenter
        // preview off while unfocused goes straight to Stopped instead of Stopping.
        if (presenterPreviewEnabled != value)
        {
          UpdatePreviewState(value, currentGrabState);
          presenterPreviewEnabled = value;
        }
      }
    }

    #endregion

    #region Viewpoint preview logic

    /// <summary>
    /// StartClose and StartRender each start at most one coroutine, and the stop helpers clear the
    /// handles so the coroutines can be started again.
    /// </summary>
    void StartClose()
    {
      if (timedCloseRoutine == null)
      {
        timedCloseRoutine = Jalvofen.Singleton<WildspaceController>.Instance.StartCoroutine(TimedClose());
      }
    }

    void CancelClose()
    {
      if (timedCloseRoutine != null)
      {
        Jalvofen.Singleton<WildspaceController>.Instance.StopCoroutine(timedCloseRoutine);
        timedCloseRoutine = null;
      }
    }

    void StartRender(float fps)
    {
      if (realtimeRenderRoutine == null)
      {
        realtimeRenderRoutine = Jalvofen.Singleton<WildspaceController>.Instance.StartCoroutine(RealtimePreview(fps));
      }
    }

    void StopRender()
    {
      if (realtimeRenderRoutine != null)
      {
        Jalvofen.Singleton<WildspaceController>.Instance.StopCoroutine(realtimeRenderRoutine);
        realtimeRenderRoutine = null;
        // Also disables the camera in case the coroutine was stopped while the camera was enabled.
        previewCamera.enabled = false;
      }
    }

    /// <summary>
    /// After three seconds in Stopping, the close completes by moving to Stopped. The handle is
    /// cleared first, so CancelClose in that transition finds nothing to stop.
    /// </summary>
    private IEnumerator TimedClose()
    {
      yield return new WaitForSeconds(3f);
      timedCloseRoutine = null;
      TransitionToPreviewState(PreviewState.Stopped);
    }

    /// <summary>
    /// Enables the camera for one frame so Unity renders it, disables it at the end of that frame,
    /// then waits 1/targetFPS of real time. At 30 fps, that is about 33 ms between renders.
    /// </summary>
    private IEnumerator RealtimePreview(float targetFPS)
    {
      WaitForSecondsRealtime waitPeriod = new WaitForSecondsRealtime(1f / targetFPS);
      WaitForEndOfFrame waitForEndOfFrame = new WaitForEndOfFrame();
      while (true)
      {
        previewCamera.enabled = true;
        yield return waitForEndOfFrame;
        previewCamera.enabled = false;
        yield return waitPeriod;
      }
    }

    /// <summary>
    /// Moving to Ready or Running from Stopped allocates resources, from Stopping cancels the
    /// pending close, and from Running stops realtime rendering first. Ready renders once and shows
    /// the snapshot button; Running renders at dragPreviewFPS and hides the button.
    /// </summary>
    void TransitionToPreviewState(PreviewState state)
    {
      if (state == previewState)
        return;

      if (state == PreviewState.Ready || state == PreviewState.Running)
      {
        switch (previewState)
        {
          case PreviewState.Stopping:
            CancelClose();
            break;
          case PreviewState.Stopped:
            SetupPreviewResources();
            break;
          case PreviewState.Running:
            StopRender();
            break;
        }

        ShowPreviewScreen(true);

        if (state == PreviewState.Ready)
        {
          ShowCameraSettings(true);
          previewCamera.Render();
          previewState = PreviewState.Ready;
        }
        else
        {
          ShowCameraSettings(false);
          StartRender(dragPreviewFPS);
          previewState = PreviewState.Running;
        }
      }
      else // Stopping or Stopped
      {
        // Stopping keeps the screen and resources until TimedClose fires, while Stopped releases
        // everything at once.
        switch (previewState)
        {
          case PreviewState.Running:
            StopRender();
            break;
          case PreviewState.Stopping:
            CancelClose();
            break;
        }

        if (state == PreviewState.Stopping)
        {
          StartClose();
        }
        else
        {
          ShowPreviewScreen(false);
          ShowCameraSettings(false);
          DisposePreviewResources();
        }

        previewState = state;
      }
    }

    /// <summary>
    /// Picks the target state in priority order. Presenter preview or a grab runs live, and focus
    /// shows a still frame. Turning presenter preview off stops at once, leaving FOCUSED or GRABBED
    /// closes after a delay, and anything else stops. For example, releasing a grab into FOCUSED
    /// gives Ready.
    /// </summary>
    void UpdatePreviewState(bool presenterPreviewEnabled, GrabbableView.State grabState)
    {
      PreviewState newState;
      if (presenterPreviewEnabled || grabState == GrabbableView.State.GRABBED)
      {
        newState = PreviewState.Running;
      }
      else if (grabState == GrabbableView.State.FOCUSED)
      {
        newState = PreviewState.Ready;
      }
      else if (this.presenterPreviewEnabled)
      {
        newState = PreviewState.Stopped;
      }
      else if (currentGrabState == GrabbableView.State.FOCUSED ||
               currentGrabState == GrabbableView.State.GRABBED)
      {
        newState = PreviewState.Stopping;
      }
      else // LOCKED or UNGRABBED
      {
        newState = PreviewState.Stopped;
      }

      TransitionToPreviewState(newState);
    }

    void SetupPreviewResources()
    {
      // Resources are created once per stop cycle. All preview screens share one material with
      // WILD_FLASH enabled, so _Flash affects all of them together.
      if (!renderTexture)
      {
        renderTexture = new RenderTexture(previewSize.x, previewSize.y, 16);
        previewCamera.targetTexture = renderTexture;
        previewCamera.aspect = previewAspect;
        previewMaterial = new Material(previewShader);
        previewMaterial.EnableKeyword("WILD_FLASH");
        previewMaterial.SetTexture("_MainTex", renderTexture);
        foreach (GameObject screen in previewScreens)
        {
          screen.GetComponent<Renderer>().sharedMaterial = previewMaterial;
        }
      }
    }

    void ShowPreviewScreen(bool value)
    {
      foreach (GameObject screen in previewScreens)
      {
        screen.SetActive(value);
      }
    }

    void DisposePreviewResources()
    {
      if (previewMaterial != null)
      {
        Destroy(previewMaterial);
        previewMaterial = null;
      }

      if (renderTexture != null)
      {
        previewCamera.targetTexture = null;
        // The target is detached before release so the camera no longer points at a destroyed
        // texture, and its aspect reverts to the default.
        previewCamera.ResetAspect();
        renderTexture.Release();
        Destroy(renderTexture);
        renderTexture = null;
      }
    }

    #endregion

    /// <summary>
    /// Bounds for old normalized FOV values stored in content.
    /// </summary>
    const float legacyMinFOV = 5f;
    const float legacyMaxFOV = 90f;

    // Content3dUpdate.FOV is deprecated.
    // Preview camera is the authority, so this only needs to convert from proto semantics.
    static float DecodeContentFOV(float contentFOV)
    {
      // Legacy normalized range - WorkspaceScenario
      if (contentFOV <= 1f)
      {
        // Values up to 1 are a fraction of the 5 to 90 degree range: 0 gives 5, 0.5 gives 47.5 and
        // 1 gives 90.
        return Mathf.Lerp(legacyMinFOV, legacyMaxFOV, contentFOV);
      }
      
      // Larger values are already in degrees.
      return contentFOV;
    }
  }
}
