/*
 * Decodes incoming voice as worker jobs and carries the results back to the main thread. VoiceWork
 * asks the manager's VoiceClient to drain one player's queued packets and receives each decoded
 * frame through ReceiveFrame. That method forwards the frame and pushes a VoiceWorkOutput holding
 * its signal levels, and the output's Run later publishes the levels through OnLevels.
 * LocalVoiceHistory lets the capture thread queue local frames that Update later publishes with
 * their levels.
 */
using Port;
using Port.Worker;
using System.Collections.Generic;
using UnityEngine;
using Wild.Voice;
using System.Collections.Concurrent;
using Input = Port.Worker.Input;

namespace Wild
{
    public partial class WalkieManager : WildspaceComponent, IVoiceFrontend
    {
        class VoiceWork : Input, IVoiceReceiver
        {
            private string id;
            private Port.Async.Shuttle<Output> output;

            public VoiceWork(string id) : base(new ConstructArgs())
            {
                this.id = id;
            }

            public void ReceiveFrame(string playerId, byte voiceId, float[] frame, bool missing)
            {
                _ = instance;
                // The manager may be torn down while the job runs; frames are then discarded.
                if(instance)
                {
                    instance.OnAudioFrameThreaded(playerId, voiceId, frame, null);

                    // Frames flagged missing are still forwarded, but they produce no level
                    // output.
                    if (missing == false)
                    {
                        var levels = AnalyzeMonoSignal(frame);
                        output.Push(new VoiceWorkOutput(playerId, levels));
                    }
                }
            }

            public override Running Run(RunArgs args)
            {
                // Captured before ProcessVoiceQueue, because ReceiveFrame pushes to it during that
                // call.
                output = args.output;
                instance?._voiceClient.ProcessVoiceQueue(id, this);
                return Running.Finished;
            }
        }

        class VoiceWorkOutput : Output
        {
            private string id;
            private WalkieLevels levels;

            public VoiceWorkOutput(string id, WalkieLevels levels)
            {
                this.id = id;
                this.levels = levels;
            }

            public override void Run(Api port)
            {
                instance?.OnLevels(id, levels);
            }
        }

        public class LocalVoiceHistory
        {
            private float[][] buffers;
            private int freeIdx = 0;
            public readonly ConcurrentQueue<float[]> voiceFrameQueue = new ConcurrentQueue<float[]>();

            public LocalVoiceHistory(int frames)
            {
                buffers = new float[frames][];
            }

            public void Add(float[] data)
            {
                // Frames are dropped while the queue already holds as many frames as there are
                // buffers; for example, a fifth frame arriving with four still queued is
                // discarded.
                if(voiceFrameQueue.Count < buffers.Length)
                {
                    var buffer = buffers[freeIdx];
                    if (buffer == null || buffer.Length != data.Length)
                    {
                        buffer = new float[data.Length];
                        buffers[freeIdx] = buffer;
                    }

                    data.CopyTo(buffer, 0);
                    voiceFrameQueue.Enqueue(data);
                }
            }

            public void HandleEvents(Api port)
            {
                // Runs on the main thread from WalkieManager.Update and publishes each queued
                // frame and its levels on this device's channels.
                while(voiceFrameQueue.TryDequeue(out var frame))
                {
                    port.msg.Send("ws_WalkieFrame_" + port.deviceid, frame);
                    port.msg.Send("ws_WalkieLevel_" + port.deviceid, AnalyzeMonoSignal(frame));
                }
            }
        }
    }
}
