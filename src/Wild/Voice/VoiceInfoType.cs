/*
 * Exception whose message names the runtime type of an unsupported sample.
 */
using System;

namespace Wild.Voice
{
	internal class UnsupportedSampleTypeException : Exception
	{
		public UnsupportedSampleTypeException(object o)
			: base("Walkie: unsupported sample type: " + o.GetType())
		{ }
	}
}
