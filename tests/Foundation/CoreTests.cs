/*
 * Exercises small foundation pieces one at a time: scheme-based value lookup through a registry of
 * providers, lookup of named actions, and WAV output checked byte by byte against its RIFF header.
 * It also checks the report built when a native library fails to load, and an error dialog whose
 * text is sent to a file named by an environment variable. Each test builds its own objects, so
 * the only state shared between tests is the process environment, which the dialog test sets and
 * then resets.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using Port.AudioIo;
using Wild.Utils;
using Xunit;

namespace Tests.Foundation
{
    public class CoreTests
    {
        /// <summary>
        /// A minimal IValue whose string form is its text; nothing here raises OnChanged.
        /// </summary>
        class Text : IValue
        {
            public string text;
            public event Action OnChanged;
            public override string ToString() => text;
        }

        /// <summary>
        /// Claims the "user" scheme and echoes back whatever part of the key it is handed, so the
        /// test can see exactly what the registry passes on.
        /// </summary>
        class Provider : IValueProvider
        {
            public string Scheme => "user";
            public IValue Resolve(string uri) => new Text { text = "resolved " + uri };
        }

        [Fact]
        public void ValueRegistryResolvesSchemePathThroughItsProvider()
        {
            var registry = new ValueRegistry();
            var provider = new Provider();
            registry.RegisterProvider(provider);
            // The key is split at its first colon only, so the provider receives "name:first" and
            // the result reads "resolved name:first".
            Assert.Equal("resolved name:first", registry.Resolve("user:name:first").ToString());
            // A scheme with no registered provider gives null rather than an exception.
            Assert.Null(registry.Resolve("team:name"));
            registry.UnregisterProvider(provider);
            Assert.Null(registry.Resolve("user:name"));
            // A key with no colon at all is malformed and throws, unlike a key with an unknown
            // scheme.
            Assert.Throws<ArgumentException>(() => registry.Resolve("no-scheme"));
        }

        [Fact]
        public void NamedMethodRegistryFindsAMethodByName()
        {
            var registry = new NamedMethodRegistry();
            // An empty registry answers false rather than throwing.
            Assert.False(registry.TryGetValue("reset", out _));
            var calls = 0;
            registry.Add(NamedMethod.Create<Action>("reset", () => calls++));
            registry.Add(NamedMethod.Create<Action>("home", () => { }, "Go home"));
            Assert.True(registry.TryGetValue("reset", out var method));
            ((Action)method.action)();
            Assert.Equal(1, calls);
            // Without a display name argument, the name itself serves as the display name.
            Assert.Equal("reset", method.displayName);
            Assert.Equal("Go home", registry["home"].displayName);
        }

        [Fact]
        public void WaveWriterWritesARiffHeaderWithPatchedSizes()
        {
            var stream = new MemoryStream();
            using (var wave = new WaveWriter(stream))
            {
                // Two channels at 48000 Hz as 16-bit PCM give a byte rate of 48000 × 2 × 2 =
                // 192000 and a block align of 2 × 2 = 4, as checked below.
                wave.WriteHeaderChunks(2, 48000, WaveWriter.Format.PCM);
                wave.Write(new[] { 1f, -1f, 0.5f, 0f });
            }
            var b = stream.ToArray();
            var r = new BinaryReader(new MemoryStream(b));
            Assert.Equal("RIFF", new string(r.ReadChars(4)));
            // The RIFF size is 36 header bytes after the size field plus 8 data bytes for four
            // 16-bit samples; it is only known once the samples are written, so it is read after
            // the writer is disposed.
            Assert.Equal(36u + 8, r.ReadUInt32());
            Assert.Equal("WAVEfmt ", new string(r.ReadChars(8)));
            Assert.Equal(16u, r.ReadUInt32());
            Assert.Equal((1, 2, 48000u, 192000u, 4, 16), (r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt16(), r.ReadUInt16()));
            Assert.Equal("data", new string(r.ReadChars(4)));
            Assert.Equal(8u, r.ReadUInt32());
            // Floats are scaled by 32767: 1 gives 32767, -1 gives -32767, and 0.5 gives 16383.5,
            // which is rounded to 16384.
            Assert.Equal(new short[] { 32767, -32767, 16384, 0 }, new[] { r.ReadInt16(), r.ReadInt16(), r.ReadInt16(), r.ReadInt16() });

            // Sizes are patched in by seeking back over the stream, so a stream that can't seek is
            // refused as soon as the writer is constructed.
            Assert.Throws<ArgumentException>(() => new WaveWriter(new ReadOnlyUnseekable()));
            // An undefined format value is rejected when the header is written.
            Assert.Throws<ArgumentException>(() => new WaveWriter(new MemoryStream()).WriteHeaderChunks(1, 8000, (WaveWriter.Format)7));
        }

        class ReadOnlyUnseekable : MemoryStream { public override bool CanSeek => false; }

        [Fact]
        public void LibraryLoadDiagnosisReportsTheFailedLoadAndItsError()
        {
            // The library isn't present, so the report names the full path that was tried under
            // the data folder's Plugins/x86_64 and the error code 126, which Windows uses for a
            // module it can't find.
            var report = Wild.Unity.Diagnostics.DiagnoseLibraryLoadFailure("ws_native_image");
            var dll = Path.Combine(Application.dataPath, "Plugins", "x86_64", "ws_native_image.dll");
            Assert.StartsWith($"LoadLibrary(\"{dll}\") failed.", report);
            Assert.Contains("Error Code: 126", report);
        }

        [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public void ErrorModalShowsItsTitleAndMessage()
        {
            var log = Path.GetTempFileName();
            // Points the dialog's log at the temporary file so the text it shows can be read back.
            setenv("WS_MESSAGEBOX_LOG", log, 1);
            MessageBox.ErrorModal("The native library is missing");
            // The variable is reset before the assertion, so a failing assertion still leaves the
            // environment changed back.
            setenv("WS_MESSAGEBOX_LOG", "", 1);
            Assert.Equal("Error: The native library is missing\n", File.ReadAllText(log));
            File.Delete(log);
        }
    }
}
