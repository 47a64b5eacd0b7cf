using System.Collections;
using System.Collections.Generic;

namespace Wild
{
	// Recent samples (time since the previous sample, value), newest first, kept while they reach no further
	// back than deltaTimeLimit seconds (the oldest kept sample is the one that crosses it).
	public class ValueHistory<T> : IEnumerable<(float, T)>
	{
		public float deltaTimeLimit = 1f;
		readonly LinkedList<(float, T)> samples = new LinkedList<(float, T)>();
		float totalTime;

		public int Count => samples.Count;

		public void AddValue(float deltaTime, T value)
		{
			samples.AddFirst((deltaTime, value));
			totalTime += deltaTime;
			// At least one sample is always kept. Example with a limit of 1: three 0.4 samples
			// total 1.2, and 1.2 - 0.4 = 0.8 keeps all. A fourth gives 1.6, 1.6 - 0.4 = 1.2 drops
			// the oldest, then 0.8 stops.
			while (samples.Count > 1 && totalTime - samples.Last.Value.Item1 >= deltaTimeLimit)
			{
				totalTime -= samples.Last.Value.Item1;
				samples.RemoveLast();
			}
		}

		public void Clear()
		{
			samples.Clear();
			totalTime = 0;
		}

		public IEnumerator<(float, T)> GetEnumerator() => samples.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
