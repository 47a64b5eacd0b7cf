/*
 * Each flag is its own bit, so rules combine with bitwise OR; AlwaysCreate | Quiet is 5.
 */
using System;

namespace Port
{
	[Flags]
	internal enum ContentReceiveRules
	{
		None         = 0,
		AlwaysCreate = 1,
		AllowOrphan  = 2,
		Quiet        = 4,
		Noisy        = 8,
	}
}
