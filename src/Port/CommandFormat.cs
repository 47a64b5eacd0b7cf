/*
 * Lists the command encodings; Json, value 0, is the only one and so also the enum's default.
 */
namespace Port
{
	public enum CommandFormat
	{
		Json = 0,
	}
}
