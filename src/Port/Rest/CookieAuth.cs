/*
 * Builds a connection's credentials once and applies them to a WebClient as a Ws-Jwt header and a
 * Cookie header. The Cookie header holds the JWT cookie plus the CloudFront signed-cookie values.
 */
using System.Net;

namespace Port.Rest {
	internal class CookieAuth {
		
		private readonly string Jwt;
		private readonly string Cookies;

		public CookieAuth(Request.Conn c) {
			Jwt = c.Jwt;
			Cookies = MakeCookieHeader(c);
		}

		public void AddCertificationTo(WebClient webclient) {
			// Earlier values are removed first, so a reused WebClient keeps no credentials from a
			// previous call when the new ones are empty.
			webclient.Headers.Remove("Ws-Jwt");
			webclient.Headers.Remove(HttpRequestHeader.Cookie);
			if (!string.IsNullOrEmpty(Cookies)) {
				webclient.Headers.Add(HttpRequestHeader.Cookie, Cookies);
			}
			if (!string.IsNullOrEmpty(Jwt)) {
				webclient.Headers["Ws-Jwt"] = Jwt;
			}
		}

		private static string MakeCookieHeader(Request.Conn c) {
			if (string.IsNullOrEmpty(c.Jwt)) {
				// A missing JWT is only logged; the header is still built from whatever else is
				// present.
				Api.Logger.LogError("Cookie auth missing JWT");
			}
			var cookie = string.Empty;
			if (!string.IsNullOrEmpty(c.Jwt)) {
				cookie += Strings.Security.CookieJwt + "=" + c.Jwt + ";";
			}
			// The three CloudFront cookies are added only together, when all three values are
			// present; each name=value pair ends with a semicolon.
			if (!string.IsNullOrEmpty(c.AssetKeyPairId) && !string.IsNullOrEmpty(c.AssetPolicy) && !string.IsNullOrEmpty(c.AssetSig)) {
				cookie += "CloudFront-Key-Pair-Id=" + c.AssetKeyPairId + ";" +
				          "CloudFront-Policy=" + c.AssetPolicy + ";" +
				          "CloudFront-Signature=" + c.AssetSig + ";";
			}
			return cookie;
		}
	}
}
