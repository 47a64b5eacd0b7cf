/*
 * Describes the format of an audio voice stream, namely sample rate, channel count, frame duration
 * in microseconds and bitrate, and round-trips it through JSON. Frame sizes in samples are derived
 * from these values.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild.Voice
{
	public class VoiceInfo : ISerializer, IBinarySerializer
	{
		public const string ClassType = "Vi";

		public VoiceInfo() {}
		public VoiceInfo(int samplingRate, int channels, int frameDurationUs, int bitrate)
		{
			this.voiceId = 0;
			this.samplingRate = samplingRate;
			this.channels = channels;
			this.frameDurationUs = frameDurationUs;
			this.bitrate = bitrate;
		}

		public byte voiceId { get; set; }
		public int samplingRate { get; private set; } // Hz
		public int channels { get; private set; }
		public int frameDurationUs { get; private set; }
		public int bitrate { get; private set; } // bps

		public static int FrameSamples(int sampleRate, int frameDurationUs)
		{
			// Samples per channel in one frame; the long arithmetic avoids int overflow before the
			// division. For example, 48000 Hz and 20000 us give 48000*20000/1000000 = 960.
			return (int)((long)sampleRate * (long)frameDurationUs / 1000000L);
		}

		public int frameDurationSamples => VoiceInfo.FrameSamples(samplingRate, frameDurationUs);
		/// <summary>
		/// Samples across all channels in one frame, for example 960 × 2 channels = 1920.
		/// </summary>
		public int frameSize => frameDurationSamples * channels;

		public string Type()
		{
			return ClassType;
		}

		public string Flatten(IKeyFilter filter = null)
		{
			return SerializeToJson(filter).ToString();
		}

		public void Unflatten(string data)
		{
			// Text that fails to parse is swallowed and the fields stay as they were;
			// DeserializeFromJson also swallows its own errors, so an update can stop partway.
			try
			{
				DeserializeFromJson(JSON.Parse(data));
			}
			catch (Exception) { }
		}

		public JSONNode SerializeToJson(IKeyFilter filter = null)
		{
			JSONNode node = JSONNode.Parse("{}");
			node["voiceId"].AsInt = voiceId;
			node["samplingRate"].AsInt = samplingRate;
			node["channels"].AsInt = channels;
			node["frameDurationUs"].AsInt = frameDurationUs;
			node["bitrate"].AsInt = bitrate;
			return node;
		}

		public void DeserializeFromJson(JSONNode node)
		{
			try
			{
				// The cast keeps only the low byte, so 300 becomes 44.
				this.voiceId = (byte)node["voiceId"].AsInt;
				this.samplingRate = node["samplingRate"].AsInt;
				this.channels = node["channels"].AsInt;
				this.frameDurationUs = node["frameDurationUs"].AsInt;
				this.bitrate = node["bitrate"].AsInt;
			}
			catch (Exception) { }
		}

		public void SerializeToBytes(ByteSerializer bs)
		{
		}

		public virtual void DeserializeFromBytes(ByteSerializer bs)
		{
		}
	}
}
