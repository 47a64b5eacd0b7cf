/*
 * Initializes with the given device controller's player.
 */
namespace Wild
{
	public class DeviceModelController : ControllerComponent
	{
		public void Init(DeviceController deviceController)
		{
			Init(deviceController.player);
		}
	}
}
