/*
 * Decides whether a sample stream holds speech. Each buffer sets Detected when any value rises
 * above Threshold, and clears it once more than ActivityDelayMs worth of values in a row stayed at
 * or below it. That delay is counted in values: sampling rate times channel count.
 */
using System;

namespace Wild.Voice
{
	// Speech detection on raw samples: Detected while values pass Threshold, until ActivityDelayMs of quiet
	public abstract class VoiceDetector<T> : VoiceDetector, Processor<T>
	{
		protected int autoSilenceCounter = 0;
		protected int valuesCountPerSec;
		protected int activityDelayValuesCount;
		int activityDelay;

		internal VoiceDetector(int samplingRate, int numChannels)
		{
			valuesCountPerSec = samplingRate * numChannels;
			ActivityDelayMs = 500;
			On = true;
		}

		public bool On { get; set; }
		public float Threshold { get; set; }
		public bool Detected { get; protected set; }

		public int ActivityDelayMs
		{
			get { return activityDelay; }
			set
			{
				activityDelay = value;
				// For example, 500 ms at 48000 Hz stereo gives 500 * 96000 / 1000 = 48000 values.
				activityDelayValuesCount = value * valuesCountPerSec / 1000;
			}
		}

		public abstract void process(T[] buffer);
	}

	public class VoiceDetectorFloat : VoiceDetector<float>
	{
		internal VoiceDetectorFloat(int samplingRate, int numChannels) : base(samplingRate, numChannels)
		{
			Threshold = 0.01f;
		}

		public override void process(float[] buffer)
		{
			if (On == true)
			{
				foreach (float s in buffer)
				{
					if (s > Threshold)
					{
						Detected = true;
						autoSilenceCounter = 0;
					}
					else
					{
						autoSilenceCounter++;
					}
				}

				// This is checked once per buffer, so Detected clears only at the end of a buffer.
				if (autoSilenceCounter > activityDelayValuesCount)
				{
					Detected = false;
				}
			}
			else
			{
				Detected = false;
			}
		}
	}
}
