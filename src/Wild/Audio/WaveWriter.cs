/*
 * Writes a WAVE file to a seekable stream. WriteHeaderChunks writes the header with zero size
 * placeholders and chooses 16-bit PCM or 32-bit float samples. Write appends samples and counts
 * their bytes. Dispose seeks back to fill in the RIFF and data sizes. WriteHeaderChunks must run
 * first, because it picks the sample writer that Write calls.
 */
namespace Wild.Audio
{
	using System.IO;
	
	
	
	public class WaveWriter : System.IDisposable
	{
		public enum Format : ushort
		{
			PCM = WAVE_FORMAT_PCM,
			FLOAT = WAVE_FORMAT_IEEE_FLOAT
		}
		
		
		private const uint RIFF = 0x46464952;
		private const uint WAVE = 0x45564157;
		private const uint fmt_ = 0x20746d66;
		private const uint data = 0x61746164;
		
		
		private const ushort WAVE_FORMAT_PCM = 1;
		private const ushort WAVE_FORMAT_IEEE_FLOAT = 3;
		
		
		private Stream stream;
		
		private BinaryWriter writer;
		
		private System.Action<float[]> WriteFmt;
		
		private uint riffSize;
		
		private uint dataSize;
		
		
		public WaveWriter(Stream stream)
		{
			// Seeking is required because the chunk sizes can only be filled in after all samples
			// have been written.
			if(!stream.CanSeek)
				throw new System.ArgumentException("Stream must be seekable");
			
			this.stream = stream;
			this.writer = new BinaryWriter(stream);
		}
		
		public void WriteHeaderChunks(ushort channels, uint sampleRate, Format fmt)
		{
			writer.Write(RIFF);
			writer.Write(0); // filesize-8
			writer.Write(WAVE);
			writer.Write(fmt_);
			writer.Write(16); // fmt chunk size
			writer.Write((ushort)fmt);
			writer.Write(channels);
			writer.Write(sampleRate);
			
			ushort bytesPerSample;
			
			switch(fmt)
			{
			case Format.PCM:
				WriteFmt = WriteShort;
				bytesPerSample = 2;
				break;
				
			case Format.FLOAT:
				WriteFmt = WriteFloat;
				bytesPerSample = 4;
				break;
				
			default:
				throw new System.ArgumentException("Unhandled format");
			}
			
			// For example, stereo PCM at 44100 Hz gives 16 bits per sample, a block align of 2*2 =
			// 4 and a byte rate of 44100*4 = 176400.
			ushort bitsPerSample = (ushort)(8 * bytesPerSample);
			ushort blockAlign = (ushort)(channels * bytesPerSample);
			uint bitRate = sampleRate * blockAlign;
			
			writer.Write(bitRate);
			writer.Write(blockAlign);
			writer.Write(bitsPerSample);
			
			writer.Write(data);
			writer.Write(0); // data chunk size
			
			// The header is 44 bytes long, and the RIFF size leaves out its first 8 bytes, so it
			// starts at 36 and grows with each sample byte.
			riffSize = 36;
		}
		
		private void PatchChunkSizes()
		{
			// Zero means either no header was written or the sizes were already patched, so the
			// stream is left alone.
			if(riffSize == 0)
				return;
			
			if(dataSize % 1 != 0)
			{
				writer.Write((byte)0);
				riffSize++;
				dataSize++;
			}
			
			writer.Seek(4, SeekOrigin.Begin);
			writer.Write(riffSize);
			// The data chunk's size field sits at byte 40 of the 44-byte header.
			writer.Seek(40, SeekOrigin.Begin);
			writer.Write(dataSize);
			
			riffSize = 0;
			dataSize = 0;
		}
		
		private void WriteFloat(float[] data)
		{
			for(int i = 0; i < data.Length; i++)
				writer.Write(data[i]);
			
			uint bytesWritten = (uint)(4 * data.Length);
			
			dataSize += bytesWritten;
			riffSize += bytesWritten;
		}
		
		private void WriteShort(float[] data)
		{
			for(int i = 0; i < data.Length; i++)
			{
				float f = System.Math.Max(-1f, System.Math.Min(1f, data[i]));
				
				// Adding 0.5 toward the sign before the truncating cast rounds to the nearest
				// value: 0.5 becomes 16384 and -1 becomes -32767.
				short s = (short)(f * 32767 + (f >= 0 ? 0.5f : -0.5f));
				
				writer.Write(s);
			}
			
			uint bytesWritten = (uint)(2 * data.Length);
			
			dataSize += bytesWritten;
			riffSize += bytesWritten;
		}
		
		public void Write(float[] data)
		{
			WriteFmt(data);
		}
		
		public void Dispose()
		{
			PatchChunkSizes();
			writer.Dispose();
		}
	}
}
