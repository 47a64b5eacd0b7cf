/*
 * End is the single exit. Finish with a result, Finish with an exception and a cancel on the
 * source all go through it, and under a lock on the source the first of them wins while later ones
 * are ignored.
 */
using System;
using System.Threading;

namespace Wild
{
	// Work that ends later with a result, an error or a cancel (through its source); OnFinished is told once.
	public class AsyncJob<T>
	{
		public enum Status { Running, Finished, Failed, Canceled }

		public readonly CancellationTokenSource source;
		public Status status { get; private set; }
		public T result { get; private set; }
		public Exception exception { get; private set; }
		public event Action<AsyncJob<T>> OnFinished;

		public AsyncJob(CancellationTokenSource source = null)
		{
			this.source = source ?? new CancellationTokenSource();
			// If the source is already canceled, Register runs this callback immediately. The job
			// is then Canceled before the constructor returns and before any OnFinished handler
			// can be attached.
			this.source.Token.Register(() => End(Status.Canceled, default, null));
		}

		public void Cancel()
		{
			source.Cancel();
		}

		public void Finish(T result)
		{
			End(Status.Finished, result, null);
		}

		public void Finish(Exception exception)
		{
			End(Status.Failed, default, exception);
		}

		void End(Status status, T result, Exception exception)
		{
			lock (source)
			{
				if (this.status != Status.Running)
					return;
				this.status = status;
				this.result = result;
				this.exception = exception;
			}
			// OnFinished is invoked after the lock is released, and it fires only for the call
			// that actually ended the job.
			OnFinished?.Invoke(this);
		}
	}
}
