//using Port.Net;
using Port.Parse;

namespace Port
{
public struct EnterSpaceOpts
{
	/// <summary>
	/// The values are distinct except JOIN_NO_NOTIF, which shares Lurker's value 1, so the two
	/// compare equal.
	/// </summary>
	public enum Mode {
		Normal      = 0,
		Lurker      = 1,
		Private     = 2,
		JOIN_NO_NOTIF = Lurker, // join without notifying the others
	}
	public Mode mode     { get; set; }
}

public struct LoginOpts
{
	public bool RememberMe { get; set; }
	internal string DeviceType { get; set; }

	/// <summary>
	/// The struct sets its own copy and returns it, so callers must keep the returned value.
	/// </summary>
	public LoginOpts SetRememberMe (bool on)
	{
		RememberMe = on;
		return this;
	}
}
}
