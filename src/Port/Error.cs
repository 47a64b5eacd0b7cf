/*
 * Defines the result type that operations return and the payload types of events raised to
 * listeners. Error pairs a Status with an optional message and exception. Its constructors derive
 * the status from an explicit code, an HTTP status or a thrown exception, and ErrorString turns it
 * back into text. The event types are plain carriers whose setters are internal or private, so
 * only this library fills them.
 */
using System;
using System.Net;

namespace Port
{
	// Status codes for operations
	public struct Error
	{
		public enum Status
		{
			Ok = 0,
			Canceled,
			Failed,
			DeviceNotRegistered,
			Disconnected,
			IllegalDevMode,
			NoContent,
			NotFound,
			UploadFailed,
			UploadTooLarge,
			UserAuthMissing,
			UserSigninFailed,
			/// <summary>
			/// Alias that shares UploadFailed's value, so the two compare equal.
			/// </summary>
			CLOUD_FILE_UPLOAD_FAILED = UploadFailed,
		}

		// Status of the operation
		public Status status;

		// Description
		public string message;

        // Exception
        public Exception exception { get; private set; }

        const string uploadFailed = "Upload failed";
		const string uploadTooLarge = "Upload too large";

		/// <summary>
		/// Each access builds a fresh value; a default-constructed Error also has status Ok,
		/// because Ok is zero.
		/// </summary>
		public static Error ok => new Error(Status.Ok);
		public static Error failed => new Error(Status.Failed);

		/// <summary>
		/// When msg is null or empty, the message falls back to ErrorStringFrom, which only has
		/// texts for UploadFailed and UploadTooLarge; e.g. Status.NotFound keeps a null message.
		/// </summary>
		public Error(Status status = Status.Ok, string msg = null)
		{
			this.status = status;
			message = msg;
			if (string.IsNullOrEmpty(message)) {
				message = ErrorStringFrom(status);
			}
			exception = null;
		}

		/// <summary>
		/// Any HTTP code other than NotFound maps to Failed; message stays null, so ErrorString
		/// reports the status name.
		/// </summary>
		public Error(HttpStatusCode code)
		{
			status = Status.Failed;
			message = null;
			if (code == HttpStatusCode.NotFound) {
				status = Status.NotFound;
			}
			exception = null;
		}

		/// <summary>
		/// A FileTooLargeException becomes UploadTooLarge with that exception's own message; every
		/// other exception becomes Failed with no message, and the exception is kept in both cases.
		/// </summary>
		public Error(Exception ex)
		{
			exception = ex;
			if (ex is FileTooLargeException e) {
				status = Status.UploadTooLarge;
				message = e.Message;
			}
			else {
				status = Status.Failed;
				message = null;
			}
		}

		public bool IsOk { get { return status == Status.Ok; } }

		/// <summary>
		/// Returns null for success, otherwise the stored message, or the enum name when there is
		/// no message, so any failure yields non-null text.
		/// </summary>
		public string ErrorString()
		{
			if (status == Status.Ok) {
				return null;
			}
			if (!string.IsNullOrEmpty(message)) {
				return message;
			}
			return status.ToString();
		}

		static string ErrorStringFrom(Status status)
		{
			if (status == Status.Ok) {
				return null;
			}
			switch (status) {
				case Status.UploadFailed:
					return uploadFailed;
				case Status.UploadTooLarge:
					return uploadTooLarge;
				default:
					return null;
			}
		}
	}

	// Events
	public struct ContentCreated
	{
		// Added content
		public Content content { get; internal set; }
        // Was it a fresh creation? If it's false, it's just being referenced somewhere
        public bool justNow { get; internal set; }

        public ContentCreated(Content c, bool justNow)
        {
            content = c;
            this.justNow = justNow;
        }
	}

	/// <summary>
	/// The Added and Removed factories each set one field and leave the other null; the private
	/// constructors are told apart only by argument type.
	/// </summary>
	public struct ChildrenUpdate
	{
		public readonly Content added;
		public readonly string removed;
        
        private ChildrenUpdate(Content added)
        {
            this.added = added;
            removed = null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static ChildrenUpdate Added(Content added)
        {
            return new ChildrenUpdate(added);
        }

        private ChildrenUpdate(string removed)
        {
            added = null;
            this.removed = removed;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static ChildrenUpdate Removed(string removed)
        {
            return new ChildrenUpdate(removed);
        }
    }

	public struct CrowdNotified
	{
		public enum Modes
		{
			Me,
			Peer,
			/// <summary>
			/// Offline has the same value as Me, so a handler cannot tell the two apart.
			/// </summary>
			Offline = Me, // my own notification, echoed locally
		}
		public Modes Mode { get; internal set; }

		public string Topic { get; private set; }
		public string Message { get; private set; }

		public CrowdNotified(Modes m, string topic, string message)
		{
			Mode = m;
			Topic = topic;
			Message = message;
		}
	}

	public class CrowdManaged : EventArgs
	{
		public enum Modes
		{
			Added,
			Removed
		}
		public Modes Mode { get; private set; }
		public Person Person { get; private set; }
		public string Route { get; private set; }

		public CrowdManaged(Modes m, Person mem, string route)
		{
			Mode = m;
			Person = mem;
			Route = route;
		}
	}

	public struct BeginOperationArgs
	{
		public int Id { get; internal set; } // Operation id
		public string ProgressChannel { get; internal set; } // Public progress station
		public System.Threading.CancellationTokenSource Cancellation { get; internal set; } // The way to cancel the op
		public OpCfgParams Cfg { get; internal set; } // Params that volatile systems (they crash or whatever) should pick up to start up as they were
    }

	public struct EndOperationArgs
	{
		public int Id { get; internal set; } // Matching operation id
		public Exception Error { get; internal set; } // null if successful
	}

	public struct ProgressReport
	{
		public readonly string name;
		public readonly bool finished;
		public readonly float amount; // percentage (range [0,1])

		internal ProgressReport(string name, bool finished, float amount)
		{
			this.name = name;
			this.finished = finished;
			this.amount = amount;
		}
	}

	public class SharingManaged : EventArgs
	{
		public enum Modes
		{
			Added,
			Removed
		}
		public Modes mode { get; private set; }
		public Friend friend { get; private set; }

		public SharingManaged(Modes m, Friend f)
		{
			mode = m;
			friend = f;
		}
	}

	public class PersonUpdated : EventArgs
	{
		public Person Changes { get; private set; }
		public Person Full { get; private set; }
		public ILogger Logger { get; private set; }

		public PersonUpdated(Person changes, Person full, ILogger logger = null)
		{
			Changes = changes;
			Full = full;
			Logger = logger;
		}
	}

	public class DirectMessage : EventArgs
	{
		string _text;
		bool _cached;

		public string topic { get; private set; }
		public byte[] data { get; private set; }
		public string text => GetText();

		internal DirectMessage(string topic, byte[] data)
		{
			this.topic = topic;
			this.data = data;
		}

		/// <summary>
		/// Decodes data with the platform default encoding on first access and caches it, so later
		/// reads of text reuse the same string.
		/// </summary>
		private string GetText()
		{
			if (_cached) {
				return _text;
			}
			_text = System.Text.Encoding.Default.GetString(data);
			_cached = true;
			return _text;
		}
	}

	public class TeamManaged : EventArgs
	{
		public enum Mode
		{
			Added,
			Removed,
			/// <summary>
			/// Add is an alias of Added and compares equal to it.
			/// </summary>
			Add = Added,
		}
		public Mode mode { get; private set; }
		public UserList users { get; private set; }
		
		public TeamManaged(Mode m, Port.UserList u)
		{
			mode = m;
			users = u;
		}

		/// <summary>
		/// Shorthands used inside the library to build removal and addition events.
		/// </summary>
		internal static TeamManaged Removed(UserList users) => new TeamManaged(Mode.Removed, users);
		internal static TeamManaged Added(UserList users) => new TeamManaged(Mode.Added, users);
	}
}
