/*
 * Builds API URLs of the form server/api/{Api}/{endpoint}, adding the slash after the server when
 * it is missing; endpoints starting with http, in any case, are returned unchanged. For example,
 * server "srv" and Api "v1" turn "files" into "srv/api/v1/files", and an empty server gives
 * "/api/v1/files".
 */
using System;



namespace Port.Rest {
public struct UrlBuilder {
	public string Server { get; private set; }
	public string Api { get; private set; }

	public UrlBuilder (string api) {
		Server = "";
		Api = api;
	}

	public UrlBuilder (string server, string api) {
		Server = server;
		Api = api;
	}

	public string From (string endpoint) {
		return From(Server, endpoint);
	}

	public string From (string server, string endpoint) {
		if (!string.IsNullOrEmpty(endpoint) && endpoint.ToLower().StartsWith("http")) { // Allow callers to use absolute URLs
			return endpoint;
		}
		if (!server.EndsWith("/")) { server += "/"; }
		return server + "api/" + Api + "/" + endpoint;
	}
}
} // Port
