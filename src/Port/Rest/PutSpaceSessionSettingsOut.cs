/*
 * Carries the space id and the Error of a failed session settings PUT to the api side, where Run
 * takes no action.
 */
using Port.State;
using Port.Worker;

namespace Port.Rest
{
	internal class PutSpaceSessionSettingsOut : Output
	{
		private readonly ICancelable canceleable;
		private readonly string spaceid;
		private readonly Error error;

		public PutSpaceSessionSettingsOut(ICancelable canceleable, string spaceid, Error err)
		{
			this.canceleable = canceleable;
			this.spaceid = spaceid;
			this.error = err;
		}

		public override void Run(Api api) { }
	}
}
