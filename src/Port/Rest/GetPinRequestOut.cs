/*
 * Passes the pin response to the callback on the api side. It skips the call when the request was
 * canceled or no callback was given.
 */
using System;
using Port.Msg;
using Port.State;
using Port.Worker;

namespace Port.Rest
{
	internal class GetPinRequestOut : Output
	{
		private readonly ICancelable canceleable;
		private readonly GeneratePinResponse resp;
		private readonly Action<GeneratePinResponse> respFn;

		public GetPinRequestOut(ICancelable canceleable, GeneratePinResponse resp, Action<GeneratePinResponse> respFn)
		{
			this.canceleable = canceleable;
			this.resp = resp;
			this.respFn = respFn;
		}

		public override void Run(Api api)
		{
			if (canceleable != null && canceleable.IsCanceled())
			{
				return;
			}
			respFn?.Invoke(resp);
		}
	}
}
