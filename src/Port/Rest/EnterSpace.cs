/*
 * Requests entry to a space with a GET that carries optional device, user and private-mode
 * headers. It parses the reply with SpaceIo.ReadEnterSpace and queues an EnterSpaceOut for the
 * consumer side.
 */
using System;
using Port.Worker;
using static Port.Worker.Input;
using SimpleJSON;

namespace Port.Rest {
	internal class EnterSpace : RequestInput { 
		private readonly string spaceid;
		private readonly EnterSpaceOpts opts;

		public EnterSpace(Api api, ICancelable canceleable, string spaceid, EnterSpaceOpts opts) : base(api, new ConstructArgs(canceleable), true) {
			this.spaceid = spaceid;
			this.opts = opts;
		}

		protected override Running RunRequest(RunArgs args, Request request) {
			try {
				if (!string.IsNullOrEmpty(request.deviceid)) {
					request.SetHeader("Ws-Device-Id", request.deviceid);
				}
				if (!string.IsNullOrEmpty(request.userid)) {
					request.SetHeader("Ws-User-Id", request.userid);
				}
				if (opts.mode == EnterSpaceOpts.Mode.Private) {
					request.SetHeader("Ws-Mode", "private");
				}
				var respBody = request.HttpDoAsString("enterspace/"+ request.UE(spaceid), Method.GET, "");
				var resp = SpaceIo.ReadEnterSpace(JSON.Parse(respBody));
				args.output.PushSafe(new EnterSpaceOut(canceleable, spaceid, resp, Error.ok));
			} catch(Exception ex) {
				// A failure still queues an EnterSpaceOut, with no response and an Error built
				// from the HTTP status, so the space logic hears about every attempt.
				var body = Request.GetResponseBodyFor(ex);
				var status = Request.GetStatusCodeFor(ex);
				Api.Logger.Log("Rest.EnterSpace error="+ ex.Message +" "+ body);
				args.output.PushSafe(new EnterSpaceOut(canceleable, spaceid, null, new Error(status)));
				HandleHttpException(args, ex);
			}
			// Reached after both the success and the failure path, so the headers set above do not
			// stay on the request.
			request.RemoveHeaders();
			return Running.Finished;
		}

		protected override Running HandleException(Exception ex, RunArgs args) {
			return Running.Finished;
		}
	}
}
