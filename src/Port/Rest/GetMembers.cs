/*
 * Fetches the members of one team and wraps the user list in a GetMembersOutput for the callback.
 * A request canceled before it starts returns without pushing anything.
 */
using System;
using Port.IO;
using Port.Msg;
using Port.State;
using Port.Worker;
using SimpleJSON;

namespace Port.Rest
{
	internal class GetMembers : RequestInput
	{
		private readonly string teamId;
		private readonly Action<GetTeamMembersResponse> completedCallback;

		public GetMembers(Api api, string teamId, Action<GetTeamMembersResponse> completedCallback,
			ICancelable c, IPriority p = null) :
		  base(api, new ConstructArgs(c, p))
		{
			this.teamId = teamId;
			this.completedCallback = completedCallback;
		}

		/// <summary>
		/// Wraps the exception handed in as a response, so the callback still runs on failure.
		/// </summary>
		protected override Running HandleException(Exception ex, RunArgs args)
		{
			args.output.Push(new GetMembersOutput(canceleable, completedCallback, new GetTeamMembersResponse(ex)));
			return Running.Finished;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			if (canceleable != null && canceleable.IsCanceled())
			{
				return Running.Finished;
			}
			var u = JSON.Parse(request.HttpDoAsString("members?teamid=" + teamId, Method.GET));
			UserList ul = UserIo.ReadUsers(u);
			args.output.Push(new GetMembersOutput(canceleable, completedCallback, new GetTeamMembersResponse(ul)));
			return Running.Finished;
		}
	}
}
