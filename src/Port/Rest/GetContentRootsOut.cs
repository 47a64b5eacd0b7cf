/*
 * Delivers the fetched root updates on the api side. Unless the request was canceled, it sends the
 * user id and the update list on the channel. A null or empty channel sends nothing.
 */
using System.Collections.Generic;
using Port.Worker;

namespace Port.Rest
{
	internal class GetContentRootsOut : Output
	{
		private readonly string userid;
		private readonly ICancelable canceleable;
		private readonly List<ContentUpdate> contents;
		private readonly string channel;

		public GetContentRootsOut(ICancelable canceleable, string userid, List<ContentUpdate> contents, string channel)
		{
			this.canceleable = canceleable;
			this.userid = userid;
			this.contents = contents;
			this.channel = channel;
		}

		public override void Run(Api api)
		{
			if (canceleable != null && canceleable.IsCanceled())
			{
				return;
			}
			if (!string.IsNullOrEmpty(channel))
			{
				api.msg.Send<string, List<ContentUpdate>>(channel, userid, contents);
			}
		}
	}
}
