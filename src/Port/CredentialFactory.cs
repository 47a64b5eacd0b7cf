/*
 * Creates login credentials of three kinds: username and password, pin and secret, or a JWT. Each
 * kind validates itself against the target server and fills in its own HTTP request, as a JSON
 * body or, for JWT, a cookie header. Each compares equal only to the same kind with equal fields.
 * Only JWT credentials are persisted: WriteTo stores "jwt:" plus the token, and Read turns such a
 * string back into credentials.
 */
namespace Port {
public struct CredentialsValidationArgs {
    public string Server { get; set; }
}

public static class CredentialFactory {
    internal const string JwtStoragePrefix = "jwt:";

    public static ICredentials Basic(string username, string password) {
        return new BasicCredentials(username, password);
    }

    public static ICredentials Pin(string pin, string secret) {
        return new PinCredentials(pin, secret);
    }

    public static ICredentials Jwt(string jwt) {
        return new JwtCredentials(jwt);
    }

    /// <summary>
    /// Returns null for a missing or empty entry and for any failure, including an unknown format;
    /// failures are logged rather than thrown.
    /// </summary>
    public static ICredentials Read(IStorage s, string key) {
        try {
            string credtext = s.GetString(key, StorageAccess.Open);
            if(string.IsNullOrEmpty(credtext)) return null;
            if(credtext.StartsWith(JwtStoragePrefix)) return CredentialFactory.Jwt(credtext.Substring(JwtStoragePrefix.Length));
            throw (new System.Exception("Unknown credential format"));
        }
        catch(System.Exception ex) {
            Api.Logger.LogError("ReadCache() failed: " + ex.Message);
        }
        return null;
    }

    class BasicCredentials : ICredentials {
        readonly string username;
        readonly string password;

        internal BasicCredentials(string username, string password) {
            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// Checks run in order: an empty username fails first, then any known server is accepted,
        /// then a username ending in a fixed domain suffix is accepted regardless of case; anything
        /// else is refused.
        /// </summary>
        public System.Exception Validation(CredentialsValidationArgs args) {
            if(string.IsNullOrEmpty(username)) return Exceptions.BadRequestNoUsername;
            if(HttpLogic.IsKnownServer(args.Server)) return null;
            if(username.ToLower().EndsWith("@studio.example")) return null;
            return Exceptions.UsernameNotAllowed;
        }

        /// <summary>
        /// Sends the username, password, device type and remember-me flag as a compact UTF-8 JSON
        /// body.
        /// </summary>
        public void Configure(LoginOpts opts, System.Net.Http.HttpRequestMessage m) {
            m.Content = new System.Net.Http.StringContent(new Newtonsoft.Json.Linq.JObject(
                new Newtonsoft.Json.Linq.JProperty("username", this.username),
                new Newtonsoft.Json.Linq.JProperty("password", this.password),
                new Newtonsoft.Json.Linq.JProperty("devicetype", opts.DeviceType),
                new Newtonsoft.Json.Linq.JProperty("remember_me", opts.RememberMe)
            ).ToString(Newtonsoft.Json.Formatting.None), System.Text.Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Basic credentials are not persisted; returning false leaves storage untouched.
        /// </summary>
        public bool WriteTo(IStorage s, string key) {
            return false;
        }

        public bool Matches(ICredentials c) {
            BasicCredentials other = c as BasicCredentials;
            if(other == null) return false;
            return this.username == other.username && this.password == other.password;
        }
    }

    class PinCredentials : ICredentials {
        readonly string pin;
        readonly string secret;

        internal PinCredentials(string pin, string secret) {
            this.pin = pin;
            this.secret = secret;
        }

        /// <summary>
        /// Pin credentials accept any server.
        /// </summary>
        public System.Exception Validation(CredentialsValidationArgs args) {
            return null;
        }

        public void Configure(LoginOpts opts, System.Net.Http.HttpRequestMessage m) {
            m.Content = new System.Net.Http.StringContent(new Newtonsoft.Json.Linq.JObject(
                new Newtonsoft.Json.Linq.JProperty("pin", this.pin),
                new Newtonsoft.Json.Linq.JProperty("secret", this.secret)
            ).ToString(Newtonsoft.Json.Formatting.None), System.Text.Encoding.UTF8, "application/json");
        }

        public bool WriteTo(IStorage s, string key) {
            return false;
        }

        public bool Matches(ICredentials c) {
            PinCredentials other = c as PinCredentials;
            if(other == null) return false;
            return this.pin == other.pin && this.secret == other.secret;
        }
    }

    class JwtCredentials : ICredentials {
        readonly string jwt;

        internal JwtCredentials(string jwt) {
            this.jwt = jwt;
        }

        public System.Exception Validation(CredentialsValidationArgs args) {
            return null;
        }

        public void Configure(LoginOpts opts, System.Net.Http.HttpRequestMessage m) {
            // Authenticates through a cookie header only and sets no request body.
            m.Headers.Add("Cookie", Port.Strings.Security.CookieJwt + "=" + this.jwt);
        }

        public bool WriteTo(IStorage s, string key) {
            // An empty token writes nothing and reports false; otherwise the storage write's own
            // result is returned.
            if(string.IsNullOrEmpty(jwt)) return false;
            return s.SetString(key, JwtStoragePrefix + jwt);
        }

        public bool Matches(ICredentials c) {
            JwtCredentials other = c as JwtCredentials;
            if(other == null) return false;
            return this.jwt == other.jwt;
        }
    }
}
}
