/*
 * Builds the HTTP authentication and asset endpoint data for one connection. JwtAuth adds a Cookie
 * header carrying only the JWT. AssetAuth builds its cookie string once, at construction, from the
 * JWT plus the three CloudFront signed-cookie values when all three are present. ConnectionData
 * bundles both with the asset URL template and a temp path, and expands the template for each
 * asset id.
 */
using System;
using System.Net.Http;
using Port.Strings;

namespace Port.HttpPrivate {
  class JwtAuth : IAuth {
    readonly string Jwt;
    public JwtAuth(Connection con) {
      this.Jwt = con.jwt;
    }
    public void WriteTo(HttpRequestMessage req) {
      req.Headers.Add("Cookie", Strings.Security.CookieJwt + "=" + this.Jwt);
    }
  }

  class AssetAuth : IAuth {
    readonly string Cookies;
    public AssetAuth(Connection con) {
      this.Cookies = MakeCookies(con);
    }
    public void WriteTo(HttpRequestMessage req) {
      req.Headers.Add("Cookie", this.Cookies);
    }
    /// <summary>
    /// A missing JWT is logged but does not stop construction; the cookie string then holds only
    /// the CloudFront entries, or is empty.
    /// </summary>
    static string MakeCookies(Connection c) {
      if (string.IsNullOrEmpty(c.jwt)) {
        Api.Logger.LogError("Cookie auth missing JWT");
      }
      var cookies = string.Empty;
      if (!string.IsNullOrEmpty(c.jwt)) {
        cookies += Strings.Security.CookieJwt + "=" + c.jwt + ";";
      }
      // The CloudFront values are added only as a set; if any of the three is empty, none of them
      // is sent.
      if (!string.IsNullOrEmpty(c.assetKeyPairId) && !string.IsNullOrEmpty(c.assetPolicy) && !string.IsNullOrEmpty(c.assetSig)) {
        cookies += "CloudFront-Key-Pair-Id=" + c.assetKeyPairId + ";";
        cookies += "CloudFront-Policy=" + c.assetPolicy + ";";
        cookies += "CloudFront-Signature=" + c.assetSig + ";";
      }
      return cookies;
    }
  }

  sealed class ConnectionData {
    public readonly IAuth JwtAuth;
    public readonly IAuth AssetAuth;
    public readonly string AssetUrl;
    public readonly string TmpPath;

    public ConnectionData(Connection con, string tmppath) {
      this.AssetUrl = con.asseturl;
      this.JwtAuth = new JwtAuth(con);
      this.AssetAuth = new AssetAuth(con);
      this.TmpPath = tmppath;
    }

    /// <summary>
    /// Replaces every "{assetid}" placeholder, so the template "x/{assetid}/data" with "a1" gives
    /// "x/a1/data".
    /// </summary>
    public string MakeEndpoint(string assetid) {
      return AssetUrl.Replace("{assetid}", assetid);
    }
  }
}
