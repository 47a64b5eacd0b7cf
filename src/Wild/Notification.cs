using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;


namespace Wild
{
	/// <summary>
	/// All fields are readonly, so a notification cannot change after it is built.
	/// </summary>
	class Notification
	{
		/// <summary>
		/// Performs comparison by priority.
		/// </summary>
		private class NotificationComparer : IComparer<Notification>
		{
			/// <summary>
			/// Higher priority sorts first. For example, x=5 and y=2 gives -3, so x comes before y.
			/// Equal priorities fall back to comparing message text, and identical messages compare
			/// as equal.
			/// </summary>
			public int Compare( Notification x, Notification y )
			{
				int result = y.priority - x.priority;

				if ( result != 0 )
				{
					return result;
				}

				// Since we don't have an id for our notifications, we'll just compare the message.
				// We may eventually need to differentiate between notifications/alerts with the same
				// message.
				return string.Compare( x.message, y.message );
			}
		}

		public static readonly IComparer<Notification> Comparer = new NotificationComparer();

		public readonly string message;
		public readonly string info;
		public readonly int priority;
		public readonly NotificationLevel level;
		public readonly NotificationTargets targets;

		public Notification( string message, string info, NotificationTargets targets, NotificationLevel level, int priority )
		{
			this.message = message;
			this.info = info;
			this.targets = targets;
			this.level = level;
			this.priority = priority;
		}
	}
}
