/*
 * Contract for running a single Port.Worker Input as one unit of work.
 */
using Port.Worker;

namespace Port
{
	public interface IWorkRunner
	{
		void RunWork(Input input);
	}
}
