/*
 * Wraps the session id, document and exception in a SessionSettingsResponse for the callback on
 * the api side. A canceled token or a missing callback skips the call. GetSessionSettings sets
 * exactly one of the document and the exception.
 */
using System;
using System.Threading;
using Port.State;
using Port.Worker;

namespace Port.Rest
{
	internal class GetSessionSettingsOut : Output
	{
		private readonly CancellationToken cancel;
		private readonly string sessionId;
		private readonly TypedDocument doc;
		private readonly Action<SessionSettingsResponse> cb;
		private readonly Exception ex;

		public GetSessionSettingsOut(CancellationToken cancel, string sessionId, TypedDocument doc, Action<SessionSettingsResponse> cb, Exception e)
		{
			this.cancel = cancel;
			this.sessionId = sessionId;
			this.doc = doc;
			this.cb = cb;
			this.ex = e;
		}

		public override void Run(Api api)
		{
			if (cancel.IsCancellationRequested)
			{
				return;
			}
			cb?.Invoke(new SessionSettingsResponse(sessionId, doc, ex));
		}
	}
}
