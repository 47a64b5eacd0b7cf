/*
 * Posts a settings document as JSON to the current user's settings. Success pushes no output. A
 * failure is logged, pushed as a PostUserSettingsOut carrying an Error built from the HTTP status,
 * and passed to HandleHttpException.
 */
using System;
using Port;
using Port.Worker;
using SimpleJSON;

namespace Port.Rest
{
	internal class PostUserSettings : RequestInput
	{
		private readonly TypedDocument doc;

		public PostUserSettings(Api api, ICancelable canceleable, TypedDocument doc) :
		  base(api, new ConstructArgs(canceleable))
		{
			this.doc = doc;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			try
			{
				var obj = this.doc.SerializeToJson();
				request.HttpDoAsString("users/me/settings", Method.POST, obj.ToJSON(0));
			}
			catch (Exception e)
			{
				Api.Logger.Log("Rest.PostUserSettings error=" + e.Message + " " + Request.GetResponseBodyFor(e));
				System.Net.HttpStatusCode status = Request.GetStatusCodeFor(e);
				args.output.PushSafe(new PostUserSettingsOut(canceleable, new Error(status)));
				HandleHttpException(args, e);
			}
			// Reached on both paths, because the catch does not rethrow.
			request.RemoveHeaders();
			return Running.Finished;
		}

		protected override Running HandleException(Exception ex, RunArgs args)
		{
			return Running.Finished;
		}
	}
}
