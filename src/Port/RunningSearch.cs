using System.Threading;

namespace Port
{
	public class RunningSearch
	{
		// Underlying C# cancellation token
		readonly CancellationTokenSource cancellation;

		// Construct from C# cancellation token
		internal RunningSearch(CancellationTokenSource cancellation)
		{
			this.cancellation = cancellation;
		}

		/// <summary>
		/// Requests cancellation on the source; a second call has no further effect.
		/// </summary>
		public void Cancel()
		{
			cancellation.Cancel();
		}
	}
}
