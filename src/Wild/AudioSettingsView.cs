/*
 * Copies audio-settings data that arrives as an AudioSettingsSerializer into observable holders
 * for the input-device names, selected index and mute flag, and forwards level updates to a
 * WalkieLevelsView. The three holders share one SharedRefCount, so its referenced flag is true
 * while any of them has a subscriber.
 */
using Port;

namespace Wild {
internal class AudioSettingsView : IAudioSettingsView {
  readonly SharedRefCount refCount = new SharedRefCount();
  readonly WalkieLevelsView walkieLevels = new WalkieLevelsView();

  readonly BoolVC inputMuted;
  readonly ListView<string> inputDeviceList;
  readonly UIntVC inputDevice;

  public AudioSettingsView() {
    inputMuted = new BoolVC(refCount);
    inputDeviceList = new ListView<string>(refCount);
    inputDevice = new UIntVC(refCount);
  }

  public IListView<string> inputDeviceNames => inputDeviceList;
  public IUIntView         inputDeviceIndex => inputDevice;
  public IBoolView         inputDeviceMuted => inputMuted;
  public IFloatView        inputDeviceLevel => walkieLevels;

  public void OnAudioSettingsSerializer(ISerializer data) {
    if (data is AudioSettingsSerializer serializer) {
      inputMuted.Value = serializer.inmute;
      // The name list is set before the index, so index listeners see the new names; with three
      // names and indev -1 the stored index becomes 3, one past the last name.
      inputDeviceList.Set(serializer.indevs);
      // -1 for the 'default' device represents no selected device
      inputDevice.Value = (uint)(serializer.indev >= 0 ? serializer.indev : serializer.indevs.Count);
    }
  }

  public void OnWalkieLevels(WalkieLevels levels) {
    walkieLevels.OnWalkieLevels(levels);
  }
}

}
