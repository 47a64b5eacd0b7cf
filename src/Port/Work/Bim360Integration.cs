using System;
using System.Net.Http;
using Port.Rest;
using Port.Worker;

namespace Port.Work
{
	// The BIM 360 integration: reads Model Derivative files with the access token the server gives for key
	public class Bim360Integration : Integration
	{
		public static string Server = "https://developer.api.autodesk.com/";

		readonly Api api;
		readonly string key;

		public Bim360Integration(Api api, string key)
		{
			this.api = api;
			this.key = key;
		}

		// The manifest of urn (derivativeUrn null) or one of its derivative files, into dst
		internal void Download(string urn, string derivativeUrn, string dst, Input.RunArgs args)
		{
			// The token is fetched once and then reused by every later download on this instance.
			if (AccessToken == null)
			{
				Integration access = new GetIntegrationAccessToken(api, key).GetIntegration(args);
				if (access == null)
				{
					throw new Exception("No access to " + key);
				}
				AccessToken = access.AccessToken;
			}
			// A configured address replaces Server and must end in "/" like Server does, since the
			// path is appended directly.
			string uri = (Wild.WildspaceConfig.PORT_Bim360Address ?? Server) + "modelderivative/v2/designdata/" + Uri.EscapeDataString(urn) + "/manifest";
			if (derivativeUrn != null)
			{
				uri += "/" + Uri.EscapeDataString(derivativeUrn);
			}
			var msg = new HttpRequestMessage(HttpMethod.Get, uri);
			msg.Headers.Add("Authorization", "Bearer " + AccessToken);
			FileRequestInput.Download(msg, dst);
		}
	}
}
