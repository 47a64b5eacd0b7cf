/*
 * Bundles a Progress value with a CancellationTokenSource so both travel as one struct argument.
 */
using System.Threading;

namespace Port
{
	internal struct ConstructOpParams
	{
		public Progress progress;
		public CancellationTokenSource cancellation;
	}
}
