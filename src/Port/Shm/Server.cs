/*
 * Receives messages from another process through a named shared-memory block. The block is guarded
 * by a named mutex and signalled by a named auto-reset event. A background thread wakes on each
 * signal and reads one frame: a type key, a length and a payload. It then zeroes the type key so
 * the slot reads as empty, and queues the record. Update must be called on the consuming thread to
 * drain that queue and raise OnReceived for each record there. Start restarts a running server,
 * and Stop wakes and joins the thread before disposing its handles.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Port.Async;
using Port.Strings;

namespace Port.Shm {
	public class Server {
		public delegate void Received(uint typeKey, byte[] payload);

		public struct Opts {
			public long capacity { get; private set; }
			public string mem { get; private set; }
			public string waiter { get; private set; }
			public string mutex { get; private set; }

			/// <summary>
			/// 2048 bytes; after the 8-byte header this leaves at most 2040 bytes of payload.
			/// </summary>
			public const long GlobalSharedMemCapacity = 2048;
			
			/// <summary>
			/// All three object names are derived from one base name, so that base alone identifies
			/// the memory, event and mutex.
			/// </summary>
			public Opts(string names, long capacity = GlobalSharedMemCapacity) {
				mem = names+"_mem";
				waiter = names+"_wtr";
				mutex = names+"_mtx";
				this.capacity = capacity;
			}
		}
		
		public event Received OnReceived;
		
		private readonly Opts opts;
		private CancellationTokenSource cancellationSource;
		private EventWaitHandle waiter;
		private Thread thread;
		private readonly Shuttle<Record> output = new Shuttle<Record>();
		private readonly System.Collections.Generic.List<Record> outputDst = new System.Collections.Generic.List<Record>();

		private static readonly byte[] zeroHeader = new byte[sizeof(uint)];
		
		public Server(Opts opts) {
			this.opts = opts;
		}

		public void Start() {
			Stop();
			
			cancellationSource = new CancellationTokenSource();
			waiter = new EventWaitHandle(false, EventResetMode.AutoReset, opts.waiter);
			thread = new Thread(ServerThread);
			thread.Start();
		}

		public void Stop() {
			if (thread != null) {
				// The event is set after cancelling so that the thread's WaitOne returns and the
				// loop sees the cancellation; Join then waits for the thread to exit before the
				// handles are disposed.
				cancellationSource.Cancel();
				waiter.Set();
				thread.Join();

				cancellationSource.Dispose();
				waiter.Dispose();
			}
			
			thread = null;
			cancellationSource = null;
			waiter = null;
		}

		public void Update() {
			output.PopTo(outputDst, true);
			if (outputDst.Count < 1 || OnReceived == null) {
				return;
			}
			foreach (var x in outputDst) {
				OnReceived?.Invoke(x.typeKey, x.payload);
			}
		}

		private void ServerThread() {
			// Any exception, including CreateNew failing because a block with that name already
			// exists, ends the thread silently.
			try {
				ServerThreadLoop();
			} catch (Exception) {
			}
		}

		private void ServerThreadLoop() {
			var token = cancellationSource.Token;

			using (var mutex = new Mutex(false, opts.mutex)) {
				using (var mmf = MemoryMappedFile.CreateNew(opts.mem, opts.capacity)) {
					while (!token.IsCancellationRequested) {
						waiter.WaitOne();
						if (!token.IsCancellationRequested) {
							try {
								// An AbandonedMutexException still gives this thread ownership, so
								// the frame is read and the mutex released as usual.
								mutex.WaitOne();
							} catch (AbandonedMutexException) {
							}
							try {
								HandleFrame(mmf);
							} finally {
								mutex.ReleaseMutex();
							}
						}
					}
				}
			}
		}

		private void HandleFrame(MemoryMappedFile mmf) {
			
			try {
				// The reader and writer share one view stream; after reading, the writer rewinds
				// to offset 0 to clear the type key.
				using (var stream = mmf.CreateViewStream(0, opts.capacity, MemoryMappedFileAccess.ReadWrite)) {
					using (var reader = new BinaryReader(stream)) {
						using (var writer = new BinaryWriter(stream)) {
							try {
								ReadFrame(reader);
								writer.Seek(0, SeekOrigin.Begin);
								// Only the type key is zeroed, which is enough because ReadFrame
								// treats a zero type key as no frame.
								writer.Write(zeroHeader);
							} catch (Exception ex) {
								Console.WriteLine("Shm.Server.HandleFrame() 1 err="+ex.Message);
							}
						}
					}
				}
			} catch (Exception ex) {
				Console.WriteLine("Shm.Server.HandleFrame() 2 err="+ex.Message);
			}
		}

		void ReadFrame(BinaryReader r) {
			
			try {
				// The header is two machine-endian uints from offset 0: the type key, then the
				// payload length.
				var headerBytes = r.ReadBytes(2*sizeof(uint));
				var typeKey = BitConverter.ToUInt32(headerBytes, 0);
				var length = BitConverter.ToUInt32(headerBytes, sizeof(uint));
				if (typeKey == 0) { return; }
				// The length is clamped to what fits after the header: with a capacity of 2048, a
				// stated length of 5000 reads 2040 bytes.
				var maxLength = (int)opts.capacity - 2*sizeof(uint);
				// A length above int.MaxValue turns negative in this cast, so ReadBytes throws and
				// the catch logs it; HandleFrame still clears the type key afterwards.
				var safeLength = (int)length;
				if (safeLength > maxLength) {
					safeLength = maxLength;
				}
				var payload = r.ReadBytes(safeLength);
				output.Push(new Record(typeKey, payload));
			} catch (Exception ex) {
				Console.WriteLine("Shm.Server.ReadFrame() err="+ex.Message);
			}
		}

		private struct Record {
			public uint typeKey;
			public byte[] payload;
		
			public Record(uint typeKey, byte[] payload) {
				this.typeKey = typeKey;
				this.payload = payload;
			}
		}
	}
}
