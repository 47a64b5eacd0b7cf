/*
 * Turns the default LockLevel into "0" and any other into "9"; reading maps "0" to Authority,
 * everything else to Ownership.
 */
namespace Port
{
	internal static class Dryer
	{
		internal static string FromLockLevel(LockLevel level)
		{
			if (level == default(LockLevel)) {
				return "0";
			}
			return "9";
		}

		internal static LockLevel ToLockLevel(string level)
		{
			if (level == "0") {
				return LockLevel.Authority;
			}

			return LockLevel.Ownership;
		}
	}
}
