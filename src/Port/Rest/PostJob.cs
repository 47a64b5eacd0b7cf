/*
 * Posts a serialized job payload to the named queue and reports completion through a callback via
 * PostJobOut. The exception is null on success and holds the caught exception on failure. Failures
 * are also logged and passed to HandleHttpException, and headers are removed on both paths.
 */
using System;
using Port;
using Port.Worker;

namespace Port.Rest
{
	internal class PostJob : RequestInput
	{
		private string queue;
		private PostJobPayload payload;
		private readonly Action<PostJobOutput> cb;

		public PostJob(Api api, ICancelable canceleable, string queue, PostJobPayload payload, Action<PostJobOutput> cb) :
		  base(api, new ConstructArgs(canceleable))
		{
			this.queue = queue;
			this.payload = payload;
			this.cb = cb;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			try
			{
				// Serialization runs inside the try, so a serialization failure is reported the
				// same way as an HTTP failure.
				var obj = this.payload.Serialize();
				request.HttpDoAsString("jobs/" + queue, Method.POST, obj.ToJSON(0));
				args.output.PushSafe(new PostJobOut(canceleable, null, cb));
			}
			catch (Exception e)
			{
				Api.Logger.Log("Rest.PostJob error=" + e.Message + " " + Request.GetResponseBodyFor(e));
				System.Net.HttpStatusCode status = Request.GetStatusCodeFor(e);
				args.output.PushSafe(new PostJobOut(canceleable, e, cb));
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
