/*
 * Loads the children of a content item page by page on the children channel and queues one
 * GetContentChildrenOut per page. The constructor marks the parent as faulting before the request
 * runs. Each page is read with a start key taken from the previous response's header. GetSources
 * then resolves linked items: it adds the targets of live links and drops items whose link target
 * is deleted. Dropped ids collect in badLinks, which every later output also carries. The server
 * can ask for a requery, which pauses with a backoff before the next request.
 */
using System.Collections.Generic;
using Port.Work;
using Port.Worker;
using static Port.Worker.Input;
using SimpleJSON;
using System;
using Port.Parse;

namespace Port.Rest {
	internal class GetContentChildren : RequestInput {
		private readonly string parentid;
		private readonly string channel;
		private readonly ContentChildrenHandler handler;
		private HashSet<string> badLinks;
		private readonly bool prioritize;

		public GetContentChildren(Api api, ICancelable canceleable, string parentid, string channel, bool prioritize = false, ContentChildrenHandler handler = null) : base(api, new ConstructArgs(canceleable), true) {
			channels = Thread.Children;
			this.parentid = parentid;
			this.channel = channel;
			this.handler = handler;
			this.prioritize = prioritize;
			var content = api.FindContent(parentid);
			if (content != null) {
				content.SetFault(Fault.Faulting, true);
			}
		}

		protected override Running RunRequest(RunArgs args, Request request) {
			RunPagedRequest(args, request, parentid);
			return Running.Finished;
		}

		protected override Running HandleException(Exception ex, RunArgs args) {
			var error = new Error(Error.Status.Failed, ex.Message);
			args.output.PushSafe(new GetContentChildrenOut(canceleable, userid, parentid, channel, null, true, badLinks, error, handler));
			return Running.Finished;
		}

		private void RunPagedRequest(RunArgs args, Request request, string parentid) {
			var q = new Query();
			Backoff backoff = null;
			string lastKey = null;
			
			while (true) {
				// Cancellation is checked before and after each request; breaking out of the loop
				// still queues a final failed output.
				if (canceled) {
					break;
				}
				
				q.Clear();
				q.Add("limit", "200");
				q.Add("filter", "children");
				q.Add("allow", "models");
				if (!string.IsNullOrEmpty(lastKey)) {
					q.Add("startkey", lastKey);
				}
				
				if (canceled) {
					break;
				}
				var respBody = request.HttpDoAsString("content/"+ request.UE(parentid) + q.Build(), Method.GET, "");
				var contents = ContentIo.ReadArray(JSON.Parse(respBody));
				// A page is the last one only when the server sent neither a last key nor a
				// requery flag. With a requery and no last key, lastKey becomes empty and the next
				// request starts over without a startkey.
				var requery = !string.IsNullOrEmpty(request.GetResponseHeaders().Get("Ws-Can-Requery"));
				lastKey = request.GetResponseHeaders().Get("Ws-Last-Key");
				var lastPage = string.IsNullOrEmpty(lastKey) && !requery;

				if(canceled) {
					break;
				}
				GetSources(args, request, contents);
				
				args.output.PushSafe(new GetContentChildrenOut(canceleable, userid, parentid, channel, contents, lastPage, badLinks, Error.ok, handler));

				if (lastPage) {
					return;
				}
				// The backoff is created on the first requery and reused; when Wait returns false
				// the loop stops.
				if (requery) {
					if (backoff == null) {
						backoff = new Backoff(60*1000);
					}
					if (!backoff.Wait()) {
						break;
					}
				}
			}
			// Reached only through a break: cancellation and an exhausted backoff both end with
			// null contents, the last flag set and Error.failed.
			args.output.PushSafe(new GetContentChildrenOut(canceleable, userid, parentid, channel, null, true, badLinks, Error.failed, handler));
		}

		
		/// <summary>
		/// Looks up each update that has a usable source id with a link-filtered request for its
		/// id; an item that fails to load or returns nothing is skipped.
		/// </summary>
		private void GetSources(RunArgs args, Request request, List<ContentUpdate> updates) {
			if (updates == null) {
				return;
			}
			
			string linkKey = string.Empty;

			List<ContentUpdate> good = null, bad = null;
			foreach (var u in updates) {
				if (!string.IsNullOrEmpty(u.srcid.value) && !IsBad(u.srcid.value)) {
					// The link query string is built once and reused for every lookup.
					if (string.IsNullOrEmpty(linkKey)) {
						var q = new Query();
						q.Add("filter", "link");
						linkKey = q.Build();
					}
					try {
						var linkContents = ContentIo.ReadArray(JSON.Parse(request.HttpDoAsString("content/" + request.UE(u.id) + linkKey, Method.GET, "")));
						if (linkContents == null || linkContents.Count < 1 || linkContents[0] == null) {
							continue;
						}
						var link = linkContents[0];
						if (IsDeleted(link)) {
							if(bad == null) {
								bad = new List<ContentUpdate>();
							}
							bad.Add(u);
							if(badLinks == null) {
								badLinks = new HashSet<string>();
							}
							badLinks.Add(u.id);
						} else {
							if (good == null) {
								good = new List<ContentUpdate>();
							}	
							good.Add(link);							
						}
					} catch (Exception) {
						continue;
					}
				}
			}
			// The list is changed only after the loop, because adding to or removing from a List
			// during foreach throws. Live link targets are appended after the originals, which
			// stay in the list.
			if(good != null) {
				foreach(var x in good) {
					updates.Add(x);
				}
			}
			if (bad != null) {
				foreach(var x in bad) {
					updates.Remove(x);
				}
			}
		}

		/// <summary>
		/// Source ids starting with a double quote or an asterisk are not looked up.
		/// </summary>
		private static bool IsBad(string id) {
			if (id.StartsWith("\"")) {
				return true;
			}
			if (id.StartsWith("*")) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// A link counts as deleted when its parent id is set and starts with an asterisk; a null
		/// update never counts as deleted.
		/// </summary>
		private static bool IsDeleted(ContentUpdate u) {
			if (u == null) {
				return false;
			}
			if(u.parentid.isSet && !string.IsNullOrEmpty(u.parentid.value) && u.parentid.value.StartsWith("*")) {
				return true;
			}
			return false;
		}
	}
}
