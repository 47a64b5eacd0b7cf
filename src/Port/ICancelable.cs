/*
 * Cancellation contract with one call that cancels and one query for the canceled state.
 */
namespace Port
{
	public interface ICancelable
	{
		void Cancel();
		bool IsCanceled();
	}
}
