/*
 * Keeps a running average of absolute sample values over a ring buffer, and the peak of each pass
 * through it.
 */
using System;

namespace Wild.Voice
{
	// Amplitude of the last half second of samples: average, peak, and the peaks' average since the last reset
	public class LevelMeterFloat : LevelMeter, Processor<float>
	{
		readonly float[] prevValues;
		readonly int bufferSize;
		int prevValuesHead;
		float ampSum;
		float ampPeak;
		float accumAvgPeakAmpSum;
		int accumAvgPeakAmpCount;

		internal LevelMeterFloat(int samplingRate, int numChannels)
		{
			// Half a second of interleaved samples: 48000 Hz stereo gives 48000 slots.
			bufferSize = Math.Max(1, samplingRate * numChannels / 2);
			prevValues = new float[bufferSize];
		}

		public float CurrentAvgAmp => ampSum / bufferSize;
		public float CurrentPeakAmp { get; private set; }
		public float AccumAvgPeakAmp => accumAvgPeakAmpCount == 0 ? 0 : accumAvgPeakAmpSum / accumAvgPeakAmpCount;

		public void ResetAccumAvgPeakAmp()
		{
			accumAvgPeakAmpSum = 0;
			accumAvgPeakAmpCount = 0;
			ampPeak = 0;
		}

		public void process(float[] buf)
		{
			foreach (var v in buf)
			{
				var a = v < 0 ? -v : v;
				// The running sum adds the new amplitude and drops the one it overwrites; until
				// the buffer fills, empty slots count as zero in CurrentAvgAmp.
				ampSum = ampSum + a - prevValues[prevValuesHead];
				prevValues[prevValuesHead] = a;
				if (ampPeak < a)
					ampPeak = a;
				// Each time the head returns to slot 0, the peak so far is published and added to
				// the accumulated average.
				if (prevValuesHead == 0)
				{
					CurrentPeakAmp = ampPeak;
					ampPeak = 0;
					accumAvgPeakAmpSum += CurrentPeakAmp;
					accumAvgPeakAmpCount++;
				}
				prevValuesHead = (prevValuesHead + 1) % bufferSize;
			}
		}
	}
}
