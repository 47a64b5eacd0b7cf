/*
 * Reacts on the api side to an HTTP failure status. It calls UnauthorizedError for 401 and ignores
 * every other status.
 */
using System.Net;
using Port.Worker;

namespace Port.Rest
{
	internal class HttpExceptionOutput : Output
	{
		private HttpStatusCode Status;

		public HttpExceptionOutput( HttpStatusCode status )
		{
			Status = status;
		}

		public override void Run(Api api)
		{
			if (this.Status == HttpStatusCode.Unauthorized )
			{
				api.UnauthorizedError();
			}
		}
	}
}
