/*
 * Carries the Error of a failed user settings post to the api side, where Run does nothing with
 * it.
 */
using Port.State;
using Port.Worker;

namespace Port.Rest
{
	internal class PostUserSettingsOut : Output
	{
		private readonly ICancelable canceleable;
		private readonly Error error;

		public PostUserSettingsOut(ICancelable canceleable, Error err)
		{
			this.canceleable = canceleable;
			this.error = err;
		}

		public override void Run(Api api) { }
	}
}
