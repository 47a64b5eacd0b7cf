//using Port.Net;
using Port.Parse;

namespace Port
{
public class DeviceCommand
{
	public string    cmd             { get; set; } 
	public string    payload         { get; set; } 
}

/// <summary>
/// PathNode is a value type, so a node read from a list is a copy and changing it leaves the stored
/// node unchanged.
/// </summary>
public struct PathNode
{
	public string name      { get; set; }
	public string contentid { get; set; }
}

public struct GetRecentsInput
{
	public string ownerid   { get; set; }
	public string teamid    { get; set; }
	public string verb      { get; set; }
	public string noun      { get; set; }
	public int    limit     { get; set; }

	/// <summary>
	/// Each preset leaves ownerid and teamid unset, fixes noun to "s" and differs only in verb;
	/// limit defaults to 5.
	/// </summary>
	public static GetRecentsInput CreatedSpaces(int limit = 5)
	{
		return new GetRecentsInput() { verb = "created", noun = "s", limit = limit };
	}

	public static GetRecentsInput SharedSpaces(int limit = 5)
	{
		return new GetRecentsInput() { verb = "shared", noun = "s", limit = limit };
	}

	public static GetRecentsInput UpdatedSpaces(int limit = 5)
	{
		return new GetRecentsInput() { verb = "updated", noun = "s", limit = limit };
	}

	public static GetRecentsInput VisitedSpaces(int limit = 5)
	{
		return new GetRecentsInput() { verb = "visited", noun = "s", limit = limit };
	}
}
}
