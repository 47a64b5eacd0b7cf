using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Wild.Assets;
using Xunit;
using Image = Wild.Native.Image;
using Color = UnityEngine.Color;

namespace Tests.Voice
{
    // The jobs around voice that run through the native stand-ins, each as the program joins it: the microphone chosen
    // by WalkieRecorder from the stand-in device list and heard by the speech service through ToText; images decoded by
    // TextureLoader (FileRegistry → TextureWork → Wild.Native.Image) and a capture encoded by CompressImageInput.
    [Collection("StandIn")]
    public class VoiceJobsTests : IDisposable
    {
        readonly StandIn si;
        public VoiceJobsTests(StandIn si) { this.si = si; }
        public void Dispose()
        {
            Player.Reset();
            // Both variables are overwritten so later tests in the "StandIn" collection don't
            // inherit this test's server or input file.
            Environment.SetEnvironmentVariable("PORT_Server", null);
            setenv("WS_AUDIO_INPUT_FILE", "", 1);
        }

        // the stand-in device reads its input file from the process's environment, which Environment.SetEnvironmentVariable
        // does not change on Linux
        [System.Runtime.InteropServices.DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

        // the session as the program has it once signed in: PortSdk's port, the WildspaceController (not started: its
        // Start builds the whole app), the session managers (WalkieSettings, WalkieManager) and the player carrying the
        // WalkieRecorder beside its PlayerController (not initialised, as before the player is set up: disabled)
        (Api port, WalkieRecorder recorder, WildspaceController controller) Session()
        {
            var ann = si.NewUser("ann");
            si.NewTeam("Crew", ann.id);
            Environment.SetEnvironmentVariable("PORT_Server", si.url);
            var port = new GameObject("PortSdk").AddComponent<PortSdk>().port;
            port.Connect(CredentialFactory.Basic(ann.name, ann.password), new LoginOpts());
            // This waits for either outcome, bounded by 15f. On failure, the next assert shows the
            // login's error message.
            Assert.True(Player.FramesUntil(() => port.loginState.IsLoggedIn || port.loginState.IsError, 15f), "no sign-in answer");
            Assert.True(port.loginState.IsLoggedIn, port.loginState.ErrorMessage);

            var controller = new GameObject("WildspaceController").AddComponent<WildspaceController>();
            Assert.Same(controller, WildspaceController.Instance);
            controller.enabled = false;
            var sessions = new GameObject("SessionManagers");
            sessions.AddComponent<WalkieSettings>();
            sessions.AddComponent<WalkieManager>();
            var player = new GameObject("PlayerControllerVR");
            // The player is inactive while its components are added, so none of them wakes before
            // its PlayerController's behaviours are disabled. The recorder wakes when the player
            // becomes active again.
            player.SetActive(false);
            foreach (var c in player.AddComponent<VRPlayerController>().GetComponents<MonoBehaviour>()) c.enabled = false;
            var recorder = player.AddComponent<WalkieRecorder>();
            player.SetActive(true);
            return (port, recorder, controller);
        }

        // "hello world" said by espeak-ng, as float samples at the given rate after a second and a half of quiet
        static string Speech(string dir, int rate)
        {
            var wav = Path.Combine(dir, "said.wav");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("espeak-ng", $"-v en-us -s 150 -w \"{wav}\" \"hello world\"") { UseShellExecute = false }).WaitForExit();
            var b = File.ReadAllBytes(wav);
            // The sample rate is read at byte 24 of the header. The walk starts at 12, past
            // "RIFF", the size and "WAVE", then skips chunk by chunk (an 8-byte id and length,
            // plus that length) until "data".
            int wrate = BitConverter.ToInt32(b, 24), at = 12;
            while (Encoding.ASCII.GetString(b, at, 4) != "data") at += 8 + BitConverter.ToInt32(b, at + 4);
            // This is the count of 16-bit samples, clamped to the bytes actually present after the
            // data header.
            int n = Math.Min(BitConverter.ToInt32(b, at + 4), b.Length - at - 8) / 2;
            // The index is clamped to n - 1 so the interpolation's k + 1 at the last sample reads
            // that sample again.
            Func<int, float> sample = i => BitConverter.ToInt16(b, at + 8 + 2 * Math.Min(i, n - 1)) / 32768f;
            // Quiet comes first: rate × 3 / 2 zeros, which at 16000 Hz would be 24000 samples.
            var samples = new List<float>(new float[rate * 3 / 2]);
            // The speech is resampled by linear interpolation to n × rate / wrate samples,
            // computed in long so the product can't overflow. With 22050 Hz in and 16000 out,
            // output sample 10 sits at t = 13.78, between input samples 13 and 14.
            for (int i = 0; i < (long)n * rate / wrate; i++)
            {
                double t = (double)i * wrate / rate; int k = (int)t;
                samples.Add((float)(sample(k) + (sample(k + 1) - sample(k)) * (t - k)));
            }
            // A further second of quiet follows the speech.
            samples.AddRange(new float[rate]);
            var raw = Path.Combine(dir, "microphone.raw");
            // These are raw 32-bit floats in the machine's byte order, with no header.
            File.WriteAllBytes(raw, samples.SelectMany(BitConverter.GetBytes).ToArray());
            return raw;
        }

        // the microphone: a saved choice that is no longer plugged in gives way to the stand-in device; the choice is
        // opened, kept, announced and listed in the audio settings; a dictation (ToText, as AnnotationToolController
        // starts and stops it) gets the words said into that microphone back from the speech service
        [Fact]
        public void TheMicrophoneIsChosenAndADictationGetsItsText()
        {
            var dir = Path.Combine(Path.GetTempPath(), "voicejobs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                setenv("WS_AUDIO_INPUT_FILE", Speech(dir, WalkieSettings.Instance.OptimalSamplingRate), 1);
                PlayerPrefs.SetString("ws_mic", "USB Headset");
                var (port, recorder, controller) = Session();
                var chosen = new List<string>();
                // Listeners are added before the first frame so the opening announcement isn't
                // missed.
                port.msg.Add<string>("ws_mise", m => chosen.Add(m));
                var texts = new List<string>();
                port.msg.Add<string>("_speech2txt", t => texts.Add(t));

                Player.Frame(); // the recorder starts: the microphone is opened
                Assert.Equal(new[] { "Stand-in Microphone" }, chosen);
                Assert.Equal("Stand-in Microphone", PlayerPrefs.GetString("ws_mic"));
                Assert.Equal(WalkieSettings.Instance.OptimalSamplingRate, WalkieManager.instance.myVoiceInfo.samplingRate); // announced to the space
                Assert.Equal(WalkieSettings.Instance.OptimalSamplingRate, port.audio.samplingRate);
                Assert.True(controller.TryGetInterface<IAudioSettingsView>("AUDS", out var settings));
                Assert.Equal("Stand-in Microphone", settings.inputDeviceNames[0]);
                Assert.Equal(1, settings.inputDeviceNames.Count);
                Assert.Equal(0u, settings.inputDeviceIndex.Value);

                // chosen again from the settings (as the menu does, ws_reqsetmic): the open microphone stays
                port.msg.Send("ws_reqsetmic", "Stand-in Microphone");
                // After three frames there is still only one announcement: choosing the open
                // microphone again doesn't reopen it.
                Player.Frames(3);
                Assert.Single(chosen);

                // the dictation
                var toText = new Wild.Speech.ToText(port);
                toText.Start();
                // the words come back while the dictation is open (the tool completes with the text it has when let go)
                Assert.True(Player.FramesUntil(() => texts.Count > 0, 20f), "no text came back");
                toText.Stop();
                Assert.Equal("hello world", texts.Last());
            }
            finally { try { Directory.Delete(dir, true); } catch (Exception) { } }
        }

        // a 40×24 JPEG made by libjpeg's cjpeg (quality 95, no chroma subsampling): columns 0–15 red, 16–39 blue
        static readonly byte[] Jpeg = Convert.FromBase64String(
            "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAIBAQEBAQIBAQECAgICAgQDAgICAgUEBAMEBgUGBgYFBgYGBwkIBgcJBwYGCAsICQoKCgoKBggLDA" +
            "sKDAkKCgr/2wBDAQICAgICAgUDAwUKBwYHCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgr/wAARCAAY" +
            "ACgDAREAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAj/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFwEBAQEBAAAAAAAAAAAAAAAAAAoICf" +
            "/EABQRAQAAAAAAAAAAAAAAAAAAAAD/2gAMAwEAAhEDEQA/AIvZTd/AEhqqE14ACvEq6lABIaqhNeAArxKupQASGqoTXgAP/9k=");

        // a PNG written here (RGBA, 8 bits): pixel (x, y) of the image's top-down rows given by the function
        static byte[] Png(int w, int h, Func<int, int, Color32> pixel)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++)
            {
                // Every PNG row starts with its filter type, and 0 leaves the row's bytes as they
                // are.
                raw.WriteByte(0); // filter: none
                for (int x = 0; x < w; x++) { var c = pixel(x, y); raw.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4); }
            }
            var z = new MemoryStream();
            // leaveOpen keeps z readable after the zlib stream is disposed, which flushes it.
            // PNG's IDAT holds exactly such a zlib stream.
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            // Width and height are big-endian. The compression, filter and interlace bytes stay 0
            // from the new array.
            BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 6; // 8 bits, RGBA
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>
        /// This writes a value big-endian, the byte order PNG uses throughout.
        /// </summary>
        static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BE(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            // The PNG chunk CRC-32 covers the type and data but not the length. It starts from all
            // ones, uses the reflected polynomial, and the result is inverted.
            uint crc = 0xFFFFFFFF;
            foreach (var b in head.Skip(4).Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            var tail = new byte[4];
            BE(tail, 0, ~crc);
            s.Write(tail, 0, 4);
        }

        static readonly Color32 Red = new Color32(255, 0, 0, 255), Blue = new Color32(0, 0, 255, 255), SeeThroughGreen = new Color32(0, 200, 0, 128);

        /// <summary>
        /// A channel may differ by up to the tolerance, which allows for JPEG's loss. PNG checks
        /// pass 0, since alpha 128 must survive exactly.
        /// </summary>
        static void Near(Color32 want, Color got, int tolerance = 12)
        {
            Color32 g = got;
            Assert.True(Math.Abs(g.r - want.r) <= tolerance && Math.Abs(g.g - want.g) <= tolerance && Math.Abs(g.b - want.b) <= tolerance && Math.Abs(g.a - want.a) <= tolerance,
                $"colour {g} where {want} was written");
        }

        // the file registry as WildspaceController runs it: started on the port, updated each frame
        static TextureStatus Load(Sdk sdk, FileRegistry registry, Func<TextureStatus.Callback, TextureStatus.ListenerHandle> listen, List<string> errors = null)
        {
            TextureStatus done = null;
            var handle = listen(s => { if (s.finished) done = s; if (s.failed) errors?.Add(s.errorMsg); });
            Assert.True(handle, "no texture loader for the file");
            // The registry is updated here because nothing else updates it in this test.
            Assert.True(sdk.Until(() => { registry.Update(); return done != null; }), "the texture did not load");
            return done;
        }

        [Fact]
        public void AJpegAndAPngDecodeIntoTexturesOfTheirSizeAndAnUndecodableImageIsReported()
        {
            var ann = si.NewUser("ann");
            si.NewTeam("Crew", ann.id);
            using var a = new Sdk(si);
            a.SignIn(ann.name, ann.password);
            var registry = new FileRegistry();
            registry.Initialize(a.api);
            var p = new TextureParams { readable = true };

            var jpg = Path.Combine(a.dir, "photo.jpg");
            File.WriteAllBytes(jpg, Jpeg);
            var s = Load(a, registry, cb => registry.AddTextureListener(jpg, cb, p));
            Assert.True(s.ok, s.errorMsg);
            Assert.Equal((40, 24), (s.texture.width, s.texture.height));
            // Columns 4 and 30 sit well inside the red and blue bands, away from the edge between
            // 15 and 16, where JPEG blends the colours.
            Near(Red, s.texture.GetPixel(4, 12));
            Near(Blue, s.texture.GetPixel(30, 12));

            var png = Path.Combine(a.dir, "plan.png");
            // Columns below 11 are red, so (5, 8) is red and (20, 8) is the half-transparent
            // green.
            File.WriteAllBytes(png, Png(33, 17, (x, y) => x < 11 ? Red : SeeThroughGreen));
            s = Load(a, registry, cb => registry.AddTextureListener(png, cb, p));
            Assert.True(s.ok, s.errorMsg);
            Assert.Equal((33, 17), (s.texture.width, s.texture.height));
            Near(Red, s.texture.GetPixel(5, 8), 0);
            Near(SeeThroughGreen, s.texture.GetPixel(20, 8), 0);

            // the same bytes from memory, as a content's inline image is loaded
            s = Load(a, registry, cb => registry.AddTextureListener("inline-plan", File.ReadAllBytes(png), cb, p));
            Assert.True(s.ok, s.errorMsg);
            Assert.Equal((33, 17), (s.texture.width, s.texture.height));

            // not an image: the status says so (the failed decode, then the empty texture it leaves, as in Unity), nothing
            // is thrown out of the frame
            var broken = Path.Combine(a.dir, "broken.png");
            File.WriteAllBytes(broken, Encoding.ASCII.GetBytes("this is not a picture, only words in a file named .png"));
            var errors = new List<string>();
            s = Load(a, registry, cb => registry.AddTextureListener(broken, cb, p), errors);
            Assert.True(s.failed);
            Assert.Equal("Native.Image.CreateFromBuffer() failed", errors.First());
            Assert.Null(s.texture);
        }

        // a capture as CaptureManager hands it on: the texture's raw RGBA bytes compressed by CompressImageInput on the
        // port's worker, then read back by the texture loader
        [Theory]
        [InlineData(Image.FileFormat.JPG)]
        [InlineData(Image.FileFormat.PNG)]
        public void ACaptureEncodesAndReadsBack(Image.FileFormat fmt)
        {
            var ann = si.NewUser("ann");
            si.NewTeam("Crew", ann.id);
            using var a = new Sdk(si);
            a.SignIn(ann.name, ann.password);

            var capture = new Texture2D(64, 32, TextureFormat.RGBA32, false);
            // Pixel i lies in column i % 64: columns 0–23 are red and the rest blue, so (8, 16) is
            // red and (50, 16) is blue.
            capture.SetPixels32(Enumerable.Range(0, 64 * 32).Select(i => i % 64 < 24 ? Red : Blue).ToArray());
            capture.Apply();
            CompressImageResult? result = null;
            // The RGBA32 bytes number 64 × 32 × 4 = 8192.
            a.api.RunWork(new CompressImageInput(capture.width, capture.height, capture.GetRawTextureData<byte>(), fmt, r => result = r));
            Assert.True(a.Until(() => result != null), "no compressed image");
            Assert.Null(result.Value.exception);
            var bytes = result.Value.compressedImage.ToArray();
            // A JPEG begins with FF D8; a PNG begins with 0x89 "PNG".
            if (fmt == Image.FileFormat.JPG) Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.Take(2));
            else Assert.Equal("\x89PNG", Encoding.Latin1.GetString(bytes, 0, 4));

            var registry = new FileRegistry();
            registry.Initialize(a.api);
            // The key differs for each format.
            var s = Load(a, registry, cb => registry.AddTextureListener("capture" + fmt, bytes, cb, new TextureParams { readable = true }));
            Assert.True(s.ok, s.errorMsg);
            Assert.Equal((64, 32), (s.texture.width, s.texture.height));
            Near(Red, s.texture.GetPixel(8, 16));
            Near(Blue, s.texture.GetPixel(50, 16));
        }
    }
}
