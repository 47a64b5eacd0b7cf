/*
 * Holds the client cache paths and SignUpState, a result that carries either new credentials or an
 * error message.
 */
#pragma warning disable 0649 // unassigned fields

namespace Port
{
	//
	// Settings
	//
	
	public class Settings
	{
		public string cachePath
		{
			get;
			internal set;
		}

		public string webCachePath
		{
			get;
			internal set;
		}
	}

	public struct SignUpState
	{
		public State state;
		public string message;
		public string username;
		public string password;

		public enum State
		{
			SignedUp,
			Error
		}

		/// <summary>
		/// Private, so a state can only come from the SignedUp and Error factories.
		/// </summary>
		private SignUpState(State s, string msg = null, string un = null, string pw = null)
		{
			state = s;
			message = msg;
			username = un;
			password = pw;
		}

		public static SignUpState SignedUp(string newUsername, string newPassword)
		{
			return new SignUpState(State.SignedUp, null, newUsername, newPassword);
		}

		public static SignUpState Error(string msg)
		{
			return new SignUpState(State.Error,msg);
		}

		public bool IsError
		{
			get { return state == State.Error; }
		}
	}
}
