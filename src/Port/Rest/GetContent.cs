/*
 * Fetches a content item, or the item a link points to, and routes the result on the consumer
 * side. GetContent makes the request and always queues a GetContentOut. That output holds the
 * parsed updates on success, or a failed Error from HandleException. GetContentOut.Run checks
 * cancellation first, then cacheless mode, then the error. Only when all three pass does it stream
 * the updates into the content logic, which receives the callback.
 */
using System;
using Port.Parse;
using Port.Worker;
using static Port.Worker.Input;
using SimpleJSON;
using System.Collections.Generic;

namespace Port.Rest {
	internal class GetContent : RequestInput {
		private readonly string contentid;
		private readonly Action<QueryContentResponse> callback;
		private readonly Query query;
		private readonly bool cacheless;
		private readonly string link;
		private readonly bool noisy;

		public GetContent(Api api, ICancelable canceleable, string contentid, Action<QueryContentResponse> callback = null, Query query = null, bool cacheless = false, string link = null, bool noisy = false)
			: base(api, new ConstructArgs(canceleable), true)
		{
			this.contentid = contentid;
			this.callback = callback;
			this.query = query;
			this.cacheless = cacheless;
			this.link = link;
			this.noisy = noisy;
		}

		protected override Running RunRequest(RunArgs args, Request request) {
			var id = contentid;
			var q = query;
			var path = string.Empty;
			// With a link, the request asks for the link id with a link filter instead of the
			// content id; a Query is created when none was passed in.
			if (!string.IsNullOrEmpty(link)) {
				if (q == null) {
					q = new Query();
				}
				q.Add("filter", "link");
				id = link;
			}
			if (q != null) {
				path = q.Build();
			}
			var respBody = request.HttpDoAsString("content/"+ request.UE(id) + path, Method.GET, "");
			var contents = ContentIo.ReadArray(JSON.Parse(respBody));
			// The original contentid is reported even when the link id was fetched.
			args.output.PushSafe(new GetContentOut(canceleable, userid, contentid, contents, Error.ok, callback, cacheless, noisy));
			return Running.Finished;
		}

		protected override Running HandleException(Exception ex, RunArgs args) {
			// The message names the content type derived from contentid rather than the exception
			// text.
			var error = new Error(Error.Status.Failed, "Can't get "+ Constants.ContentTypeName(contentid));
			args.output.PushSafe(new GetContentOut(canceleable, userid, contentid, null, error, callback, cacheless, noisy));
			return Running.Finished;
		}
	}

	internal class GetContentOut : Output {
		public readonly List<ContentUpdate> contents;
		public string userid {get; private set;}
		public string contentid {get; private set;}
		private readonly ICancelable canceleable;
		private readonly Error error;
		private readonly Action<QueryContentResponse> callback;
		private readonly bool cacheless;
		private readonly bool noisy;

		public GetContentOut(ICancelable canceleable, string userid, string contentid, List<ContentUpdate> contents, Error error, Action<QueryContentResponse> callback, bool cacheless, bool noisy) {
			this.canceleable = canceleable;
			this.userid = userid;
			this.contentid = contentid;
			this.contents = contents;
			this.error = error;
			this.callback = callback;
			this.cacheless = cacheless;
			this.noisy = noisy;
		}

		public override void Run(Api api) {
			// A canceled request still answers the callback, with a Canceled error and no content.
			if (canceleable != null && canceleable.IsCanceled()) {
				if (callback != null) {
					callback(new QueryContentResponse(contentid, null, new Error(Error.Status.Canceled)));	
				}
				return;
			}
			// Cacheless results never reach the content logic; HandleCacheless checks the error
			// itself.
			if (cacheless) {
				HandleCacheless(api);
				return;
			}
			if (!error.IsOk) {
				if (callback != null) {
					callback(new QueryContentResponse(contentid, null, error));
				}
				return;
			}
			// Content is always created on receipt, and the noisy rule is added on top as a bit
			// flag.
			var rules = ContentReceiveRules.AlwaysCreate;
			if (noisy) {
				rules |= ContentReceiveRules.Noisy;
			}
			api._contentLogic.OnStreamingContent(userid, contents, rules, callback);
		}

		/// <summary>
		/// Builds Content only from the first update. When there are no updates, the first one is
		/// null, or AsContent returns null, the callback is not called.
		/// </summary>
		private void HandleCacheless(Api api) {
			if (callback == null) {
				return;
			}
			if (!error.IsOk) {
				callback(new QueryContentResponse(contentid, null, error));
				return;
			}
			if (contents != null && contents.Count > 0 && contents[0] != null) {
				var content = contents[0].AsContent(api);
				if (content != null) {
					callback(new QueryContentResponse(contentid, content, error));
				}
			}
		}
	}
}
