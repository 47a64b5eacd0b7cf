//using Port.Net;
using Port.Parse;

namespace Port
{
public class SearchOpts
{
	internal string[] types;

	public string team { get; set; }
	public string content { get; set; }
	public StringFilter filter { get; set; }

	public SearchOpts() { }

	/// <summary>
	/// types stays null unless this constructor is used; an explicit empty array gives an empty
	/// list.
	/// </summary>
	public SearchOpts(params string[] typelist)
	{
		types = typelist;
	}
}
}
