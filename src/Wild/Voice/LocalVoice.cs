using System;

namespace Wild.Voice
{
	// A microphone (or clip) sent to the other players: each frame of its source is measured (LevelMeter), checked
	// for speech (VoiceDetector, calibrated on request), shown locally and, while transmitting, sent on.
	public class LocalVoice
	{
		// stands in where no voice could be made: transmits nothing
		public static readonly LocalVoice Dummy = new LocalVoice();

		readonly VoiceClient voiceClient;
		readonly IAudioStream<float> source;
		readonly VoiceInfo info;
		readonly float[] serviceBuffer;
		readonly LevelMeterFloat levelMeter;
		readonly VoiceDetectorFloat voiceDetector;
		readonly object frameLock = new object();
		int voiceDetectorCalibrateCount;
		byte evNumber;
		bool removed;

		/// <summary>
		/// Sizes of 1 keep both meters valid. The null client, info and source make RemoveSelf,
		/// Service and calibration return early.
		/// </summary>
		LocalVoice()
		{
			levelMeter = new LevelMeterFloat(1, 1);
			voiceDetector = new VoiceDetectorFloat(1, 1);
		}

		internal LocalVoice(VoiceClient voiceClient, byte id, IAudioStream<float> source, VoiceInfo info)
		{
			this.voiceClient = voiceClient;
			this.Id = id;
			this.source = source;
			this.info = info;
			levelMeter = new LevelMeterFloat(info.samplingRate, info.channels);
			voiceDetector = new VoiceDetectorFloat(info.samplingRate, info.channels);

			// Pulling sources reuse one frame-sized buffer in Service, while pushing sources call
			// OnFrame themselves.
			if (source.NeedsService)
				serviceBuffer = new float[info.frameSize];
			else
				source.OnDataAvailable += OnFrame;
		}

		public byte Id { get; }

		public bool Transmit { get; set; }

		public bool IsTransmitting => Transmit && (!voiceDetector.On || voiceDetector.Detected);

		public LevelMeter LevelMeter => levelMeter;

		public VoiceDetector VoiceDetector => voiceDetector;

		public bool VoiceDetectorCalibrating => voiceDetectorCalibrateCount > 0;

		// sets the detector's threshold from the levels of the next durationMs
		public void VoiceDetectorCalibrate(int durationMs)
		{
			if (info == null)
				return;
			lock (frameLock)
			{
				// Counted in values, e.g. 48000 Hz mono over 1000 ms gives 48000.
				voiceDetectorCalibrateCount = info.samplingRate * info.channels * durationMs / 1000;
				levelMeter.ResetAccumAvgPeakAmp();
			}
		}

		public void RemoveSelf()
		{
			if (voiceClient == null || removed)
				return;
			// Set first so that frames arriving during removal are dropped.
			removed = true;
			if (!source.NeedsService)
				source.OnDataAvailable -= OnFrame;
			voiceClient.RemoveLocalVoice(this);
			source.Dispose();
		}

		internal void Service()
		{
			if (serviceBuffer == null || removed)
				return;
			while (source.GetData(serviceBuffer))
			{
				OnFrame(serviceBuffer);
			}
		}

		// on the source's thread for pushing sources
		void OnFrame(float[] buffer)
		{
			if (removed)
				return;
			// Copied because Service refills the same buffer on the next GetData, and the frame is
			// handed on to other threads.
			var frame = (float[])buffer.Clone();
			bool send;
			byte ev;
			lock (frameLock)
			{
				levelMeter.process(frame);
				if (voiceDetectorCalibrateCount != 0)
				{
					voiceDetectorCalibrateCount -= frame.Length;
					if (voiceDetectorCalibrateCount <= 0)
					{
						voiceDetectorCalibrateCount = 0;
						// Calibration ends on a frame boundary, so it may run past durationMs. The
						// threshold becomes twice the average of the half-second peaks since the
						// reset.
						voiceDetector.Threshold = levelMeter.AccumAvgPeakAmp * 2;
					}
				}
				voiceDetector.process(frame);
				send = IsTransmitting;
				// The number advances only for sent frames and wraps at 256; the receiver counts
				// gaps from it.
				ev = send ? evNumber++ : evNumber;
			}

			voiceClient.frontend.OnLocalFrameThreaded(frame);
			if (send)
			{
				voiceClient.frontend.SendFrameThreaded(new object[] { Id, ev, frame });
			}
		}
	}
}
