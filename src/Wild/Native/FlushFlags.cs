/*
 * Types shared by the native image streaming code: flag and result enums passed to and from native
 * callbacks, the pointer-and-size buffer record those callbacks fill in, and interfaces for
 * managed output sinks. Start and End are separate bits, so one call can carry both.
 */
using System;

namespace Wild.Native {
    public enum FlushFlags: uint
    {
        None = 0,
        Start = 1 << 0,
        End = 1 << 1
    }
    public enum FlushResult: uint
    {
        Success = 0,
        Abort = 1
    }

    public struct BufferInfo
    {
        public IntPtr ptr;
        public uint size;
    }

    internal delegate FlushResult FlushBufferCallback(IntPtr data, ref BufferInfo buffer, FlushFlags flags);

    public interface IStreamBuffer
    {
        void Flush(ref BufferInfo buffer, FlushFlags flags);
    }

    internal interface IStreamBufferRing {
        int  AllocBuffer( ref BufferInfo buffer );
        void FreeBuffer(int handle);
    }
}
