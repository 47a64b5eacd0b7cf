/*
 * Controller and view for audio input. Both carry the device index and the mute flag; only the
 * view adds the device names list and a float input level.
 */
namespace Wild
{
    internal interface IAudioSettingsController : IController
    {
        IUIntController inputDeviceIndex { get; }
        IBoolController inputDeviceMuted { get; }
    }


    internal interface IAudioSettingsView : IView
    {
        IListView<string> inputDeviceNames { get; }
        IUIntView inputDeviceIndex { get; }
        IBoolView inputDeviceMuted { get; }
        IFloatView inputDeviceLevel { get; }
    }
}
