/*
 * Runs the managed image and audio wrappers against a native library: images are encoded to PNG
 * and JPEG and decoded back, a junk buffer is refused with a logged error, and a microphone stream
 * fills a pinned buffer from a file of raw floats. Settings reach the native side through
 * environment variables set with libc, and each test undoes what it set in a finally block. Decode
 * shows the call order a reader needs: create it from a buffer, read the header, decompress into a
 * buffer sized from that header, then destroy it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using Wild.Native;
using Xunit;
using AudioNative = Wild.Audio.Native;

namespace Tests.Foundation
{
    // The managed side of ws_native_image over its native stand-in (stubs/native).
    public class NativeTests
    {
        // the native side reads its own environment, which Environment.SetEnvironmentVariable doesn't reach
        [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
        /// <summary>
        /// Used after the audio test to remove the input-file setting entirely rather than leave it
        /// set.
        /// </summary>
        [DllImport("libc")] static extern int unsetenv(string name);

        /// <summary>
        /// An RGBA32 pattern: red follows the pixel index, wrapping at 256 through the byte cast,
        /// while green, blue and alpha stay constant, so a lossy decode can still be checked on a
        /// steady channel.
        /// </summary>
        static byte[] Pixels(int w, int h)
        {
            var p = new byte[w * h * 4];
            for (var i = 0; i < w * h; i++) { p[i * 4] = (byte)(i * 7); p[i * 4 + 1] = 200; p[i * 4 + 2] = 30; p[i * 4 + 3] = 255; }
            return p;
        }

        static (Image.WSNativeImageHeader header, byte[] pixels) Decode(byte[] file)
        {
            // FileFormat.Unknown leaves the format to be found from the bytes, which lets this one
            // helper decode both the PNG and the JPEG.
            var img = Image.CreateFromBuffer(file, (uint)file.Length, Image.FileFormat.Unknown);
            Assert.NotEqual(IntPtr.Zero, img);
            var header = Image.GetHeader(img);
            // Four bytes per pixel, because decompression asks for RGBA32 whatever number of
            // components the file has; the row pitch passed is width × 4.
            var pixels = new byte[header.width * header.height * 4];
            Image.Decompress(img, Image.TextureFormat.RGBA32, pixels, header.width * 4);
            // The reader is released only after the pixels have been copied out of it.
            Image.Destroy(img);
            return (header, pixels);
        }

        [Fact]
        public void PngAndJpegEncodeThenDecodeBackToTheSameImage()
        {
            var header = new Image.WSNativeImageHeader { width = 40, height = 30, components = 4 };
            var source = Pixels(40, 30);

            var png = new MemoryStream();
            Assert.Equal(ImageResult.Success, Image.PNGCompressToStream(header, Image.TextureFormat.RGBA32, source, png));
            var (ph, pp) = Decode(png.ToArray());
            Assert.Equal((40u, 30u), (ph.width, ph.height));
            // PNG is lossless, so every byte matches the source.
            Assert.Equal(source, pp);

            var jpeg = new MemoryStream();
            Assert.Equal(ImageResult.Success, Image.JpegCompressToStream(header, Image.TextureFormat.RGBA32, source, jpeg));
            Assert.True(jpeg.Length > 100);
            var (jh, jp) = Decode(jpeg.ToArray());
            // The JPEG comes back with 3 components because alpha is dropped, yet decompressing to
            // RGBA32 still fills 4 bytes per pixel.
            Assert.Equal((40u, 30u, 3u), (jh.width, jh.height, jh.components));
            // Index 4 × 5 + 1 is the green byte of pixel 5, which was written as 200.
            Assert.InRange(jp[4 * 5 + 1], 190, 210); // lossy, but close
        }

        [Fact]
        public void AnUndecodableImageGivesNoReaderAndIsLogged()
        {
            var logged = new List<string>();
            Application.LogCallback onLog = (msg, trace, type) => { if (type == LogType.Error) logged.Add(msg); };
            Application.logMessageReceived += onLog;
            // Logging is enabled only for this test and turned off again in finally, so the
            // handler can see the native reader's error.
            Log.Enabled = true;
            try
            {
                // Starts with the JPEG start-of-image marker but has nothing valid after it, so no
                // reader can be created.
                var junk = new byte[] { 0xFF, 0xD8, 1, 2, 3, 4, 5, 6 };
                Assert.Equal(IntPtr.Zero, Image.CreateFromBuffer(junk, (uint)junk.Length, Image.FileFormat.Jpeg));
                Assert.Contains("WSNativeImageReader: undecodable image", logged);
            }
            finally
            {
                Log.Enabled = false;
                Application.logMessageReceived -= onLog;
            }
        }

        [Fact]
        public void TheInputDevicePlaysItsFileIntoQueuedBuffers()
        {
            var samples = Path.GetTempFileName();
            var data = new float[480];
            // 480 floats rising from 0 in steps of 1/480, written as raw bytes for the device to
            // read from the file named in WS_AUDIO_INPUT_FILE.
            for (var i = 0; i < data.Length; i++) data[i] = i / 480f;
            var bytes = new byte[data.Length * 4];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            File.WriteAllBytes(samples, bytes);
            setenv("WS_AUDIO_INPUT_FILE", samples, 1);

            AudioNative.Init();
            Assert.Equal(new[] { "Stand-in Microphone" }, AudioNative.Microphone.devices);
            var stream = AudioNative.microphones["Stand-in Microphone"].Open();
            var filled = new ManualResetEventSlim();
            // filled.Set is passed as the callback, so the wait below ends once the device signals
            // that it has filled a buffer.
            Assert.Equal(AudioNative.WSAudioResult.Ok, stream.Init(stream.GetDefaultFormat(), 2, filled.Set, true));
            Assert.False(stream.AECEnabled);

            var buffer = new float[240];
            // Pinned so the native side can write through the raw address without the GC moving
            // the array; it is freed only after Close, so the device is done with the buffer
            // first.
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                // The size is given in bytes: 240 floats × 4 = 960.
                stream.EnqueueBuffer(new AudioNative.WSAudioBuffer { ptr = pin.AddrOfPinnedObject(), size = buffer.Length * 4 });
                Assert.Equal(AudioNative.WSAudioResult.Ok, stream.Start());
                Assert.True(filled.Wait(5000));
                // Sample 100 of the file lands at index 100, which shows the buffer is filled from
                // the start of the file.
                Assert.Equal(100 / 480f, buffer[100]);
            }
            finally
            {
                stream.Close();
                pin.Free();
                unsetenv("WS_AUDIO_INPUT_FILE");
                File.Delete(samples);
            }
            // After Close the handle is gone, so Start reports InvalidHandle rather than throwing.
            Assert.Equal(AudioNative.WSAudioResult.InvalidHandle, stream.Start());
        }
    }
}
