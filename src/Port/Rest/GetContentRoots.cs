/*
 * Fetches the top-level content for every content id the given teams contribute, with one GET per
 * id. It pushes all the fetched updates together as one GetContentRootsOut for the given channel.
 * The ids are copied into a set at construction, so a duplicate id is fetched once. A null teams
 * argument throws at once.
 */
using System;
using System.Collections.Generic;
using Port.IO;
using Port.State;
using Port.Worker;
using SimpleJSON;

namespace Port.Rest
{
	internal class GetContentRoots : RequestInput
	{
		private readonly string channel;
		private readonly HashSet<string> contentids = new HashSet<string>();

		public GetContentRoots(Api api, ICancelable canceleable, Teams teams, string channel = "[cnttop") :
		  base(api, new ConstructArgs(canceleable))
		{
			if (teams == null)
			{
				throw new Exception("GetContentRoots() missing teams");
			}
			teams.AddContentIdsTo(contentids);
			this.channel = channel;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			var contentList = new List<ContentUpdate>();
			foreach (var id in contentids)
			{
				ContentUpdate root = null;
				// Most failures skip just this id. A lost connection or an Unauthorized status
				// escapes RunRequest, so nothing is pushed for the whole run.
				try
				{
					root = GetContent(args, request, id);
				}
				catch (Exception ex) when (!Request.IsLostConnection(ex) && Request.GetStatusCodeFor(ex) != System.Net.HttpStatusCode.Unauthorized)
				{
					// a root that cannot be fetched is skipped; the others are still delivered
				}
                if (root != null)
                {
                    contentList.Add(root);
                }
            }
			args.output.PushSafe(new GetContentRootsOut(canceleable, userid, contentList, channel));
			return Running.Finished;
		}

		private ContentUpdate GetContent(RunArgs args, Request request, string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				return null;
			}

			string str = request.HttpDoAsString("content/" + request.UE(id), Method.GET);
			List<ContentUpdate> contents = ContentIo.ReadArray(JSON.Parse(str));
			// A null or empty array yields null, and only the first element is used as the root.
			if (contents == null || contents.Count < 1)
			{
				return null;
			}
			return contents[0];
		}

		protected override Running HandleException(Exception ex, RunArgs args)
		{
			return Running.Finished;
		}
	}
}
