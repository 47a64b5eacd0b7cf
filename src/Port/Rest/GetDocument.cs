/*
 * Fetches the documents at a trail path and pushes the parsed list as a GetDocumentOut. The GET is
 * tried up to three times, with a 100 ms pause between attempts. If every attempt fails, the first
 * exception is logged, pushed in a GetDocumentOut with no documents, and then passed to
 * HandleHttpException.
 */
using System;
using SimpleJSON;
using Port.IO;
using Port.Worker;
using System.Threading;

namespace Port.Rest
{
	internal class GetDocument : RequestInput
	{
		private readonly Trail trail;

		const int retries = 3;

		public GetDocument(Api api, ICancelable canceleable, Trail trail) :
		  base(api, new Input.ConstructArgs(canceleable))
		{
			this.trail = trail;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			Exception ex = null;
			for (int i = 0; i < retries; ++i)
			{
				try
				{
                    QueryDocument(args, request);
					return Running.Finished;
				}
				catch (Exception e)
				{
					// Keeps the first failure, not the latest, for the final report.
					if (ex == null)
					{
						ex = e;
					}
				}
				finally
				{
					// Runs after every attempt, including the successful one that returns from the
					// try.
					request.RemoveHeaders();
				}
				if (i < retries - 1)
				{
					Thread.Sleep(100);
				}
			}
			if (ex != null)
			{
				Api.Logger.Log("Rest.GetDocument error=" + ex.Message + " " + Request.GetResponseBodyFor(ex));
				args.output.PushSafe(new GetDocumentOut(canceleable, trail, ex, null));
				HandleHttpException(args, ex);
			}
			return Running.Finished;
		}

		private void QueryDocument(RunArgs args, Request request)
		{
			string GET = trail.Flatten("/");
			string json = request.HttpDoAsString("documents/" + request.UE(GET), Method.GET);
			var documents = DocumentIo.ReadDocuments(JSON.Parse(json));
			args.output.PushSafe(new GetDocumentOut(canceleable, trail, null, documents));
		}

		protected override Running HandleException(Exception ex, RunArgs args)
		{
			return Running.Finished;
		}
	}
}
