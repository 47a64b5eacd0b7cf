/*
 * Keeps the local player's tour state: the thumbnail ids of the assigned viewpoint group, which of
 * them is active, and the tour button mode. All of it lives in one ToursSerializer, which is sent
 * to the player output under the "Ts" key when it is updated. Init must supply the
 * PlayerController before a viewpoint group is assigned, because the rebuild reads the player's
 * primary room and sends data. UI requests arrive as list indices and are resolved to viewpoint
 * ids through the room's default viewpoint group before the room or group is called.
 */
using static Wild.Wildspace;

namespace Wild {

internal class ToursController : IToursController {
  /// <summary>
  /// The sentinel for no active viewpoint; its unchecked int cast stores -1 in data.activeView.
  /// </summary>
  const uint kInvalidViewpointIndex = uint.MaxValue;
  readonly ToursSerializer data = new ToursSerializer();
  readonly ListView<string> _viewThumbs;

  uint activeViewIndex = kInvalidViewpointIndex;
  readonly ViewpointIndexVC viewpointIndexVC;
  readonly SimpleValueVC<TourButtonState> _tourButtonState = new SimpleValueVC<TourButtonState>();

  IViewpointGroup viewpointGroup;
  PlayerController pc;
  IPlayerOutput playerOutput;

  public IViewpointGroup ViewpointGroup {
    get => viewpointGroup;
    // Moves the update subscription from the old group to the new one and rebuilds immediately;
    // assigning the same group does nothing, and assigning null empties the thumbnail list.
    set {
      if (viewpointGroup != value) {
        if (viewpointGroup != null)
          viewpointGroup.OnViewpointsUpdated -= OnViewsUpdated;
        if (value != null)
          value.OnViewpointsUpdated += OnViewsUpdated;

        viewpointGroup = value;
        OnViewsUpdated();
      }
    }
  }

  public ToursController() {
    var refCount = new SharedRefCount();
    _viewThumbs = new ListView<string>(refCount);
    viewpointIndexVC = new ViewpointIndexVC(this);
    data.activeView = (int)activeViewIndex;
  }

  public void UpdateActiveViewId(string viewId) {
    if (viewpointGroup == null)
      return;
    
    // An id not found in the group leaves the index at the sentinel, which still counts as a
    // change if a viewpoint was active.
    uint viewIndex = kInvalidViewpointIndex;
    var vps = viewpointGroup.Viewpoints;
    if (vps != null) {
      for (int i = 0, len = vps.Count; i < len; i++) {
        if (vps[i].Id == viewId) {
          viewIndex = (uint)i;
          break;
        }
      }
    }

    // Only a change is sent and announced; for example, an id at position 2 while the index is
    // already 2 does nothing.
    if (viewIndex != activeViewIndex) {
      data.activeView = (int)viewIndex;
      UpdateNetwork();

      activeViewIndex = viewIndex;
      viewpointIndexVC.NotifyChangeListeners(viewIndex);
    }
  }

  public void SetPresentationState(bool presentationActive, bool presenter) {
    TourButtonState newState;
    if (presentationActive) {
      // ...if I'm presenting, 'end' vs 'join-as-follower' happen differently
      if (presenter) {
        newState = TourButtonState.End;
      } else {
        newState = TourButtonState.Join;
      }
    } else {
      newState = TourButtonState.Start;
    }
    _tourButtonState.Value = newState;
    // The serializer carries the enum as an int, which ToursView casts back.
    data.tourState = (int)newState;
    UpdateNetwork();
  }

  // Update all state when the viewpoint list gets recreated
  void OnViewsUpdated() {
    // The serializer's list is rebuilt in place and then copied into the view list; the active
    // index follows the primary room's current viewpoint id, and if ids repeat the last match
    // wins.
    var viewThumbList = data.viewThumbs;
    viewThumbList.Clear();
    uint viewIndex = kInvalidViewpointIndex;
    var id = pc.primaryRoom.ViewpointId;
    if (viewpointGroup != null) {
      var vps = viewpointGroup.Viewpoints;
      if (vps != null) {
        for (int i = 0, len = vps.Count; i < len; i++) {
          viewThumbList.Add(vps[i].ThumbnailAssetId);
          if (vps[i].Id == id) {
            viewIndex = (uint)i;
          }
        }
      }
    }
    _viewThumbs.Set(viewThumbList);

    // Here the new index is stored without calling NotifyChangeListeners.
    if (viewIndex != activeViewIndex) {
      activeViewIndex = viewIndex;
      data.activeView = (int)viewIndex;
    }

    // Push the updated list to the network, even if nothing changed.
    UpdateNetwork();
  }

  public void Init(PlayerController pc) {
    this.pc = pc;
    this.playerOutput = pc.GetOutput();
  }

  void UpdateNetwork() {
    playerOutput.UpdateData("Ts", data);
  }

  /// <summary>
  /// Resolves against the room's default viewpoint group, not the assigned ViewpointGroup; a
  /// missing room or manager, or an index out of range, returns false with an empty id, as with
  /// index 3 when there are three viewpoints.
  /// </summary>
  bool TryGetViewpointId(int index, out string viewpointId) {
    var indexedView = pc.primaryRoom?.space.ViewpointManager?.GetDefaultViewpointGroup().Viewpoints;
    if (indexedView != null && 0 <= index && index < indexedView.Count) {
      viewpointId = indexedView[index].Id;
      return true;
    } else {
      viewpointId = string.Empty;
      return false;
    }
  }

  class ViewpointIndexVC : IUIntController, IUIntView {
    readonly ToursController controller;

    public ViewpointIndexVC(ToursController controller) {
      this.controller = controller;
    }

    /// <summary>
    /// A write does not change the index directly but asks the room to present that viewpoint, so
    /// the index moves only when UpdateActiveViewId later receives the new id; uint.MaxValue casts
    /// to -1 and is ignored.
    /// </summary>
    public uint Value { get => controller.activeViewIndex; set => controller.Present((int)value); }

    public event System.Action<uint> OnChanged;

    public void NotifyChangeListeners(uint value) => OnChanged?.Invoke(value);
  }

  public IListView<string> viewThumbs => _viewThumbs;
  public IValueView<TourButtonState> tourButtonState => _tourButtonState;
  public IUIntView activeView => viewpointIndexVC;
  IUIntController IToursController.activeView => viewpointIndexVC;

  public void DoTourButtonAction() {
    // Start and Join both request the presenter role, and End stops presenting; any other state
    // does nothing.
    switch(tourButtonState.Value) {
      case TourButtonState.Start:
      case TourButtonState.Join:
        pc.DoAction(PlayerAction.BecomePresenter);
        break;
      case TourButtonState.End:
        pc.DoAction(PlayerAction.StopPresenting);
        break;
    }
  }

  public void Present(int index) {
    if (TryGetViewpointId(index, out var viewpointId))
      pc.primaryRoom.PresentViewpointId(viewpointId);
  }

  public void MoveUp(int index) {
    if (TryGetViewpointId(index, out var viewpointId))
      viewpointGroup.MoveViewpointUp(viewpointId);
  }

  public void MoveDown(int index) {
    if (TryGetViewpointId(index, out var viewpointId))
      viewpointGroup.MoveViewpointDown(viewpointId);
  }

  public void Delete(int index) {
    if (TryGetViewpointId(index, out var viewpointId))
      pc.primaryRoom.space.DeleteContentImmediate(viewpointId);
  }

  public void PresentNextViewpoint() {
    pc.primaryRoom.PresentNextViewpoint(true);
  }

  public void PresentPrevViewpoint() {
    pc.primaryRoom.PresentPrevViewpoint(true);
  }
}
}
