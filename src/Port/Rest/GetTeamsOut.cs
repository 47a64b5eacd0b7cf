/*
 * Applies a teams result to the team logic on the api side unless the request was canceled. A
 * result with a non-ok error is dropped.
 */
using Port.State;
using Port.Worker;

namespace Port.Rest
{
	internal class GetTeamsOut : Output
	{
		private readonly ICancelable canceleable;
		private readonly Teams teams;
		private readonly Error error;

		public GetTeamsOut(ICancelable canceleable, Teams teams, Error err)
		{
			this.canceleable = canceleable;
			this.teams = teams;
			error = err;
		}

		public override void Run(Api api)
		{
			if (canceleable != null && canceleable.IsCanceled())
			{
				return;
			}
			if (error.IsOk)
			{
				api._teamLogic.OnGetTeams(teams);
			}
		}
	}
}
