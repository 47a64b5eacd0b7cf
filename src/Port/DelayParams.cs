/*
 * Pairs an Api reference with a CancellationTokenSource so both pass as one struct argument.
 */
using System.Threading;

namespace Port
{
	public struct DelayParams
	{
		public Api api;
		public CancellationTokenSource cancellation;
	}
}
