using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Wild.Voice
{
	// Keeps the local voices (microphones) and the voices heard from other players. Local frames go out through
	// the frontend (IVoiceFrontend.SendFrameThreaded); received packets are queued per player (EnqueueVoiceWork,
	// network thread) and handed on to a receiver in order, with lost frames marked missing (ProcessVoiceQueue).
	public class VoiceClient : IDisposable
	{
		internal readonly IVoiceFrontend frontend;

		readonly object localLock = new object();
		readonly List<LocalVoice> localVoices = new List<LocalVoice>();
		byte voiceIdCnt = 0;

		readonly object remoteLock = new object();
		readonly Dictionary<string, Dictionary<byte, RemoteVoice>> remoteVoices = new Dictionary<string, Dictionary<byte, RemoteVoice>>();
		readonly ConcurrentDictionary<string, ConcurrentQueue<byte[]>> voiceQueues = new ConcurrentDictionary<string, ConcurrentQueue<byte[]>>();
		readonly Random rnd = new Random();

		class RemoteVoice
		{
			public RemoteVoiceInfo info;
			public byte nextEvNumber;
			public bool started;
		}

		public VoiceClient(IVoiceFrontend frontend)
		{
			this.frontend = frontend;
		}

		public bool SuppressInfoDuplicateWarning { get; set; }

		// percent of received frames dropped on purpose, to hear how lost frames sound
		public int DebugLostPercent { get; set; }

		public IEnumerable<LocalVoice> LocalVoices
		{
			// A copy, so callers iterate without the lock and may remove voices meanwhile, as
			// Dispose does.
			get { lock (localLock) return localVoices.ToArray(); }
		}

		public IEnumerable<RemoteVoiceInfo> RemoteVoiceInfos
		{
			get
			{
				var infos = new List<RemoteVoiceInfo>();
				lock (remoteLock)
				{
					foreach (var player in remoteVoices.Values)
						foreach (var rv in player.Values)
							infos.Add(rv.info);
				}
				return infos;
			}
		}

		public LocalVoice CreateLocalVoice(IAudioStream<float> source, VoiceInfo voiceInfo)
		{
			LocalVoice lv;
			lock (localLock)
			{
				// Ids start at 1; the byte wraps from 255 back to 0.
				voiceInfo.voiceId = ++voiceIdCnt;
				lv = new LocalVoice(this, voiceInfo.voiceId, source, voiceInfo);
				localVoices.Add(lv);
			}
			frontend.LogInfo("Walkie: local voice #" + voiceInfo.voiceId + " created");
			frontend.SendVoicesInfo(voiceInfo);
			return lv;
		}

		internal void RemoveLocalVoice(LocalVoice voice)
		{
			lock (localLock)
			{
				localVoices.Remove(voice);
			}
			frontend.LogInfo("Walkie: local voice #" + voice.Id + " removed");
		}

		// pulls frames from the sources that don't push them themselves; call once a frame
		public void Service()
		{
			foreach (var lv in LocalVoices)
			{
				lv.Service();
			}
		}

		public void onVoiceInfo(string playerId, VoiceInfo info)
		{
			lock (remoteLock)
			{
				if (!remoteVoices.TryGetValue(playerId, out var voices))
				{
					voices = new Dictionary<byte, RemoteVoice>();
					remoteVoices[playerId] = voices;
				}
				if (voices.ContainsKey(info.voiceId) && !SuppressInfoDuplicateWarning)
				{
					frontend.LogWarning("Walkie: info duplicate for voice #" + info.voiceId + " of player " + playerId);
				}
				// A repeated info replaces the entry, so the next frame is taken as a fresh start
				// with no gap counted.
				voices[info.voiceId] = new RemoteVoice { info = new RemoteVoiceInfo(playerId, info.voiceId, info, null) };
			}
			frontend.LogInfo("Walkie: player " + playerId + " voice #" + info.voiceId + " info received");
		}

		public void removePlayerVoices(string playerId)
		{
			lock (remoteLock)
			{
				remoteVoices.Remove(playerId);
			}
			// Queued packets are dropped too; a later packet creates a new queue through GetOrAdd.
			voiceQueues.TryRemove(playerId, out _);
			frontend.LogInfo("Walkie: player " + playerId + " voices removed");
		}

		// network thread: keeps the packet for ProcessVoiceQueue
		public void EnqueueVoiceWork(string playerId, byte[] data)
		{
			// rnd.Next(100) is 0 to 99, so 100 or more drops every packet.
			if (DebugLostPercent > 0 && rnd.Next(100) < DebugLostPercent)
			{
				return;
			}
			voiceQueues.GetOrAdd(playerId, _ => new ConcurrentQueue<byte[]>()).Enqueue(data);
		}

		// worker thread: hands the player's queued frames to the receiver, a silent missing frame for each one lost
		public void ProcessVoiceQueue(string playerId, IVoiceReceiver receiver)
		{
			if (!voiceQueues.TryGetValue(playerId, out var queue))
			{
				return;
			}
			while (queue.TryDequeue(out var packet))
			{
				object[] content;
				try
				{
					content = frontend.DeserializePacket(packet) as object[];
				}
				catch (Exception e)
				{
					frontend.LogError("Walkie: bad voice packet from " + playerId + ": " + e.Message);
					continue;
				}
				if (content == null || content.Length < 3 || !(content[2] is float[] frame))
				{
					continue;
				}
				var voiceId = (byte)content[0];
				var evNumber = (byte)content[1];

				int missing = 0;
				lock (remoteLock)
				{
					if (!remoteVoices.TryGetValue(playerId, out var voices) || !voices.TryGetValue(voiceId, out var rv))
					{
						frontend.LogDebug("Walkie: frame for unknown voice #" + voiceId + " of player " + playerId);
						continue;
					}
					if (rv.started)
					{
						// Byte arithmetic handles the wrap. For example, with 254 expected and 1
						// received, (byte)(1 - 254) = 3 missing frames (254, 255, 0).
						missing = (byte)(evNumber - rv.nextEvNumber);
						if (missing > 127) // late frame: already played as missing
						{
							continue;
						}
					}
					// The first frame after info only sets the expected number.
					rv.started = true;
					rv.nextEvNumber = (byte)(evNumber + 1);
				}

				// Called outside the lock. Missing frames are zeroed buffers with the received
				// frame's length.
				for (int i = 0; i < missing; i++)
				{
					receiver.ReceiveFrame(playerId, voiceId, new float[frame.Length], true);
				}
				receiver.ReceiveFrame(playerId, voiceId, frame, false);
			}
		}

		public void Dispose()
		{
			// Local voices dispose their sources before the remote state and queues are cleared.
			foreach (var lv in LocalVoices)
			{
				lv.RemoveSelf();
			}
			lock (remoteLock)
			{
				remoteVoices.Clear();
			}
			voiceQueues.Clear();
		}
	}
}
