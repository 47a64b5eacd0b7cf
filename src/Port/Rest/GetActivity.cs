/*
 * Fetches recents or activity lists for one or more owners and hands them to a callback.
 * RunRequest sanitizes each GetRecentsInput, runs one GET per input in order, and queues a single
 * GetActivityOut holding all the results. On the consumer side, GetActivityOut converts each
 * result's updates into Content and calls the callback with a GetRecentsResponses. A failure in
 * one input is stored in that input's result so the others still run. An error outside the
 * per-input calls is reported as the overall exception with no results.
 */
using System;
using Port.Parse;
using Port.Work;
using Port.Worker;
using static Port.Worker.Input;
using SimpleJSON;
using System.Collections.Generic;
using System.Linq;

namespace Port.Rest {
	internal class GetActivity : RequestInput {
		private readonly bool recentsMode;
		private readonly Action<GetRecentsResponses> cb;
		private readonly string teamid;
		private readonly GetRecentsInput[] reqs;

		public GetActivity(Api api, ICancelable canceleable, bool recentsMode, Action<GetRecentsResponses> cb,
			string teamid, params GetRecentsInput[] reqs) : base(api, new ConstructArgs(canceleable), true)
		{
			this.recentsMode = recentsMode;
			this.cb = cb;
			this.teamid = teamid;
			this.reqs = reqs;
		}

		protected override Running RunRequest(RunArgs args, Request request) {
			try {
				var resps = new List<GetRecentsResponseInternal>();
				foreach (var r in reqs) {
					var resp = RunSingleRequest(args, request, Sanitize(r));
					resps.Add(resp);
				}
				args.output.PushSafe(new GetActivityOut(canceleable, cb, resps.ToArray(), null));
			} catch(Exception ex) {
				Api.Logger.Log("Rest.GettUserSettings error="+ ex.Message +" "+ Request.GetResponseBodyFor(ex));
				args.output.PushSafe(new GetActivityOut(canceleable, cb, null, ex));
				HandleHttpException(args, ex);
			}
			request.RemoveHeaders();
			return Running.Finished;
		}

		/// <summary>
		/// Builds the path from the mode, the owner id and only those filters that are set, then
		/// parses the reply into content updates.
		/// </summary>
		private GetRecentsResponseInternal RunSingleRequest(RunArgs args, Request request, GetRecentsInput req) {
			try {
				var path = recentsMode ? "recents/" : "activity/";
				path += req.ownerid;
				var q = new Query();
				if (!string.IsNullOrEmpty(req.teamid)) {
					q.Add("team", req.teamid);
				}
				if (!string.IsNullOrEmpty(req.verb)) {
					q.Add("verb", req.verb);
				}
				if (!string.IsNullOrEmpty(req.noun)) {
					q.Add("noun", req.noun);
				}
				// A limit of zero or less adds no limit parameter.
				if (req.limit > 0) {
					q.Add("limit", req.limit.ToString());
				}
				path += q.Build();
				var respBody = request.HttpDoAsString(path, Method.GET, "");
				var content = ContentIo.ReadArray(JSON.Parse(respBody));
				return new GetRecentsResponseInternal(req, content);
			} catch(Exception ex) {
				// The error is logged, passed to HandleHttpException and returned as this input's
				// result instead of being rethrown.
				Api.Logger.Log("Rest.GettUserSettings error="+ ex.Message +" "+ Request.GetResponseBodyFor(ex));
				HandleHttpException(args, ex);
				return new GetRecentsResponseInternal(req, ex);
			}
		}

		protected override Running HandleException(Exception ex, RunArgs args) {
			return Running.Finished;
		}

		// make sure the ownerid and teamid are set
		private GetRecentsInput Sanitize(GetRecentsInput req) {
			// An empty owner id defaults to "me".
			if (string.IsNullOrEmpty(req.ownerid)) {
				req.ownerid = "me";
			}
			// The caller's team id is kept only when it is set and the owner id starts with "t.";
			// otherwise the instance's team id replaces it, so owner "me" with team "x" is sent
			// with the instance team.
			if (string.IsNullOrEmpty(req.teamid) || !req.ownerid.StartsWithFast("t.")) {
				req.teamid = teamid;
			}
			return req;
		}
	}

	/// <summary>
	/// Runs on the consumer side; each content update is converted with AsContent and has its
	/// references applied before it is collected.
	/// </summary>
	internal class GetActivityOut : Output {
		private readonly ICancelable canceleable;
		private readonly Action<GetRecentsResponses> cb;
		private readonly GetRecentsResponseInternal[] resp;
		private readonly Exception ex;
		
		public GetActivityOut(ICancelable canceleable, Action<GetRecentsResponses> cb, GetRecentsResponseInternal[] resp, Exception e) {
			this.canceleable = canceleable;
			this.cb = cb;
			this.resp = resp;
			this.ex = e;
		}

		public override void Run(Api api) {
			var resps = new List<GetRecentsResponse>();
			if (resp != null) {
				foreach (var r in resp) {
					var contents = new List<Content>();
					// A failed result has null content and becomes a response with an empty
					// content array.
					if (r.content != null) {
						foreach (var u in r.content) {
							var content = u.AsContent(api);
							content.content.ApplyRefsTo(api, content.content, false);
							contents.Add(content);
						}
					}
					var r2 = new GetRecentsResponse(r.request, r.exception, contents.ToArray());
					resps.Add(r2);
				}
			}
			// When the whole run failed, resp is null and the callback gets only the exception and
			// no responses.
			var resps2 = new GetRecentsResponses(ex, resps.ToArray());
			if (cb != null) {
				cb(resps2);
			}
		}
	}

	/// <summary>
	/// Holds either the content updates or the exception for one input; each constructor leaves the
	/// other null.
	/// </summary>
	internal struct GetRecentsResponseInternal {
		public readonly GetRecentsInput request;
		public readonly Exception exception;
		public readonly List<ContentUpdate> content;

		internal GetRecentsResponseInternal(GetRecentsInput request, Exception ex) {
			this.request = request;
			this.exception = ex;
			this.content = null;
		}
		internal GetRecentsResponseInternal(GetRecentsInput request, List<ContentUpdate> content) {
			this.request = request;
			this.exception = null;
			this.content = content;
		}
	}
}
