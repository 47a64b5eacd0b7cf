/*
 * Runs the members callback on the api side with the stored response, whether it holds users or an
 * exception. It is skipped when the request was canceled or no callback was given.
 */
using System;
using Port.Msg;
using Port.State;
using Port.Worker;

namespace Port.Rest
{
	internal class GetMembersOutput : Output
	{
		private readonly ICancelable cancelable;
		private readonly Action<GetTeamMembersResponse> completedCallback;
		private readonly GetTeamMembersResponse resp;

		public GetMembersOutput(ICancelable cancelable, Action<GetTeamMembersResponse> completedCallback, GetTeamMembersResponse resp)
		{
			this.cancelable = cancelable;
			this.resp = resp;
			this.completedCallback = completedCallback;
		}

		public override void Run(Api api)
		{
			if (cancelable != null && cancelable.IsCanceled())
			{
				return;
			}
			completedCallback?.Invoke(resp);
		}
	}
}
