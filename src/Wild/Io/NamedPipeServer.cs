using System;
using System.IO.Pipes;
using System.Threading;
using Wild.Io;

namespace Wild.Io
{
	internal static class Log
	{
		public static void WriteLine(string s)
		{
			UnityEngine.Debug.Log(s);
		}
	}

	/// <summary>
	/// Listens on a named pipe from a background thread. Start and Stop bracket the thread's life.
	/// </summary>
	public class NamedPipeServer
	{
		readonly string name;
		CancellationTokenSource cancelSource = null;
		Thread thread = null;
		/// <summary>
		/// State handed to the async connection callback. The inner wait loop keeps going only
		/// while running is true.
		/// </summary>
		class ThreadData
		{
			public NamedPipeServerStream stream;
			public bool running;
			public bool moreToRead;

			public ThreadData(NamedPipeServerStream stream, bool running)
			{
				this.stream = stream;
				this.running = running;
			}
		}

		// name - name of the pipe to listen on
		public NamedPipeServer(string name)
		{
			this.name = name;
		}

		// Starts a background thread to listen on the pipe for data
		//
		public void Start()
		{
			Log.WriteLine("Start 1");
			cancelSource = new CancellationTokenSource();
			thread = new Thread(ServerThread);
			thread.Start();
			Log.WriteLine("Start 2");
		}

		// Stops any background thread operations on the pipe.
		// Any read or write done after this is not valid
		//
		public void Stop()
		{
			try
			{
				// if we have a current cancellation
				if (cancelSource != null)
				{
					cancelSource.Cancel();
				}

				// if we have a thread wait for it to stop
				if (thread != null)
				{
					// Blocks until ServerThread sees cancellation and leaves its loop, so no old
					// thread is left behind when Start runs again.
					thread.Join();
				}
			}
			catch (Exception)
			{
			}

			// Clearing both makes a repeated Stop a no-op and lets Start create a fresh token and
			// thread.
			cancelSource = null;
			thread = null;
		}

		/// <summary>
		/// Each cycle creates a fresh single-instance message-mode pipe. It waits for a client
		/// until canceled or until running is cleared, then disposes the stream.
		/// </summary>
		void ServerThread()
		{
			Log.WriteLine("ServerThread 1");
			var ct = cancelSource.Token;

			// while we are not cancelled
			while (!ct.IsCancellationRequested)
			{
				// Pausing before each new stream keeps a cycle that fails at once from spinning.
				Thread.Sleep(100);

				Log.WriteLine("ServerThread 2");
				// open a new stream for each cycle
				var serverStream = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
				// open a Data class instance to work with
				ThreadData td = new ThreadData(serverStream, true);

				try
				{
					// use a register for cancel to close the given pipe stream from opposite thread
					using (var ctr = ct.Register(() =>
						   {
						   Log.WriteLine("NamedPipeServer.canceltoken CALLED 1??");
							   // close the pipe
							   serverStream.Close();
						   Log.WriteLine("NamedPipeServer.canceltoken CALLED 2??");
					   }))
					{
						// mark running
						td.running = true;

						// initiate connection
						var r = serverStream.BeginWaitForConnection(HandleConnection, td);

						// While we are running
						while (!ct.IsCancellationRequested && td.running)
						{
							Thread.Sleep(200);
						}

						Log.WriteLine($"2 result complete={r.IsCompleted} sync={r.CompletedSynchronously}");
					}
				}
				catch (Exception ex)
				{
					Log.WriteLine("Wild.Io.NamedPipeServer.ServerThread error 1=" + ex.Message);
				}

				// Clean up pipe server
				try
				{
					serverStream.Dispose();
				}
				catch (Exception ex)
				{
					Log.WriteLine("Wild.Io.NamedPipeServer.ServerThread error 1=" + ex.Message);
				}
			}
			Log.WriteLine("ServerThread 3 - end");
		}

		void HandleConnection(IAsyncResult result)
		{
			Log.WriteLine("HandleConnection() 1");
			NamedPipeServerStream stream = (result.AsyncState as ThreadData).stream;
			try
			{
				Log.WriteLine("HandleConnection() 2.a");
				// EndWaitForConnection throws when the stream was closed by cancellation, and the
				// catch below absorbs that.
				stream.EndWaitForConnection(result);
				Log.WriteLine("HandleConnection() 2.b");
			}
			catch (Exception ex)
			{
				Log.WriteLine("HandleConnection() 2.err=" + ex.Message);
				// do nothing, likely shutdown race
			}
		}

	}
}
