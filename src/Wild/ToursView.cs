/*
 * Mirrors tour state received from the network: each ToursSerializer updates the thumbnail list,
 * the active index and the tour state, and the state is published both as a raw number and as a
 * TourButtonState. Only the thumbnail list counts its subscribers.
 */
using static Wild.Wildspace;

namespace Wild {

internal class ToursView : IToursView {
  readonly SharedRefCount refCount = new SharedRefCount();
  readonly ListView<string> _viewThumbs;
  readonly UIntVC _activeView;
  readonly UIntVC _tourState;
  readonly SimpleValueVC<TourButtonState> _tourButtonState = new SimpleValueVC<TourButtonState>();

  public ToursView() {
    _viewThumbs = new ListView<string>(refCount);
    _activeView = new UIntVC();
    _tourState = new UIntVC();
  }

  public void OnToursView(Port.ISerializer data) {
    if (data is ToursSerializer tours) {
      _viewThumbs.Set(tours.viewThumbs);
      // An activeView of -1 becomes uint.MaxValue, the no-active sentinel.
      _activeView.Value = (uint)tours.activeView;

      _tourState.Value = (uint)tours.tourState;
      _tourButtonState.Value = (TourButtonState)tours.tourState;
    }
  }

  public IListView<string> viewThumbs => _viewThumbs;
  public IUIntView activeView => _activeView;
  public IUIntView  tourState => _tourState;
  public IValueView<TourButtonState> tourButtonState => _tourButtonState;

}
}
