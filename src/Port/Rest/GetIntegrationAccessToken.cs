/*
 * Fetches an access token for one integration key from the server, sending the connection's JWT as
 * a cookie. A parsed result is stored in the integrations list before it is returned. The JWT and
 * user id are read once, at construction. Any exception is logged and yields null, and so does a
 * key or body that parses to nothing.
 */
using System;
using System.Net.Http;
using Port.IO;
using Port.Worker;
using SimpleJSON;
using Port.Strings;
//using MeltaBex;

namespace Port.Rest
{
	// Get the Access Token for an Integration
	public class GetIntegrationAccessToken
	{
		public string Key { get; private set; }

		private readonly Integrations List;
		private readonly string Jwt;
		private readonly string Userid;

		public GetIntegrationAccessToken(Api api, string key )
		{
			Key = key;
			List = api._integrationLogic.integrations;
			Jwt = api.connection.jwt;
			Userid = api.userid;
		}

		public Integration GetIntegration(Input.RunArgs args)
		{
			try
			{
				string uri = HttpLogic.Server + "integrations/" + Key + "/access";
				var req = new HttpRequestMessage(HttpMethod.Get, uri);
				req.Headers.Add("Cookie", Strings.Security.CookieJwt + "=" + Jwt);
				// The .Result calls block until the reply arrives, and the body is parsed whatever
				// its status code.
				HttpResponseMessage response = HttpLogic.GetClient().SendAsync(req).Result;
				if (response == null)
				{
					throw new Exception("Error getting access");
				}
				string s = response.Content.ReadAsStringAsync().Result;
				var result = ReadIntegration(Key, JSON.Parse(s), Userid);
				if (result == null)
				{
					return null;
				}
				List.Update(Key, result);
				return result;
			}
			catch (Exception ex)
			{
				Api.Logger.Log("Get integration ex " + ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Only "bim360" is understood; any other key gives null, so nothing is stored.
		/// </summary>
		private static Integration ReadIntegration(string key, JSONNode n, string userid)
		{
			if (key == "bim360")
			{
				return ReadBim360Integration(n, userid);
			}
			return null;
		}

		/// <summary>
		/// An "algo" field is preferred, and its value is read as a secure block using a key
		/// derived from the user id. Otherwise "access_token" is taken as it is. With neither field
		/// present the result is null.
		/// </summary>
		private static Integration ReadBim360Integration(JSONNode n, string userid)
		{
			JSONNode o;
			if ((o = n["algo"]) != null)
			{
				string key = ConnectionIo.MakeSecureKeyFromUser(userid);
				string unencrypted = ConnectionIo.ReadSecureBlock(key, o.Value);
				return new Integration { AccessToken = unencrypted };
			}
			if ((o = n["access_token"]) != null)
			{
				return new Integration { AccessToken = (string)o };
			}
			return null;
		}
	}
}
