namespace Port
{
/// <summary>
/// Input for the QueryContent call.
/// </summary>
public class QueryContentOpts
{
	/// <summary>
	/// Returns a "consistent" set of content instead of just walking
	/// the tree of content.
	/// </summary>
	public bool    consistent   { get; set; }

	/// <summary>
	/// Request the content but ignore the cache.
	/// </summary>
	public bool    cacheless    { get; set; }

	/// <summary>
	/// Only request the passed link and its direct children.
	/// </summary>
	public string  link         { get; set; }
};

/// <summary>
/// As a struct, a default instance carries a zero timeout and a null overflowToken, so unset fields
/// need no checks.
/// </summary>
public struct RequestTeamChangeOpts
{
	public long timeout { get; set; }
	public string overflowToken { get; set; }
}
}
