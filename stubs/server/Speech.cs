// Stands in for the backend's speech microservice (websocket transport of Port.Microservices2): the audio that arrives
// (16-bit mono at the message's frequency) is handed to Debian's pocketsphinx (pocketsphinx_continuous, en-us model) and
// its text is published to the message's hook topic (the device's devmsg/{device}/sdk_speech_resp), where the SDK reads it.
// Recognition runs when the audio pauses (no frame for a moment, or a microphone's frames gone quiet after speech)
// and when the session closes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace StandIn.Server
{
    public static class Speech
    {
        const int Route = 0x3E57765C; // the speech conversion route the SDK's messages start with
        const int Action = 10002, SessionId = 10003, MessageId = 10004, ConnectionId = 20002, Hook = 20003, Frequency = 10101, LanguageId = 10102, Audio = 20101;
        const int ActionAudio = 1, ActionClose = 2;

        class Msg { public int action, session, frequency; public string connection, hook; public byte[] audio; }
        class Session { public string hook, lastText; public int frequency; public readonly MemoryStream audio = new MemoryStream(); public int generation, quiet; public bool heard; }

        public static async Task Serve(Store s, HttpContext ctx)
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var sessions = new Dictionary<string, Session>();
            var buf = new byte[64 * 1024];
            var msg = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var m = Parse(msg.ToArray());
                    msg.SetLength(0);
                    if (m == null) continue;
                    lock (sessions)
                    {
                        if (m.action == ActionClose)
                        {
                            foreach (var x in sessions.Values) Recognise(s, x, ++x.generation);
                            sessions.Clear();
                            continue;
                        }
                        if (m.action != ActionAudio || m.audio == null) continue;
                        var key = m.connection + "/" + m.session;
                        if (!sessions.TryGetValue(key, out var se)) sessions[key] = se = new Session();
                        lock (se)
                        {
                            if (!string.IsNullOrEmpty(m.hook)) se.hook = m.hook;
                            if (m.frequency > 0) se.frequency = m.frequency;
                            se.audio.Write(m.audio);
                            bool loud = false;
                            for (int i = 0; i + 1 < m.audio.Length && !loud; i += 2) loud = Math.Abs((short)(m.audio[i] | (m.audio[i + 1] << 8))) > 1000;
                            if (loud) { se.heard = true; se.quiet = 0; }
                            else if (se.heard && (se.quiet += m.audio.Length / 2) >= (se.frequency > 0 ? se.frequency : 16000) * 2 / 5)
                            {
                                se.heard = false; // 0.4 s of quiet after speech: the utterance has ended
                                var said = se;
                                _ = Task.Run(() => Recognise(s, said, 0));
                            }
                        }
                        int gen = ++se.generation;
                        _ = Task.Delay(400).ContinueWith(_ => { lock (sessions) if (se.generation != gen) return; Recognise(s, se, gen); });
                    }
                }
            }
            catch (Exception) { }
        }

        static Msg Parse(byte[] b)
        {
            var m = new Msg();
            int p = 0;
            int I32() { var v = BitConverter.ToInt32(b, p); p += 4; return v; }
            int U16() { var v = b[p] | (b[p + 1] << 8); p += 2; return v; }
            string Str() { int n = U16(); var v = Encoding.ASCII.GetString(b, p, n); p += n; return v; }
            try
            {
                if (I32() != Route) return null;
                for (int k; (k = U16()) != 0;)
                    switch (k)
                    {
                        case Action: m.action = I32(); break;
                        case SessionId: m.session = I32(); break;
                        case MessageId: I32(); break;
                        case Frequency: m.frequency = I32(); break;
                        case LanguageId: I32(); break;
                        case ConnectionId: m.connection = Str(); break;
                        case Hook: m.hook = Str(); break;
                        case Audio: { int n = U16(); m.audio = b.AsSpan(p, n).ToArray(); p += n; break; }
                        default: return null;
                    }
                return m;
            }
            catch (Exception) { return null; }
        }

        static void Recognise(Store s, Session se, int gen)
        {
            byte[] pcm; string hook; int freq;
            lock (se) { pcm = se.audio.ToArray(); hook = se.hook; freq = se.frequency > 0 ? se.frequency : 16000; }
            if (pcm.Length < 3200 || string.IsNullOrEmpty(hook)) return;
            var text = Pocketsphinx(To16k(pcm, freq));
            s.Record("speech", new JsonObject { ["hook"] = hook, ["text"] = text, ["bytes"] = pcm.Length });
            lock (se)
            {
                if (string.IsNullOrEmpty(text) || text == se.lastText) return;
                se.lastText = text;
            }
            s.bus.PublishRaw(hook, text);
        }

        // pocketsphinx's en-us model wants 16 kHz: linear resampling of 16-bit mono
        static short[] To16k(byte[] pcm, int freq)
        {
            int n = pcm.Length / 2;
            var src = new short[n];
            Buffer.BlockCopy(pcm, 0, src, 0, n * 2);
            if (freq == 16000) return src;
            double ratio = freq / 16000.0;
            int m = (int)(n / ratio);
            var dst = new short[m];
            for (int i = 0; i < m; i++)
            {
                double x = i * ratio; int j = (int)x; double f = x - j;
                short a = src[j], c = src[Math.Min(j + 1, n - 1)];
                dst[i] = (short)(a + (c - a) * f);
            }
            return dst;
        }

        static string Pocketsphinx(short[] samples)
        {
            var wav = Path.Combine(Path.GetTempPath(), "standin-speech-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                using (var w = new BinaryWriter(File.Create(wav)))
                {
                    int bytes = samples.Length * 2;
                    w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + bytes); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
                    w.Write(Encoding.ASCII.GetBytes("data")); w.Write(bytes);
                    foreach (var x in samples) w.Write(x);
                }
                var psi = new ProcessStartInfo("pocketsphinx_continuous", $"-infile \"{wav}\" -logfn /dev/null") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using var p = Process.Start(psi);
                p.ErrorDataReceived += (o, e) => { };
                p.BeginErrorReadLine();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return string.Join(" ", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
            catch (Exception) { return null; } // no pocketsphinx: no text
            finally { try { File.Delete(wav); } catch (Exception) { } }
        }
    }
}
