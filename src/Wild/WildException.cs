using System;

namespace Wild
{
	// An error whose message is meant for the user.
	public class WildException : Exception
	{
		/// <summary>
		/// The message goes straight into Exception.Message, so write it for the user to read.
		/// </summary>
		public WildException(string message) : base(message)
		{
		}
	}
}
