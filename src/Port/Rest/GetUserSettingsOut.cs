/*
 * Holds a user-settings result (document plus any exception) and, when run, hands it to a callback
 * unless its cancelable has been canceled.
 */
using System;
using Port.State;
using Port.Worker;

namespace Port.Rest
{
	internal class GetUserSettingsOut : Output
	{
		private readonly ICancelable canceleable;
		private readonly TypedDocument doc;
		private readonly Action<UserSettingsResponse> cb;
		private readonly Exception ex;

		public GetUserSettingsOut(ICancelable canceleable, TypedDocument doc, Action<UserSettingsResponse> cb, Exception e)
		{
			this.canceleable = canceleable;
			this.doc = doc;
			this.cb = cb;
			this.ex = e;
		}

		public override void Run(Api api)
		{
			// A null cancelable never blocks delivery; once canceled, the result is dropped and
			// the callback never fires.
			if (canceleable != null && canceleable.IsCanceled())
			{
				return;
			}
			cb?.Invoke(new UserSettingsResponse(doc, ex));
		}
	}
}
