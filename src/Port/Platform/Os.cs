/*
 * Operating system codes with explicit values 0 to 4, where Unknown is the zero default.
 */
namespace Port.Platform
{
	public enum Os
	{
		Unknown = 0,

		Ios = 1,

		Mac = 2,

		Windows = 3,

		Android = 4,
	}
}
