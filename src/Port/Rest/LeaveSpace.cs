/*
 * Tells the server the current user leaves a space, using a GET whose path holds the space id
 * passed through UE. Device and user headers are added when known. No output is pushed, and a
 * canceled request sends nothing.
 */
using System;
using Port.Worker;

namespace Port.Rest
{
	internal class LeaveSpace : RequestInput
	{
		private readonly string spaceid;

		public LeaveSpace(Api api, ICancelable canceleable, string spaceid) :
		  base(api, new ConstructArgs(canceleable))
		{
			this.spaceid = spaceid;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			if (!canceled)
			{
				if (!string.IsNullOrEmpty(request.deviceid))
				{
					request.SetHeader("Ws-Device-Id", request.deviceid);
				}
				if (!string.IsNullOrEmpty(request.userid))
				{
					request.SetHeader("Ws-User-Id", request.userid);
				}
				request.HttpDoAsString("leavespace/" + request.UE(spaceid), Method.GET);
				request.RemoveHeaders();
			}
			return Running.Finished;
		}

		protected override Running HandleException(Exception ex, RunArgs args)
		{
			return Running.Finished;
		}
	}
}
