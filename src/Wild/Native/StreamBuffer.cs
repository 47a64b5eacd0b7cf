/*
 * Lends native encoders a pinned managed array and copies what they fill into a Stream. The Start
 * flush allocates and pins the array and returns its address; later flushes write buffer.size
 * bytes; the End flush clears the record and disposes, unpinning and closing the stream unless
 * leaveOpen.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Wild.Native
{
    public class StreamBuffer : IStreamBuffer, IDisposable
    {
        readonly Stream stream;
        readonly bool leaveOpen;
        readonly uint bufferSize;

        GCHandle managedBufferHandle;
        byte[] managedBuffer;

        public void Flush(ref BufferInfo buffer, FlushFlags flags)
        {
            if ( flags.HasFlag( FlushFlags.Start ) )
            {
                managedBuffer = new byte[bufferSize];
                managedBufferHandle = GCHandle.Alloc( managedBuffer, GCHandleType.Pinned );

                buffer.ptr = managedBufferHandle.AddrOfPinnedObject();
                buffer.size = bufferSize;
            }
            else
            {
                // With bufferSize 4096, a flush reporting size 1000 writes bytes 0 to 999, then
                // size is reset to 4096 below so the next fill has full capacity.
                stream.Write( managedBuffer, 0, (int) buffer.size );
            }

            if ( flags.HasFlag( FlushFlags.End ) )
            {
                buffer.ptr = IntPtr.Zero;
                buffer.size = 0;
                this.Dispose();
            }
            else
            {
                buffer.size = bufferSize;
            }
        }

        public StreamBuffer( Stream stream, uint bufferSize = 4096, bool leaveOpen = false )
        {
            this.stream     = stream;
            this.bufferSize = bufferSize;
            this.leaveOpen  = leaveOpen;
        }

        public void Dispose()
        {
            if ( managedBufferHandle.IsAllocated )
            {
                managedBufferHandle.Free();
            }
            if ( !leaveOpen )
            {
                stream.Dispose();
            }
        }
    }
}
