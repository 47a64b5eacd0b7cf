/*
 * Binds the ws_native_image decoder and its JPEG and PNG encoders. Decoding goes CreateFromBuffer,
 * GetHeader, Decompress into caller memory, then Destroy on the returned pointer. Encoding passes
 * the target object to native code as a GCHandle pointer together with a static callback; the
 * callback turns the pointer back into the object and writes output to it, and the handle is freed
 * once the native call returns. JPEG output goes through an IStreamBuffer that lends the encoder a
 * pinned managed buffer, while PNG output is copied straight from native memory into a Stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using AOT;

namespace Wild.Native
{
    public enum ImageResult : int
    {
        Success = 0,
        Error = -1
    }

    public static class Image
    {
        private const string libname = "ws_native_image";

        public enum FileFormat : uint
        {
            Unknown = 0,
            Jpeg = 1,
            Png = 2,
            unknown = Unknown, JPG = Jpeg, PNG = Png // the names 007 calls
        }

        public enum TextureFormat : uint
        {
            RGBA32 = 0,
            RGB24 = 1,
            BGRA32 = 2,
            Auto = RGBA32, kRGB = RGBA32 // the names 007 calls, both with 4-byte RGBA pixels (header.components = 3 written)
        }

        /// <summary>
        /// Sequential layout with Pack = 8 so the three uints line up with the native header;
        /// IsValid treats a zero width, height or component count as no usable image.
        /// </summary>
        [StructLayout( LayoutKind.Sequential, Pack = 8 )]
        public struct WSNativeImageHeader
        {
            public uint width;
            public uint height;
            public uint components;

            public bool IsValid()
            {
                return width > 0 && height > 0 && components > 0;
            }
        }   

        // CreateFromBuffer: 
        // Returns either a pointer to an internal ws_native_image struct.
        // If the function fails, the function returns 0.
        [DllImport(libname, EntryPoint = "WSNativeImageReader_CreateFromBuffer", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe IntPtr CreateFromBuffer(byte* buffer, uint size, FileFormat formatHint);

        /// <summary>
        /// Same native entry point as the pointer overload; the runtime pins the byte array only
        /// for the duration of this call, so size must not exceed buffer.Length.
        /// </summary>
        [DllImport(libname, EntryPoint = "WSNativeImageReader_CreateFromBuffer", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateFromBuffer(byte[] buffer, uint size, FileFormat formatHint);

        // GetHeader: 
        // Copies internal header into provided output data
        // No return value, can't fail
        [DllImport(libname, EntryPoint = "WSNativeImageReader_GetHeader", CallingConvention = CallingConvention.Cdecl)]
        public static extern WSNativeImageHeader GetHeader(IntPtr wsNativeImage);

        // Decompress:
        // Decompresses WSNativeImage into provided output data, with the desired content format.
        [DllImport(libname, EntryPoint = "WSNativeImageReader_Decompress", CallingConvention = CallingConvention.Cdecl)]
        public static unsafe extern void Decompress(IntPtr wsNativeImage, TextureFormat dstFormat, byte* pixels, uint rowStride);

        /// <summary>
        /// Array form of Decompress on the same entry point; the array is pinned only while the
        /// call runs and native code writes the pixels into it directly.
        /// </summary>
        [DllImport(libname, EntryPoint = "WSNativeImageReader_Decompress", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Decompress(IntPtr wsNativeImage, TextureFormat dstFormat, byte[] pixels, uint rowStride);

        [DllImport(libname, EntryPoint = "WSNativeImageReader_Destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Destroy(IntPtr wsNativeImage);

        /// <summary>
        /// Same shape as FlushBufferCallback, which the JPEG imports take: the buffer is passed by
        /// ref so the callback can hand back a new pointer and capacity.
        /// </summary>
        private delegate FlushResult StreamBufferCallback(IntPtr handler, ref BufferInfo buffer, FlushFlags flags);
        /// <summary>
        /// Shape used by the PNG imports: the buffer arrives by value with no flags, so the
        /// callback can only read the bytes native code produced and cannot replace the buffer.
        /// </summary>
        private delegate FlushResult BufferWriteCallback(IntPtr data, BufferInfo buffer);

        [DllImport(libname, EntryPoint="JpegCompressToStream")]
        private static extern ImageResult JpegCompressToStream( ref WSNativeImageHeader info, TextureFormat srcFormat, IntPtr data, IntPtr callbackData, FlushBufferCallback callback );

        [DllImport(libname, EntryPoint="JpegCompressToStream")]
        private static extern ImageResult JpegCompressToStream( ref WSNativeImageHeader info, TextureFormat srcFormat, byte[] data, IntPtr callbackData, FlushBufferCallback callback );

        [DllImport(libname, EntryPoint="PNGCompressToStream")]
        private static extern ImageResult PNGCompressToStream( ref WSNativeImageHeader info, TextureFormat textureFormat, byte[] data, IntPtr callbackData, BufferWriteCallback writeCallback );

        [DllImport(libname, EntryPoint="PNGCompressToStream")]
        private static extern ImageResult PNGCompressToStream( ref WSNativeImageHeader info, TextureFormat textureFormat, IntPtr dataPtr, IntPtr callbackData, BufferWriteCallback writeCallback );

        /// <summary>
        /// Native-to-managed trampoline for JPEG output; any exception from Flush, including a
        /// failed cast of the handle target, is caught and returned as Abort instead of crossing
        /// into native code.
        /// </summary>
        [MonoPInvokeCallback(typeof(StreamBufferCallback))]
        private static FlushResult IStreamBufferCallback(IntPtr handlePtr, ref BufferInfo buffer, FlushFlags flags)
        {
            try
            {
                var h = GCHandle.FromIntPtr( handlePtr );
                IStreamBuffer streamBuffer = (IStreamBuffer) h.Target;

                streamBuffer.Flush(ref buffer, flags);
            }
            catch
            {
                return FlushResult.Abort;
            }

            return FlushResult.Success;
        }

        public static ImageResult JpegCompressToStreamBuffer(WSNativeImageHeader info, TextureFormat srcFormat, byte[] data, IStreamBuffer streamBuffer)
        {
            // A Normal GCHandle keeps streamBuffer reachable during the call and gives native code
            // an opaque pointer to it, since a managed reference cannot cross the boundary.
            var handle = GCHandle.Alloc(streamBuffer);
            var result = JpegCompressToStream( ref info, srcFormat, data, GCHandle.ToIntPtr( handle ), IStreamBufferCallback );

            // Freed right after the call, so the handle pointer is only valid while the native
            // encoder runs; the native result is returned unchanged.
            handle.Free();

            return result;
        }

        public static ImageResult JpegCompressToStreamBuffer(WSNativeImageHeader info, TextureFormat srcFormat, IntPtr dataPtr, IStreamBuffer streamBuffer)
        {
            var handle = GCHandle.Alloc(streamBuffer);
            var result = JpegCompressToStream( ref info, srcFormat, dataPtr, GCHandle.ToIntPtr( handle ), IStreamBufferCallback );

            handle.Free();

            return result;
        }

        public static ImageResult JpegCompressToStream( WSNativeImageHeader info, TextureFormat srcFormat, IntPtr data, Stream stream )
        {
            // leaveOpen is true so the End flush, which disposes the StreamBuffer, unpins its
            // 4096-byte array but leaves the caller's stream open.
            var streamBuffer = new StreamBuffer(stream, 4096, true);
            return JpegCompressToStreamBuffer( info, srcFormat, data, streamBuffer );
        }

        public static ImageResult JpegCompressToStream( WSNativeImageHeader info, TextureFormat srcFormat, byte[] data, Stream stream )
        {
            var streamBuffer = new StreamBuffer(stream, 4096, true);

            return JpegCompressToStreamBuffer( info, srcFormat, data, streamBuffer );
        }

        /// <summary>
        /// Wraps buffer.size bytes of native memory in a read-only stream view and copies them out;
        /// a size of zero copies nothing.
        /// </summary>
        unsafe static void WriteBufferToStream(BufferInfo buffer, Stream dstStream)
        {
            var stream = new UnmanagedMemoryStream( (byte*) buffer.ptr.ToPointer(), buffer.size );

            // offset and lenght is handled by the memory stream type.
            stream.CopyTo( dstStream );
        }

        /// <summary>
        /// PNG counterpart of IStreamBufferCallback: resolves the handle to the destination Stream
        /// and copies each chunk, returning Abort on any exception such as a failed write.
        /// </summary>
        [MonoPInvokeCallback(typeof(BufferWriteCallback))]
        private static FlushResult StreamWriteCallback(IntPtr data, BufferInfo buffer)
        {
            try {
                var h = GCHandle.FromIntPtr( data );
                Stream dstStream = (Stream) h.Target;

                WriteBufferToStream( buffer, dstStream );
            }
            catch ( Exception ) {
                return FlushResult.Abort;
            }

            return FlushResult.Success;
        }

        // The Stream type is the .NET standard stream API, can be a file, a memory buffer, or whatnot.
        public static ImageResult PNGCompressToStream(WSNativeImageHeader info, TextureFormat textureFormat, byte[] data, Stream stream)
        {
            // The handle's pointer is the callbackData that StreamWriteCallback later resolves
            // back to this Stream; it is freed as soon as the native call returns.
            var handle = GCHandle.Alloc( stream, GCHandleType.Normal );            
            var result = PNGCompressToStream( ref info, textureFormat, data, GCHandle.ToIntPtr( handle ), StreamWriteCallback );

            handle.Free();

            return result;
        }

        // The Stream type is the .NET standard stream API, can be a file as well as a memory buffer.
        public static ImageResult PNGCompressToStream(WSNativeImageHeader info, TextureFormat textureFormat, IntPtr dataPtr, Stream stream)
        {
            var handle = GCHandle.Alloc( stream );
            var result = PNGCompressToStream( ref info, textureFormat, dataPtr, GCHandle.ToIntPtr( handle ), StreamWriteCallback );

            handle.Free();

            return result;
        }
    }
}
