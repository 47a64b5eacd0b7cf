/*
 * Tracks one lock as two halves: what this client requested and what was last reported, each with
 * a level, plus the reporting device id. isMine is true when the report says the lock is this
 * client's or when a lock was requested, so it turns true before any report confirms it. The
 * factories start both halves as Unknown at Authority level.
 */
using System;

namespace Port
{
	public struct LockState
	{
		public Requested requested;
		public Reported reported;

		public bool isMine { get { return reported.value == LockReported.LockedByMe || requested.value == LockRequested.Lock; } }

		public bool isPeer { get { return reported.value == LockReported.LockedByPeer; } }

		public struct Requested
		{
			public LockRequested value;
			public LockLevel level;

			internal static Requested NewUnknown()
			{
				return new Requested(LockRequested.Unknown, LockLevel.Authority);
			}

			internal static Requested NewLock(LockLevel level)
			{
				return new Requested(LockRequested.Lock, level);
			}

			internal static Requested NewUnlock()
			{
				return new Requested(LockRequested.Unlock, LockLevel.Authority);
			}

			internal Requested(LockRequested value, LockLevel level)
			{
				this.value = value;
				this.level = level;
			}
		}

		public struct Reported
		{
			public LockReported value;
			public LockLevel level;
			public string deviceid;

			internal static Reported NewUnknown()
			{
				return new Reported(LockReported.Unknown, LockLevel.Authority, null);
			}

			internal Reported(LockReported value, LockLevel level, string deviceid)
			{
				this.value = value;
				this.level = level;
				this.deviceid = deviceid;
			}

			/// <summary>
			/// Uses the common 17/23 multiply-and-add mix over all three fields; a null deviceid
			/// adds 0.
			/// </summary>
			public override int GetHashCode()
			{
				unchecked // we're okay with overflow for hash results here
				{
					var result = 17;
					result = result * 23 + value.GetHashCode();
					result = result * 23 + level.GetHashCode();
					result = result * 23 + (deviceid != null ? deviceid.GetHashCode() : 0);
					return result;
				}
			}

			public override bool Equals(object obj)
			{
				if (!(obj is Reported))
					return false;

				var rep = (Reported)obj;
				// The static String.Equals treats two null device ids as equal, so this needs no
				// null check.
				return value == rep.value && level == rep.level && String.Equals(deviceid, rep.deviceid);
			}

			public static bool operator ==(Reported a, Reported b)
			{
				return a.value == b.value && a.level == b.level && String.Equals(a.deviceid, b.deviceid);
			}

			public static bool operator !=(Reported a, Reported b)
			{
				// Kept as the exact field-by-field negation of ==.
				return a.value != b.value || a.level != b.level || !String.Equals(a.deviceid, b.deviceid);
			}
		}

		internal static LockState NewUnknown()
		{
			return new LockState(Requested.NewUnknown(), Reported.NewUnknown());
		}

		internal static LockState NewReported(Reported rep)
		{
			// Only the reported half is known here, so requested starts as Unknown.
			return new LockState(Requested.NewUnknown(), rep);
		}

		internal LockState(Requested req, Reported rep)
		{
			requested = req;
			reported = rep;
		}

		public override string ToString()
		{
			// Adds " isMine", else " isPeer", else a single space; isMine wins when a lock was
			// requested while the report names a peer.
			var bmine = (isMine ? " isMine" : (isPeer ? " isPeer" : " "));
			return "LockState" + bmine + " requested (" + requested.value + ", " + requested.level + ") " +
				"reported (" + reported.value + ", " + reported.level + ", " + reported.deviceid+")";
		}
	}
}
