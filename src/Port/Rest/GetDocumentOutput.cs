/*
 * Hands a document fetch result to the document logic on the api side, unless the request was
 * canceled. On failure the documents are null; on success the exception is null.
 */
using System;
using System.Collections.Generic;
using Port.Worker;

namespace Port.Rest
{
	internal class GetDocumentOut : Output
	{
		private readonly ICancelable canceleable;
		private readonly Trail trail;
		private readonly Exception exception;

		private readonly List<Document> documents;

		public GetDocumentOut( ICancelable canceleable, Trail trail, Exception exception, List<Document> documents)
		{
			this.canceleable = canceleable;
			this.trail = trail;
			this.exception = exception;
			this.documents = documents;
		}

		public override void Run(Api api)
		{
			if ( canceleable != null && canceleable.IsCanceled() )
			{
				return;
			}
			api._documentLogic.Ingest(trail, exception, documents);
		}
	}
}
