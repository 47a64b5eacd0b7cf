/*
 * Fetches the settings of one session and deserializes them into a TypedDocument. It reports the
 * document or the exception through a callback via GetSessionSettingsOut. Cancellation uses a
 * CancellationToken that the output checks, so the base class receives a null cancelable.
 */
using SimpleJSON;
using System;
using System.Threading;
using Port.IO;
using Port.State;
using Port.Worker;

namespace Port.Rest
{
	internal class GetSessionSettings : RequestInput
	{
		private readonly CancellationToken cancel;
		private readonly string sessionId;
		private readonly Action<SessionSettingsResponse> cb;

		public GetSessionSettings(Api api, CancellationToken cancel, string sessionId,  Action<SessionSettingsResponse> a) :
		  base(api, new ConstructArgs(null))
		{
			this.cancel = cancel;
			this.sessionId = sessionId;
			this.cb = a;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			try
			{
				string str = request.HttpDoAsString("sessions/" + sessionId + "/settings", Method.GET);
				JSONNode n = JSON.Parse(str);
				TypedDocument doc = new TypedDocument();
				doc.DeserializeFromJson(n);
				args.output.PushSafe(new GetSessionSettingsOut(cancel, sessionId, doc, cb, null));
			}
			catch (Exception e)
			{
				Api.Logger.Log("Rest.GettUserSettings error=" + e.Message + " " + Request.GetResponseBodyFor(e));
				args.output.PushSafe(new GetSessionSettingsOut(cancel, sessionId, null, cb, e));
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
