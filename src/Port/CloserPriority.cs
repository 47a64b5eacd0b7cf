/*
 * Names four integer priorities, ordered SearchLogic, ThreadPool, SpaceLogic, MqttLogic from
 * lowest to highest.
 */
namespace Port
{
	internal static class CloserPriority
	{
		internal const int SearchLogic = -51;
		internal const int ThreadPool  = -50;
		internal const int SpaceLogic  = 0;
		internal const int MqttLogic   = 100;
	}
}
