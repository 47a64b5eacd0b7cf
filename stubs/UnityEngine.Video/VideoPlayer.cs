// Stand-in for UnityEngine.Video's VideoPlayer: nothing is decoded. Preparing a local file reads its container
// header (MP4/MOV or WebM/Matroska) for the picture size, length and frame rate and completes at the next frame;
// a file that is missing or in another container reports an error. Playing advances time with the frames; the
// texture stays blank.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler seekCompleted;
        public event ErrorEventHandler errorReceived;

        string urlValue = "";
        /// <summary>
        /// length and frameRate are private in this stub; Unity's VideoPlayer exposes both as
        /// read-only properties, along with frameCount and frame.
        /// </summary>
        double timeValue, length;
        float frameRate;
        bool preparing, ticking;
        int generation; // Stop and a new url cancel a preparation under way

        public VideoSource source { get; set; }
        public string url { get => urlValue; set { if (value != urlValue) Stop(); urlValue = value ?? ""; } }
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public bool isLooping { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }
        /// <summary>
        /// This stub never reads the ratio from the file, so it stays 1:1; Unity reports the pixel
        /// aspect ratio the video declares.
        /// </summary>
        public uint pixelAspectRatioNumerator { get; private set; } = 1;
        public uint pixelAspectRatioDenominator { get; private set; } = 1;
        public Texture texture { get; private set; }

        public double time
        {
            get => timeValue;
            set
            {
                timeValue = Math.Max(0, length > 0 ? Math.Min(value, length) : value);
                if (!isPrepared) Prepare();
                UnityEngine.Scene.Delay(0f, () => { if (this && isPrepared) seekCompleted?.Invoke(this); });
            }
        }

        public void Prepare()
        {
            if (preparing) return;
            preparing = true;
            var started = generation;
            UnityEngine.Scene.Delay(0f, () =>
            {
                if (started != generation || !this) return;
                preparing = false;
                var error = Open();
                if (error != null) { errorReceived?.Invoke(this, error); return; }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (isPlaying) Tick();
            });
        }

        public void Play()
        {
            isPlaying = true;
            if (!isPrepared) Prepare(); else Tick();
        }

        public void Pause() => isPlaying = false;

        public void Stop()
        {
            isPlaying = isPrepared = preparing = false;
            generation++;
            timeValue = 0;
            if (texture) Destroy(texture);
            texture = null;
        }

        // one frame forward, paused
        public void StepForward()
        {
            isPlaying = false;
            if (isPrepared && frameRate > 0) timeValue = Math.Min(length > 0 ? length : double.MaxValue, timeValue + 1.0 / frameRate);
        }

        // the playback clock: game time, while playing
        void Tick()
        {
            if (ticking) return;
            ticking = true;
            UnityEngine.Scene.Delay(0f, () =>
            {
                ticking = false;
                if (!this || !isPlaying || !isPrepared) return;
                if (isActiveAndEnabled) timeValue += Time.deltaTime;
                // Unity raises loopPointReached when playback reaches the end, whether or not it
                // loops; this stub has no such event, so nothing is told when the end is reached.
                if (length > 0 && timeValue >= length)
                {
                    if (isLooping) timeValue %= length;
                    else { timeValue = length; isPlaying = false; return; }
                }
                Tick();
            });
        }

        string Open()
        {
            // Unity plays the assigned clip in this case; this stub has no clip property, so the
            // clip source always ends in errorReceived.
            if (source != VideoSource.Url) return "VideoPlayer has no clip to play.";
            string path = null;
            if (urlValue.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) path = Uri.UnescapeDataString(urlValue.Substring(7));
            else if (!urlValue.Contains("://")) path = urlValue;
            if (path == null)
            {
                // a stream the stand-in doesn't fetch: its picture size and length stay unknown
                width = height = 0; length = 0; frameRate = 0;
                return null;
            }
            if (!File.Exists(path)) return $"Cannot read file {path}";
            try
            {
                if (!VideoHeader.TryRead(path, out var w, out var h, out length, out frameRate))
                    return $"VideoPlayer cannot play url : {urlValue} (no video track in a container the stand-in reads)";
                width = w; height = h;
            }
            catch (IOException e) { return $"Cannot read file {path}: {e.Message}"; }
            if (width > 0 && height > 0) texture = new RenderTexture((int)width, (int)height, 0) { name = "VideoTexture" };
            return null;
        }
    }

    // The picture size, length (seconds) and frame rate from a video file's container header.
    static class VideoHeader
    {
        internal static bool TryRead(string path, out uint width, out uint height, out double length, out float frameRate)
        {
            width = height = 0; length = 0; frameRate = 0;
            using var s = File.OpenRead(path);
            var head = new byte[12];
            if (s.Read(head, 0, 12) < 12) return false;
            if (head[0] == 0x1A && head[1] == 0x45 && head[2] == 0xDF && head[3] == 0xA3)
                return new Ebml(s).Read(out width, out height, out length, out frameRate);
            if (Encoding.ASCII.GetString(head, 4, 4) is var t && (t == "ftyp" || t == "moov" || t == "mdat" || t == "wide" || t == "free"))
                return new IsoBmff(s).Read(out width, out height, out length, out frameRate);
            return false;
        }

        // MP4/MOV: moov/mvhd (length), moov/trak with a "vide" handler: tkhd (display size), mdhd + stts (frame rate)
        sealed class IsoBmff
        {
            readonly Stream s;
            readonly BinaryReader r;
            double movieLength;
            uint trackW, trackH, mediaScale, firstDelta; string handler;
            bool found; uint w, h; float rate;
            public IsoBmff(Stream s) { this.s = s; r = new BinaryReader(s); }

            uint U32() { var b = r.ReadBytes(4); if (b.Length < 4) throw new EndOfStreamException(); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
            ulong U64() => (ulong)U32() << 32 | U32();

            public bool Read(out uint width, out uint height, out double length, out float frameRate)
            {
                try { Boxes(0, s.Length); } catch (EndOfStreamException) { }
                width = w; height = h; length = movieLength; frameRate = rate;
                return found;
            }

            void Boxes(long start, long end)
            {
                for (var pos = start; pos + 8 <= end;)
                {
                    s.Position = pos;
                    long size = U32();
                    var type = Encoding.ASCII.GetString(r.ReadBytes(4));
                    long header = 8;
                    if (size == 1) { size = (long)U64(); header = 16; }
                    else if (size == 0) size = end - pos;
                    if (size < header) return;
                    long body = pos + header, boxEnd = Math.Min(pos + size, end);
                    s.Position = body;
                    switch (type)
                    {
                        case "moov": case "mdia": case "minf": case "stbl": Boxes(body, boxEnd); break;
                        case "trak":
                            trackW = trackH = mediaScale = firstDelta = 0; handler = null;
                            Boxes(body, boxEnd);
                            if (handler == "vide" && !found)
                            {
                                found = true; w = trackW; h = trackH;
                                rate = mediaScale > 0 && firstDelta > 0 ? (float)mediaScale / firstDelta : 0;
                            }
                            break;
                        case "mvhd":
                        {
                            var v = r.ReadByte(); r.ReadBytes(3);
                            r.ReadBytes(v == 1 ? 16 : 8);
                            var scale = U32();
                            var duration = v == 1 ? U64() : U32();
                            movieLength = scale > 0 ? (double)duration / scale : 0;
                            break;
                        }
                        case "tkhd":
                        {
                            var v = r.ReadByte(); r.ReadBytes(3);
                            r.ReadBytes(v == 1 ? 32 : 20); // times, track id, reserved, duration
                            r.ReadBytes(8 + 8 + 36);       // reserved, layer/group/volume/reserved, matrix
                            trackW = U32() >> 16; trackH = U32() >> 16;
                            break;
                        }
                        case "mdhd":
                        {
                            var v = r.ReadByte(); r.ReadBytes(3);
                            r.ReadBytes(v == 1 ? 16 : 8);
                            mediaScale = U32();
                            break;
                        }
                        case "hdlr": r.ReadBytes(8); handler = Encoding.ASCII.GetString(r.ReadBytes(4)); break;
                        case "stts": r.ReadBytes(4); if (U32() > 0) { U32(); firstDelta = U32(); } break;
                    }
                    pos += size;
                }
            }
        }

        // WebM/Matroska: Segment/Info (TimecodeScale, Duration), Segment/Tracks/TrackEntry of type video
        // (DefaultDuration, Video/PixelWidth, PixelHeight)
        sealed class Ebml
        {
            const uint Segment = 0x18538067, Info = 0x1549A966, Tracks = 0x1654AE6B, TrackEntry = 0xAE, Video = 0xE0, Cluster = 0x1F43B675;
            readonly Stream s;
            ulong timecodeScale = 1000000; double duration;
            ulong trackType, defaultDuration, pixelW, pixelH;
            bool found; uint w, h; float rate;
            public Ebml(Stream s) { this.s = s; }

            // a variable-length integer; the marker bit is kept for ids and dropped for sizes (all ones = unknown)
            ulong Vint(bool keepMarker, out bool unknown)
            {
                unknown = false;
                var first = s.ReadByte();
                if (first <= 0) throw new EndOfStreamException();
                var len = 1;
                while (len <= 8 && (first & (0x80 >> (len - 1))) == 0) len++;
                if (len > 8) throw new InvalidDataException();
                ulong value = keepMarker ? (ulong)first : (ulong)(first & (0xFF >> len));
                var allOnes = value == (ulong)(0xFF >> len);
                for (var i = 1; i < len; i++) { var b = s.ReadByte(); value = value << 8 | (byte)b; allOnes &= b == 0xFF; }
                unknown = !keepMarker && allOnes;
                return value;
            }
            ulong UInt(long size) { ulong v = 0; for (var i = 0; i < size; i++) v = v << 8 | (byte)s.ReadByte(); return v; }
            double Float(long size)
            {
                var b = new byte[size];
                s.ReadExactly(b);
                if (BitConverter.IsLittleEndian) Array.Reverse(b);
                return size == 4 ? BitConverter.ToSingle(b, 0) : size == 8 ? BitConverter.ToDouble(b, 0) : 0;
            }

            public bool Read(out uint width, out uint height, out double length, out float frameRate)
            {
                s.Position = 0;
                try { Elements(s.Length); } catch (EndOfStreamException) { } catch (InvalidDataException) { }
                width = w; height = h; frameRate = rate;
                length = duration * timecodeScale / 1e9;
                return found;
            }

            void Elements(long end)
            {
                while (s.Position < end)
                {
                    var id = Vint(true, out _);
                    var size = (long)Vint(false, out var unknown);
                    var body = s.Position;
                    var elementEnd = unknown ? end : Math.Min(body + size, end);
                    switch (id)
                    {
                        case Cluster: return; // the frames: the header is before them
                        case Segment: case Info: case Tracks: case Video: Elements(elementEnd); break;
                        case TrackEntry:
                            trackType = defaultDuration = pixelW = pixelH = 0;
                            Elements(elementEnd);
                            if (trackType == 1 && !found)
                            {
                                found = true; w = (uint)pixelW; h = (uint)pixelH;
                                rate = defaultDuration > 0 ? (float)(1e9 / defaultDuration) : 0;
                            }
                            break;
                        case 0x2AD7B1: timecodeScale = UInt(size); break;
                        case 0x4489: duration = Float(size); break;
                        case 0x83: trackType = UInt(size); break;
                        case 0x23E383: defaultDuration = UInt(size); break;
                        case 0xB0: pixelW = UInt(size); break;
                        case 0xBA: pixelH = UInt(size); break;
                    }
                    s.Position = elementEnd;
                }
            }
        }
    }
}
