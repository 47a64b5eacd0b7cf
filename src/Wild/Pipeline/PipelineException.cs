/*
 * Exception that carries a userMessage alongside the technical message. The (string, Exception)
 * constructor uses one text for both, while the other two constructors keep them apart.
 */
using System;

namespace Wild.Pipeline
{
	public class PipelineException : Exception
	{
		public string userMessage;

		public PipelineException(string message, string userMessage = null) : base(message)
		{
			this.userMessage = userMessage;
		}

		public PipelineException(string message, string userMessage, Exception inner) : base(message, inner)
		{
			this.userMessage = userMessage;
		}

		public PipelineException(string userMessage, Exception innerException) : base(userMessage, innerException)
		{
			this.userMessage = userMessage;
		}
	}
}
