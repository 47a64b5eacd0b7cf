/*
 * Requests a new pin from the server without auto-connecting. It reports the parsed pin, or a
 * response built from the exception, through the callback via GetPinRequestOut. Failures are also
 * logged and passed to HandleHttpException.
 */
using System;
using Port.Msg;
using Port.State;
using Port.Worker;
using SimpleJSON;

namespace Port.Rest
{
	internal class GetPinRequest : RequestInput
	{
		private readonly Action<GeneratePinResponse> respFn;

		protected override bool autoConnect()
		{
			return false;
		}

		public GetPinRequest(Api api, ICancelable canceleable, Action<GeneratePinResponse> respFn) :
		  base(api, new ConstructArgs(canceleable))
		{
			this.respFn = respFn;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			try
			{
				string str = request.HttpDoAsString("pin/request", Method.GET);
				var pin = PinIo.ReadPin(JSON.Parse(str));
				args.output.PushSafe(new GetPinRequestOut(canceleable, pin, respFn));
			}
			catch (Exception e)
			{
				Api.Logger.Log("Rest.GetPinRequest error=" + e.Message + " " + Request.GetResponseBodyFor(e));
				GeneratePinResponse resp = new GeneratePinResponse(e, null, null);
				args.output.PushSafe(new GetPinRequestOut(canceleable, resp, respFn));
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
