/*
 * Implements cancellation as a thread-safe flag; Cancel sets it and nothing in this class clears
 * it, so later checks keep reporting canceled.
 */
namespace Port.Async
{
	public class Cancelable : ICancelable
	{
		private readonly AtomicBool b = new AtomicBool();

		#region ICancelable Implementation.
		
		public void Cancel() { b.SetToTrue(); }

		public bool IsCanceled() { return b.isTrue; }
		
		#endregion
	}
}
