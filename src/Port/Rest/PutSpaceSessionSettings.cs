/*
 * Replaces the settings of one space session with a PUT of the serialized document. Success pushes
 * nothing. A failure is logged, pushed as a PutSpaceSessionSettingsOut with an Error from the HTTP
 * status code, and passed to HandleHttpException. Headers are removed on both paths.
 */
using System;
using System.Net;
using Port.Worker;

namespace Port.Rest
{
	internal class PutSpaceSessionSettings : RequestInput
	{
		private readonly string spaceid;
		private readonly TypedDocument doc;

		public PutSpaceSessionSettings(Api api, ICancelable canceleable, string spaceid, TypedDocument doc) :
		  base(api, new ConstructArgs(canceleable))
		{
			this.spaceid = spaceid;
			this.doc = doc;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			try
			{
				// Serialization sits inside the try, so its failure takes the same reporting path
				// as an HTTP error.
				var obj = this.doc.SerializeToJson();
				request.HttpDoAsString("sessions/" + spaceid + "/settings", Method.PUT, obj.ToJSON(0));
			}
			catch (Exception e)
			{
				Api.Logger.Log("Rest.PutSpaceSessionSettings error=" + e.Message + " " + Request.GetResponseBodyFor(e));
				HttpStatusCode status = Request.GetStatusCodeFor(e);
				args.output.PushSafe(new PutSpaceSessionSettingsOut(canceleable, spaceid, new Error(status)));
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
