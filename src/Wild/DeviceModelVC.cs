/*
 * Device model views: Init first, then UpdateData with serializer state.
 */
namespace Wild
{
	public abstract class DeviceModelVC : WildspaceComponent
	{
		public abstract void UpdateData(DeviceModelSerializer deviceSerializer);
		public abstract void Init();
	}
}
