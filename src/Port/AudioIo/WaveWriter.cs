/*
	WaveWriter is a basic implementation of the PCM (16 bit) and FLOAT format Wave
	file writer.
 
	Only the basic 'fmt' and 'data' chunks are written.  The chunk sizes are
	patched in when the writer is disposed.
*/
using System;
using System.IO;

namespace Port.AudioIo
{
    /// <summary>
    /// WriteHeaderChunks must be called once before Write. Until then WriteFmt is null and Write
    /// throws. Dispose writes the real chunk sizes.
    /// </summary>
    public class WaveWriter : IDisposable
    {
        public enum Format : ushort
        {
            PCM = 1,
            FLOAT = 3,
        };

        const uint RIFF = 0x46464952u;
        const uint WAVE = 0x45564157u;
        const uint fmt_ = 0x20746d66u;
        const uint data = 0x61746164u;

        const ushort WAVE_FORMAT_PCM = 0x0001;
        const ushort WAVE_FORMAT_IEEE_FLOAT = 0x0003;

        Stream stream;
        BinaryWriter writer;
        Action<float[]> WriteFmt;

        uint riffSize = 0;
        uint dataSize = 0;


        public WaveWriter(Stream stream)
        {
            // PatchChunkSizes seeks back to bytes 4 and 40, so a forward-only stream cannot be
            // finished.
            if ( !stream.CanSeek )
                throw new ArgumentException("Stream must be seekable");

            this.stream = stream;
            this.writer = new BinaryWriter(stream);
        }
        
        public void WriteHeaderChunks(ushort channels, uint sampleRate, Format fmt)
        {

            // This is the beginning and parts of the HEADER chunk.
            writer.Write( RIFF ); 

            // this is a temporary placeholder size. Pos 4
            writer.Write( 0 );

            writer.Write( WAVE ); // Pos 8
            
            writer.Write( fmt_ ); // Pos 12
            // size of fmt_ is 16
            writer.Write( 16 );  // Pos 16

            // 'AudioFormat'
            writer.Write((ushort)fmt);
            
            // 'Channels'
            writer.Write( channels );
            
            // 'SampleRate'
            writer.Write( sampleRate );

            // Number of bytes per SAMPLE, independent of channels
            ushort bytesPerSample;
            // The format chooses both the sample writer and the sample width. PCM uses 2 bytes and
            // FLOAT uses 4.
            switch (fmt)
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
                    throw new ArgumentException("Unhandled format");
            }
            
            ushort bitsPerSample = (ushort)(8 * bytesPerSample);
    
            // To compute the Bytes per channel itterate, you use the 'bytesPerSample' multiplied by the 'channels' value.
            ushort bytesChannel = (ushort)(channels * bytesPerSample);

            // Average bytes per second (AvgBytesPerSec), which is the same thing as 'avgIterationSize'
            uint avgIterationSize = ( uint )( sampleRate * bytesChannel );
            // Example: 44100 Hz stereo PCM gives bytesChannel 4 and 176400 bytes per second.
            writer.Write( avgIterationSize );
            
            // 'BlockAlign'
            writer.Write( bytesChannel );
            
            // 'BitsPerSample.
            writer.Write( bitsPerSample );

            // The data chunk id sits at byte 36, and its size placeholder at byte 40, which
            // PatchChunkSizes later overwrites.
            writer.Write(data);
            writer.Write(0);

            // 36 is the 44-byte header minus the 8 bytes of "RIFF" and its size field. A nonzero
            // value also marks that a header exists to patch.
            riffSize = 36;
        }

        // Tools to finish off the writing of the file within the constraints of the RIFF format.
        private void PatchChunkSizes()
        {
            if (riffSize == 0) return; // No header written, or already patched.
            
            //   RIFF size must be even; pad if data length is odd
            if (dataSize % 2 != 0)
            {
                writer.Write((byte)0); // padding
                riffSize += 1;
                dataSize += 1;
            }

            // RIFF size goes at byte 4
            writer.Seek(4, SeekOrigin.Begin);
            writer.Write(riffSize);

            // data size goes at byte 40
            writer.Seek(40, SeekOrigin.Begin);
            writer.Write(dataSize);

            // Zeroing these makes a second Dispose skip patching.
            riffSize = 0;
            dataSize = 0;
        }
        
        private void WriteFloat(float[] data)
        {
            for (int i = 0; i < data.Length; i++)
                writer.Write(data[i]);

            uint bytesWritten = (uint)(4 * data.Length);
            dataSize += bytesWritten;
            riffSize += bytesWritten;
        }
        
        private void WriteShort(float[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                float sample = Math.Max(-1f, Math.Min(1f, data[i]));
                // Clamped to [-1, 1], then rounded half away from zero. For example, 0.5 becomes
                // 16384 and -1 becomes -32767, so -32768 is never produced.
                short pcm16 = (short)(sample * 32767.0f + (sample >= 0f ? .5f : -.5f));
                writer.Write(pcm16);
            }

            uint bytesWritten = (uint)(2 * data.Length);
            dataSize += bytesWritten;
            riffSize += bytesWritten;
        }
        
        public void Write(float[] data) { WriteFmt( data ); }
        
        public void Dispose()
        {
            // Patch before disposing, because disposing the BinaryWriter also closes the stream it
            // writes through.
            PatchChunkSizes();
            writer.Dispose();
        }
    }
}
