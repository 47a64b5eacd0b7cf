using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using BrilaTo.NamedPipe;

// The pipe server over .NET's NamedPipeServerStream (a Win32 named pipe; on Linux/macOS a Unix domain socket).
// A frame is a length-prefixed topic (BinaryWriter string), for replies an int32 status, then an int32 payload
// length (-1 for none) and the payload. A connection carries requests until a reply without keepAlive closes it.
namespace BrilaTo.NamedPipeWin32
{
	public class Server : BrilaTo.NamedPipe.Server
	{
		readonly string name;
		CancellationTokenSource cancelSource;
		Thread thread;
		NamedPipeServerStream listening;
		readonly List<Connection> connections = new List<Connection>();

		public Server(string name)
		{
			this.name = name;
		}

		public override void Start()
		{
			// the first instance is made here so that a pipe name in use fails the caller
			listening = NewStream();
			cancelSource = new CancellationTokenSource();
			thread = new Thread(ServerThread) { IsBackground = true, Name = "NamedPipe " + name };
			thread.Start();
		}

		public override void Stop()
		{
			// Cancelling wakes the pending WaitForConnectionAsync. Join then waits for the thread,
			// so no connection is added after the close loop below.
			cancelSource?.Cancel();
			thread?.Join();
			lock (connections)
			{
				// Close removes itself from the list, so iterate a copy. Close's own lock on the
				// list re-enters on this thread.
				foreach (var c in connections.ToArray())
				{
					c.Close();
				}
			}
			cancelSource = null;
			thread = null;
		}

		NamedPipeServerStream NewStream()
		{
			// Each client gets its own instance, so several connections can be open while the next
			// instance waits.
			return new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
		}

		void ServerThread()
		{
			var ct = cancelSource.Token;
			while (!ct.IsCancellationRequested)
			{
				// The first pass uses the instance Start created. Clearing it makes every later
				// pass create a fresh one.
				var stream = listening ?? NewStream();
				listening = null;
				try
				{
					stream.WaitForConnectionAsync(ct).GetAwaiter().GetResult();
				}
				catch (Exception)
				{
					// Cancellation or a failed wait lands here. The loop then re-checks the token
					// and stops once cancelled.
					stream.Dispose();
					continue;
				}

				var c = new Connection(this, stream);
				lock (connections)
				{
					connections.Add(c);
				}
				new Thread(c.Read) { IsBackground = true, Name = "NamedPipe " + name + " client" }.Start();
			}
		}

		class Connection : ReplyWriter
		{
			readonly Server server;
			readonly NamedPipeServerStream stream;
			readonly BinaryWriter writer;
			bool closed;

			public Connection(Server server, NamedPipeServerStream stream)
			{
				this.server = server;
				this.stream = stream;
				writer = new BinaryWriter(stream, Encoding.UTF8, true);
			}

			public void Read()
			{
				try
				{
					var reader = new BinaryReader(stream, Encoding.UTF8, true);
					while (!closed)
					{
						var topic = reader.ReadString();
						var length = reader.ReadInt32();
						// A length of -1 means no payload (null), which is distinct from an empty
						// array.
						var payload = length < 0 ? null : reader.ReadBytes(length);
						server.Receive(new Msg(topic, payload), this);
					}
				}
				catch (Exception)
				{
					// the client hung up or the connection was closed
				}
			}

			public override void Reply(string topic, byte[] payload, Status status, ReplyOpts opts = null)
			{
				// Serializes replies from different threads so frames don't interleave, and keeps
				// them from racing Close.
				lock (this)
				{
					if (closed)
					{
						return;
					}
					try
					{
						// BinaryWriter throws on a null string, so a missing topic goes out as
						// empty.
						writer.Write(topic ?? "");
						writer.Write((int)status);
						writer.Write(payload == null ? -1 : payload.Length);
						if (payload != null)
						{
							writer.Write(payload);
						}
						writer.Flush();
						if (OperatingSystem.IsWindows())
						{
							// Blocks until the client has read the reply, so a Close that follows
							// doesn't cut it off. WaitForPipeDrain is supported only on Windows.
							stream.WaitForPipeDrain();
						}
					}
					catch (Exception)
					{
						// Any write failure ends the connection. The lock is re-entrant, so Close
						// can take it here.
						Close();
						return;
					}
				}
				if (opts == null || !opts.keepAlive)
				{
					Close();
				}
			}

			public void Close()
			{
				lock (this)
				{
					if (closed)
					{
						return;
					}
					// Set before disposing. The reader's pending read then fails and its loop
					// exits.
					closed = true;
					try
					{
						stream.Dispose();
					}
					catch (Exception)
					{
					}
				}
				lock (server.connections)
				{
					server.connections.Remove(this);
				}
			}
		}
	}
}
