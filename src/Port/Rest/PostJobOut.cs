/*
 * Reports a job post result to the callback on the api side as a PostJobOutput holding the
 * exception, which is null on success. A canceled request skips the callback.
 */
using System;
using Port.Worker;

namespace Port.Rest
{
	internal class PostJobOut : Output
	{
		private readonly ICancelable canceleable;
		private readonly Exception exception;
		private readonly Action<PostJobOutput> cb;

		public PostJobOut(ICancelable canceleable, Exception ex, Action<PostJobOutput> cb)
		{
			this.canceleable = canceleable;
			this.exception = ex;
			this.cb = cb;
		}

		public override void Run(Api api)
		{
			if (canceleable != null && canceleable.IsCanceled())
			{
				return;
			}

			cb?.Invoke(new PostJobOutput{ exception = this.exception });
		}
	}
}
