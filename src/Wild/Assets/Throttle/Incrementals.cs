/*
 * Runs queued incremental tasks front first in small time slices, keeping unfinished work at the
 * head of the queue.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Port;

namespace Wild.Assets.Throttle
{
	class Incrementals
	{
		private readonly List<IIncremental> incrementals = new List<IIncremental>();
		private readonly Stopwatch stopwatch = new Stopwatch();

		public void AddIncremental(IIncremental i)
		{
			if (i == null)
			{
				return;
			}
			incrementals.Add(i);
		}

		public void Increment(Api api)
		{
			if (incrementals.Count < 1)
			{
				return;
			}
			int i = 0;

			stopwatch.Restart();
			while (i < incrementals.Count)
			{
				bool again = incrementals[i].Increment(api);
				// Elapsed time is read after every task, so the time limit can only end the loop
				// between tasks.
				long end = (int)stopwatch.ElapsedMilliseconds;
				if (again)
				{
					// A task that asks to run again stays first and is retried on the next call.
					break;
				}
				i++;
				// After more than 1 ms the loop stops. Tasks already finished are still counted.
				if (end > 1)
				{
					break;
				}
			}

			if (i > 0)
			{
				// Finished tasks are removed in one call, which keeps list shifting low.
				incrementals.RemoveRange(0, i);
			}
		}
	}
}
