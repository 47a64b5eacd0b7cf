/*
 * Keeps a boolean in a long so Interlocked can read and swap it atomically between threads.
 */
using System.Threading;
using Boolean = System.Boolean;

namespace Port.Async
{
	internal class AtomicBool
	{
		// Atomic Boolean Construct
		private const long empty = 0;
		private const long full = 1;
		private long _state;

		public bool isTrue => Interlocked.Read( ref _state) == full;
		
		public bool isFalse => !isTrue;
		
		/// <summary>
		/// Both setters return the value held before the swap, so SetToTrue returns false only to
		/// the caller that changed it from false.
		/// </summary>
		public Boolean SetToTrue() => Interlocked.Exchange( ref _state, full) == full;
		public Boolean SetToFalse() => Interlocked.Exchange( ref _state, empty) == full;
	}
}
