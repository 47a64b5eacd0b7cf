/*
 * Carries a batch of child updates for one parent back to the api side and applies it there. Each
 * batch is flagged finished or not. Run stops early when canceled and deletes the listed bad
 * links. On the finished batch it sets the parent's fault, then calls the optional handler and
 * sends itself on the optional channel. AsQueryContentChildrenResponse turns the updates into a
 * response object.
 */
using System.Collections.Generic;
using SimpleJSON;
using Port.Msg;
using Port.Worker;

namespace Port.Rest
{
	internal class GetContentChildrenOut : Output
	{
		public readonly List<ContentUpdate> contents;

		public bool finished { get; private set; }
		public string userid { get; private set; }
		public string parentid { get; private set; }

		private readonly string channel;
		private readonly ICancelable canceleable;
		private readonly HashSet<string> badLinks;
		private readonly Error error;
		private readonly ContentChildrenHandler handler;
		/// <summary>
		/// Starts as Error. Run switches it to Ok only when the batch is finished and the error is
		/// ok. Unfinished batches never reach SetFault, so they leave the parent's fault as it was.
		/// </summary>
		private Fault fault = Fault.Error;

		public GetContentChildrenOut( ICancelable canceleable, string userid, string parentid, 
			string channel, List<ContentUpdate> contents, bool finished, HashSet<string> badLinks,
			Error error, ContentChildrenHandler handler)
		{
			this.canceleable = canceleable;
			this.userid = userid;
			this.parentid = parentid;
			this.channel = channel;
			this.contents = contents;
			this.finished = finished;
			this.badLinks = badLinks;
			this.error = error;
			this.handler = handler;
		}

		public override void Run(Api api)
		{
			if (canceleable != null && canceleable.IsCanceled())
				return;
			HandleBadLinks(api);
			if (finished)
			{
				if (error.IsOk)
					fault = Fault.Ok;
				SetFault(api);
			}
			if (handler != null)
				handler(this);
			if (!string.IsNullOrEmpty(channel))
				api.msg.Send(channel, this);
		}

		public QueryContentChildrenResponse AsQueryContentChildrenResponse(Api api)
		{
			List<Content> list = new List<Content>();
			if (contents != null)
			{
				foreach (ContentUpdate update in contents)
				{
					list.Add(update.AsContent(api));
				}
			}
			return new QueryContentChildrenResponse(parentid, list, error);
		}

		private static string MaybeNull(string s)
		{
			if (s == null)
			{
				return string.Empty;
			}
			return s;
		}

		private void HandleBadLinks(Api api)
		{
			if (badLinks != null)
			{
				foreach (string l in badLinks)
				{
					api.DeleteContent(l);
				}
			}
		}

		private void SetFault(Api api)
		{
			// A missing parent is ignored. The query is told through OnContentCreated on every
			// finished run. A fault update goes out on "_cntupd" only when the fault really
			// changes, for example from Faulting to Ok.
			Content parent = api.FindContent(parentid);
			if (parent != null)
			{
				Fault oldFault = parent.fault;

				parent.SetFault(fault);

				api._contentLogic.query.OnContentCreated(api, parentid);

				if (oldFault != fault)
				{
					Router.Channel<Content, ContentUpdate> cu = api.msg.GetChannel<Content, ContentUpdate>("_cntupd");
					ContentUpdate faultUpdate = new ContentUpdate(parentid);
					faultUpdate.fault = fault;
					cu.Send(parent, faultUpdate);								
				}
			}
		}
	}
}
