/*
 * Pings the server without auto-connecting and reports the outcome to a callback as an HTTP status
 * code plus a WebExceptionStatus. Success reports OK and Success.
 */
using System;
using System.Net;
using System.Net.Http;
using Port.State;
using Port.Worker;
using SimpleJSON;

namespace Port.Rest
{
	internal class GetServerStatus : RequestInput
	{
		private readonly Action<ServerStatus> callback;

		public GetServerStatus(Api api, ICancelable canceleable, Action<ServerStatus> callback) :
		  base(api, new ConstructArgs(canceleable))
		{
			this.callback = callback;
		}

		protected override bool autoConnect()
		{
			return false;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			try
			{
				request.HttpDoAsString("ping", Method.GET);
				args.output.PushSafe(new GetServerStatusOut(canceleable, HttpStatusCode.OK, WebExceptionStatus.Success, callback));
			}
			catch (Exception e)
			{
				// A failure that is not a web error reports Unused and UnknownError. A
				// WebException supplies its Status, plus its HTTP code when it carries an
				// HttpWebResponse. For example, a 503 reply reports ServiceUnavailable, while a
				// refused connection keeps Unused.
				var code = HttpStatusCode.Unused;
				var status = WebExceptionStatus.UnknownError;
				if ( e is WebException )
				{
					var we = e as WebException;
					var resp = e as WebException;
					var httpResp = resp.Response as HttpWebResponse;
					HttpStatusCode? c = httpResp?.StatusCode;
					if ( c != null )
					{
						code = (HttpStatusCode)c;
					}
					status = we.Status;
				}
				args.output.PushSafe(new GetServerStatusOut(canceleable, code, status, callback));
				HandleHttpException(args, e);
			}
			return Running.Finished;
		}

		protected override Running HandleException(Exception ex, RunArgs args)
		{
			return Running.Finished;
		}
	}
}
