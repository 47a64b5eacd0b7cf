/*
 * Fetches the current user's settings, optionally limited to given keys, into a TypedDocument. It
 * reports the document or the exception through the callback via GetUserSettingsOut.
 */
using System;
using Port.State;
using Port.Worker;
using SimpleJSON;

namespace Port.Rest
{
	internal class GetUserSettings : RequestInput
	{
		private readonly string[] keys;
		private readonly Action<UserSettingsResponse> cb;

		public GetUserSettings(Api api, ICancelable canceleable, string[] keys, Action<UserSettingsResponse> a) :
		  base(api, new ConstructArgs(canceleable))
		{
			this.keys = keys;
			this.cb = a;
		}

		protected override Running RunRequest(RunArgs args, Request request)
		{
			try
			{
				// The keys are joined by commas into one items parameter. For example, {"a","b"}
				// gives "?items=a,b", while null or empty keys add no query at all.
				string query = string.Empty;
				if (keys != null && keys.Length > 0)
				{
					query = "?items=";
					for (int i = 0; i < keys.Length; ++i)
					{
						if (i > 0)
						{
							query += ",";
						}
						query += keys[i];
					}
				}
				string path = "users/me/settings" + query;
				string str = request.HttpDoAsString(path, Method.GET);
				JSONNode n = JSON.Parse(str);
				TypedDocument doc = new TypedDocument();
				doc.DeserializeFromJson(n);
				args.output.PushSafe(new GetUserSettingsOut(canceleable, doc, cb, null));
			}
			catch (Exception e)
			{
				Api.Logger.Log("Rest.GettUserSettings error=" + e.Message + " " + Request.GetResponseBodyFor(e));
				args.output.PushSafe(new GetUserSettingsOut(canceleable, null, cb, e));
				HandleHttpException(args, e);
			}
			// Reached on both paths, because the catch does not rethrow.
			request.RemoveHeaders();
			return Running.Finished;
		}

		protected override Running HandleException(Exception ex, RunArgs args)
		{
			return Running.Finished;
		}
	}
}
