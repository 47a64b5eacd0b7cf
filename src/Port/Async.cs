/*
 * Adapts a CancellationTokenSource to ICancelable: Cancel requests cancellation on the source, and
 * IsCanceled reports whether that has been requested.
 */
using System.Threading;
using System.Runtime.CompilerServices;

namespace Port
{
	public class TAPCancelableAdapter : ICancelable
	{
		readonly CancellationTokenSource source;

		public TAPCancelableAdapter(CancellationTokenSource source)
		{
			this.source = source;
		}

		public void Cancel()
		{
			source.Cancel();
		}

		public bool IsCanceled()
		{
			return source.IsCancellationRequested;
		}
	}
}
