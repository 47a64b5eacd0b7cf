using System;
using System.Collections.Concurrent;

// The pipe the companion app and the CAD plug-ins talk to ("brilatovr"): a request is a topic and a payload,
// an answer the same with a status (HTTP codes). NavManager starts the server and sends requests on as "ws_preq".
namespace BrilaTo.NamedPipe
{
	public enum Status
	{
		Ok = 200,
		/// <summary>
		/// Alias with the same value, 200.
		/// </summary>
		StatusOk = Ok,
		StatusUnauthorized = 401,
		Error = 500
	}

	public class Msg
	{
		public string Topic { get; private set; }
		public byte[] Payload { get; private set; }

		public Msg(string topic, byte[] payload)
		{
			Topic = topic;
			Payload = payload;
		}
	}

	public class ReplyOpts
	{
		// leave the connection open for a later reply (e.g. when an import finishes)
		public bool keepAlive;
	}

	public abstract class ReplyWriter
	{
		public abstract void Reply(string topic, byte[] payload, Status status, ReplyOpts opts = null);
	}

	// Requests arrive on the server's threads; Update() hands them out on the caller's (main) thread.
	public abstract class Server
	{
		public event Action<Msg, ReplyWriter> OnRequestReceived;

		readonly ConcurrentQueue<(Msg, ReplyWriter)> received = new ConcurrentQueue<(Msg, ReplyWriter)>();

		public abstract void Start();
		public abstract void Stop();

		protected void Receive(Msg msg, ReplyWriter w)
		{
			// Called from the per-connection reader threads; the concurrent queue lets them
			// enqueue without a lock.
			received.Enqueue((msg, w));
		}

		public void Update()
		{
			// Drains everything queued, including requests that arrive while handlers run.
			// Handlers always run on the thread calling Update.
			while (received.TryDequeue(out var r))
			{
				// With no subscriber, a request is dequeued and never answered.
				OnRequestReceived?.Invoke(r.Item1, r.Item2);
			}
		}
	}
}
