/*
 * Builds a ServerStatus from the stored code and status and hands it to the callback on the api
 * side. It is skipped when the request was canceled or no callback is set.
 */
using System;
using System.Net;
using Port.State;
using Port.Worker;

namespace Port.Rest
{
	internal class GetServerStatusOut : Output
	{
		private readonly ICancelable canceleable;
		private readonly HttpStatusCode code;
		private readonly WebExceptionStatus status;
		private readonly Action<ServerStatus> callback;

		public GetServerStatusOut(ICancelable canceleable, HttpStatusCode code, WebExceptionStatus status, Action<ServerStatus> callback )
		{
			this.canceleable = canceleable;
			this.code = code;
			this.status = status;
			this.callback = callback;
		}

		public override void Run(Api api)
		{
			if (canceleable != null && canceleable.IsCanceled())
			{
				return;
			}
			callback?.Invoke(new ServerStatus(code, status));
		}
	}
}
