/*
 * Compresses an RGBA pixel buffer to JPG or PNG as a worker job and hands the outcome to a
 * callback. The input checks the image size and keeps a raw pointer to the pixel bytes. Run
 * encodes into a memory stream, rewinds it, and pushes an output that carries either the stream or
 * the caught exception. That output's Run then invokes the stored callback with the result.
 */
using System;
using System.IO;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Port;
using Port.Worker;
using Wild.Native;

namespace Wild {
    internal class CompressImageInput : Port.Worker.Input {
        public unsafe CompressImageInput(int width, int height, NativeArray<byte> rgba, Image.FileFormat fmt, Action<CompressImageResult> finishedCallback)
            : base(default(Port.Worker.Input.ConstructArgs)) {
            // The array must hold exactly four bytes per pixel; a 2x3 image needs 24 bytes, and
            // any other length, or a zero or negative side, throws ArgumentException.
            if (width < 1 || height < 1 || rgba.Length != width * height * 4) {
                throw new ArgumentException("Malformed input image");
            }

            this.width = width;
            this.height = height;
            this.fmt = fmt;
            this.finishedCallback = finishedCallback;
            // Only the address is kept, not a copy, so the caller's NativeArray has to stay
            // allocated until Run has finished reading it.
            dataPtr = (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(rgba);
            dataLen = rgba.Length;
        }

        private readonly int width;
        private readonly int height;
        private readonly Image.FileFormat fmt;
        private readonly IntPtr dataPtr;
        private readonly int dataLen;
        private readonly Action<CompressImageResult> finishedCallback;

        public override Running Run(RunArgs args) {
            try {
                // The raw byte count sets the initial capacity; the stream grows if the encoded
                // data is larger.
                var output = new MemoryStream(dataLen);
                var header = new Image.WSNativeImageHeader {
                    width = (uint) width,
                    height = (uint) height,
                    components = 3
                };
                // Any other format falls through with nothing written, so an empty stream is
                // reported as a normal result.
                switch (fmt) {
                    case Image.FileFormat.JPG:
                        Image.JpegCompressToStream(header, Image.TextureFormat.kRGB, dataPtr, output);
                        break;
                    case Image.FileFormat.PNG:
                        Image.PNGCompressToStream(header, Image.TextureFormat.kRGB, dataPtr, output);
                        break;
                }

                // Rewinds so the consumer reads the encoded bytes from the start.
                output.Seek(0, SeekOrigin.Begin);

                args.output.Push(new CompressImageOutput(finishedCallback,
                    new CompressImageResult(output)));
            }
            catch (Exception e) {
                args.output.Push(new CompressImageOutput(finishedCallback,
                    new CompressImageResult(e)));
            }

            return Port.Worker.Running.Finished;
        }
    }

    internal class CompressImageOutput : Output {
        private readonly Action<CompressImageResult> callback;
        private readonly CompressImageResult result;

        public CompressImageOutput(Action<CompressImageResult> callback, CompressImageResult result) {
            this.callback = callback;
            this.result = result;
        }

        public override void Run(Api api) {
            // With a null callback the result is dropped.
            callback?.Invoke(result);
        }
    }
}
