using System;

namespace Wild.Assets
{
	public static class ExceptionExtensions
	{
		// The error with the file it came from named in its message; the original stays as the inner exception
		public static Exception WithFilename(this Exception e, string filename)
		{
			// For example, message "Bad header" with filename "a.png" becomes "Bad header
			// (a.png)".
			return new Exception(e.Message + " (" + filename + ")", e);
		}
	}
}
