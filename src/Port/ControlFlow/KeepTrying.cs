using System;
using System.Diagnostics;

namespace Port.ControlFlow
{
	/**
		KeepTrying a polling loop engine, with a fixed manually driven state machine suitable for managing things like:
		
		Automatic timeouts, transparent retries and periodic polling, which are the common modes it uses.
		
		You poll until you either succeed or fail.
		The failure reason can be either "Timed-Out" after a specified time or "Retries Exhausted", i.e based on count.
	*/
	public class KeepTrying
	{
		/// <summary>
		/// A default Settings has count 0 and milliseconds 0, which means a single attempt.
		/// </summary>
		public struct Settings
		{
			/* Retries end when 'count' (if >= 1) is reached or 'milliseconds' (if > 0) have elapsed.  With neither, there is one attempt. */
			public int  count  { get; set; }
			public long milliseconds  { get; set; }
			public bool oneAttempt => count < 1 && milliseconds < 1;

			public static Settings ForCount(int count) { return new Settings(count); }
			public static Settings ForDuration(long milliseconds) { return new Settings(-1, milliseconds); }

			public Settings( int count, long milliseconds = -1 )
			{
				this.count = count;
				this.milliseconds = milliseconds;
			}
		}

		public readonly Settings settings;
		
		public Func<bool> attempt;
		public Action     onOk;
		public Action     onFailed;
		
		public bool stopped { get; set; }

		private bool finished;
		private int count;
		private Stopwatch stopwatch;

		public long elapsed => stopwatch?.ElapsedMilliseconds ?? 0;
		
		public KeepTrying( Settings settings, Func<bool> attempt, Action onOk = null, Action onFailed = null )
		{
			this.settings = settings;
			this.attempt = attempt;
			this.onOk = onOk;
			this.onFailed = onFailed;
		}

		private bool first = true;

		/// <summary>
		/// Returns true while the caller should poll again. Returns false once finished or stopped,
		/// or when there is no attempt delegate.
		/// </summary>
		public bool Attempt()
		{
			if ( stopped ) return false;
			if ( finished ) return false;
			if ( attempt == null ) return false;

			if ( first )
			{
				first = false;

				if ( !attempt.Invoke() )
				{
					// stopped is checked again after each invocation because the attempt delegate
					// may set it; in that case no callback runs.
					if ( stopped ) return false;

					// This is a one-shot operation.
					// onFailed is invoked;  finished is set, so returns false hereafter.
					if ( settings.oneAttempt )
					{
						finished = true;
						onFailed?.Invoke();
						return false;
					}

					// Count-based or duration-based operations.  These can continue to be polled.
					count = 0;
					// Both limits are measured from this first failure: count starts at zero here
					// and so does the stopwatch.
					if ( settings.milliseconds > 0 )
					{
						stopwatch = new Stopwatch();
						stopwatch.Start();
					}

					// Returns true to polling.
					return true;
				}

				// If the initial attempt works, there is no need to wait. 
				// In this case, onOk is invoked, and polls end.
				if ( stopped ) return false;
				finished = true;
				onOk?.Invoke();
				return false;

			} // End first poll.
			
			// Second and more polls.
			if ( attempt.Invoke() )
			{
				if ( stopped ) return false;
				finished = true;
				onOk?.Invoke();
				return false;
			}
			
			if ( stopped ) return false;

			// Only failures after the first are counted, so a count of 3 allows 4 attempts in
			// total.
			count++;

			if ( stopped ) return false;

			// With both limits set, whichever is reached first ends the retries. onFailed runs
			// once, and later calls return false.
			if ( OutOfRetries() )
			{
				finished = true;
				onFailed?.Invoke();
				return false;
			}
			
			return true;
		}

		private bool OutOfRetries()
		{
			if ( settings.count > 0 )
			{
				if ( count >= settings.count ) return true;
			}
	
			if ( stopwatch != null )
			{
				if ( stopwatch.ElapsedMilliseconds >= settings.milliseconds )
				{
					stopwatch.Stop();
					return true;
				}
			}

			return false;
		}
	}
}
