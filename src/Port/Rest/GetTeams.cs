/*
 * Loads teams from the server and passes them to the team logic through GetTeamsOut. Device and
 * user id headers are added when they are known. The request path asks for teams by filter, for
 * one team, or for all teams.
 */
using System;
using Port.IO;
using Port.State;
using Port.Worker;
using SimpleJSON;

namespace Port.Rest
{
	internal class GetTeams : RequestInput
	{
		private readonly string filter;
		private readonly string teamid;

		public GetTeams(Api api, ICancelable canceleable, string filter, string teamid) :
		  base(api, new ConstructArgs(canceleable))
		{
			this.filter = filter;
			this.teamid = teamid;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			try
			{
				if (!string.IsNullOrEmpty(request.deviceid))
				{
					request.SetHeader("Ws-Device-Id", request.deviceid);
				}
				if (!string.IsNullOrEmpty(request.userid))
				{
					request.SetHeader("Ws-User-Id", request.userid);
				}
				// A filter takes precedence over a team id. For example, filter "a" with teamid
				// "t1" gives "teams?filter=a", and neither gives "teams".
				string path = "teams";
				if (!string.IsNullOrEmpty(filter))
				{
					path += "?filter=" + filter;
				}
				else if (!string.IsNullOrEmpty(teamid))
				{
					path = path + "/" + teamid;
				}
				string str = request.HttpDoAsString(path, Method.GET);
				Teams teams = TeamIo.ReadTeams(JSON.Parse(str));
				args.output.PushSafe(new GetTeamsOut(canceleable, teams, Error.ok));
			}
			catch (Exception e)
			{
				Api.Logger.Log("Rest.GetTeams error=" + e.Message + " " + Request.GetResponseBodyFor(e));
				System.Net.HttpStatusCode status = Request.GetStatusCodeFor(e);
				// The failure is reduced to its HTTP status code in an Error, which GetTeamsOut
				// does not act on.
				args.output.PushSafe(new GetTeamsOut(canceleable, null, new Error(status)));
				HandleHttpException(args, e);
			}
			request.RemoveHeaders();
			return Running.Finished;
		}

		protected override Running HandleException(Exception ex, RunArgs args)
		{
			return Running.Finished;
		}
	}
}
