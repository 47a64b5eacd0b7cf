/*
 * Builds a Connection from a server JSON reply. Read fills the plain fields first: channel, asset
 * url, user, jwt, device and mqtt. ReadSecure then decrypts the "bitrot" string with a key derived
 * from the user id and lets its assets, mqtt, jwt and mixpanel values override the plain ones.
 * Features, microservice protocols, teams and subscriptions come after that. The order matters:
 * the user must be read before ReadSecure, and the mqtt credentials are set last, replacing any un
 * or pw read earlier; decryption failures are logged and reported, not thrown.
 */
using System;
using System.Text;
using SimpleJSON;
using Port.Transport;

namespace Port
{

    internal static class ConnectionIo
    {
        public static Connection ReadData(byte[] data)
        {
            // The bytes are decoded with Encoding.Default, the platform default encoding, before
            // JSON parsing, so the text must be JSON in that encoding.
            return Read(JSON.Parse(Encoding.Default.GetString(data)));
        }

        public static Connection Read(JSONNode n)
        {
            Connection conn = Connection.NewConnection();
            // Clear runs before any key is read, so a field whose key is absent keeps whatever
            // Clear leaves in it.
            conn.Clear();

            JSONNode value;
            if ((value = n["channel"]) != null)
                conn.channel = (string)value;

            // wasset part
            if ((value = n["wasseturl"]) != null)
                conn.asseturl = (string)value;

            // The user must be read here, before ReadSecure, because the secure block's key is
            // derived from conn.user.userId; without a user the block is skipped.
            if ((value = n["user"]) != null)
                conn.user = UserIo.ReadUser(value);

            if ((value = n["jwt"]) != null)
                conn.jwt = (string)value;

            // Device and plain mqtt values are read before the secure block, so a value from the
            // decrypted block wins when both carry the same key.
            ReadDevice(n, ref conn);
            ReadMqtt(n, ref conn);

            // key based items
            ReadSecure(n, ref conn);

            ReadFeatures(n, ref conn);

            if ((value = n["microservices"]) != null)
            {
                conn.microservices = new ProtocolList();
                JSONNode protocols;
                if ((protocols = value["protocols"]) != null)
                {
                    // The list is emptied before reading so it holds only what this reply names,
                    // whatever the ProtocolList constructor put in it.
                    conn.microservices.protocols.Clear();
                    ReadProtocols(protocols as JSONArray, conn.microservices);
                }
            }

            // Teams, currently assigned to user
            conn.user.teams = TeamIo.ReadTeams(n["teams"]);
            conn.user.subscriptions = SubscriptionIo.Read(n["subscriptions"]);

            // These two lines run after every other read. They overwrite any mqtt un and pw from
            // the plain or decrypted mqtt objects with conn.userid and the final jwt.
            conn.mqtt.username = conn.userid;
            conn.mqtt.password = conn.jwt;

            return conn;
        }

        /// <summary>
        /// Decrypts the string under "bitrot" and applies the JSON inside it. It returns unchanged
        /// when the key is absent or empty, when there is no user, or when the user id is too short
        /// to give a key. Inside the try, values are applied in order, so if a later step throws,
        /// the values already applied remain. Any exception is logged and reported at Major level,
        /// never rethrown.
        /// </summary>
        private static void ReadSecure(JSONNode n, ref Connection conn)
        {
            JSONNode value = n["bitrot"];
            if (value == null)
                return;

            string bot = value;

            if (string.IsNullOrEmpty(bot))
                return;

            // the bot decrypt is owning body so user must exist
            if (conn.user == null)
                return;

            // The key comes only from the user id, so the same user always produces the same key.
            string key = MakeSecureKeyFromUser(conn.user.userId, 32);
            if (string.IsNullOrEmpty(key))
                return;

            byte[] keybuf = Encoding.ASCII.GetBytes(key);

            try
            {
                string decrypt = Security.Crypto.Decrypt(bot, keybuf);
                JSONNode join = JSON.Parse(decrypt);

                JSONNode v;

                ReadAssets(join, ref conn);
                ReadMqtt(join, ref conn);

                // this connection fresh from server
                if ((v = join["jwt"]) != null)
                    conn.jwt = (string)v;

                if ((v = join["mixpanel"]) != null)
                    conn.mixpanel = (string)v;
            }
            catch (Exception e)
            {
                Api.Logger.LogError("ReadSecure: " + e.Message);
                Api.staticapi.Report(new Port.Report(e, Port.Report.Level.Major));
            }
        }

        /// <summary>
        /// Drops the first two characters of userid and repeats the rest to fill size. Ids shorter
        /// than three characters give an empty string, which callers treat as no key. Example:
        /// userid "abcdef" with size 10 uses "cdef", grows to "cdefcdefcdef" and is cut to
        /// "cdefcdefcd".
        /// </summary>
        internal static string MakeSecureKeyFromUser(string userid, int size = 32)
        {
            if (string.IsNullOrEmpty(userid) || userid.Length < 3)
                return string.Empty;

            return MakeSecureKey(userid.Substring(2), size);
        }

        private static string MakeSecureKey(string pattern, int size)
        {
            if (string.IsNullOrEmpty(pattern))
                return string.Empty;

            string key = pattern;

            // The whole pattern is appended until the length reaches size, so the result can
            // overshoot and is trimmed below; a pattern already longer than size is only trimmed.
            while (key.Length < size)
                key += pattern;

            if (key.Length > size)
                return key.Substring(0, size);

            return key;
        }

        /// <summary>
        /// Decrypts data with the ASCII bytes of key and returns null on any exception, so a caller
        /// cannot tell a bad key from bad data.
        /// </summary>
        internal static string ReadSecureBlock(string key, string data)
        {
            try
            {
                byte[] keybuf = Encoding.ASCII.GetBytes(key);
                return Security.Crypto.Decrypt(data, keybuf);
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static void ReadFeatures(JSONNode n, ref Connection conn)
        {
            // features is replaced only when the key holds an array; otherwise the value left by
            // Clear stays. Each element is taken as its string value.
            JSONArray arr = n["features"]?.AsArray;
            if (arr == null)
                return;

            var list = new System.Collections.Generic.List<string>();

            foreach (JSONNode feature in arr)
            {
                list.Add(feature);
            }

            conn.features = list.ToArray();
        }

        /// <summary>
        /// Reads the "assets" object, which ReadSecure takes from the decrypted block; its url
        /// replaces any plain wasseturl read earlier in Read.
        /// </summary>
        private static void ReadAssets(JSONNode n, ref Connection conn)
        {
            JSONNode value = n["assets"];
            if (value == null)
                return;

            JSONClass asset = value.AsObject;
            if (asset == null)
                return;

            JSONNode v;
            if ((v = asset["url"]) != null)
                conn.asseturl = (string)v;

            if ((v = asset["multimin"]) != null)
                conn.multiMin = v.AsInt;

            // AsInt returns an int and could not hold sizes above int.MaxValue, while AsInt64
            // keeps them.
            if ((v = asset["max_file_size"]) != null)
                conn.maxFileSize = AsInt64(v);

            if ((v = asset["cf_kp"]) != null)
                conn.assetKeyPairId = (string)v;
            if ((v = asset["cf_policy"]) != null)
                conn.assetPolicy = (string)v;
            if ((v = asset["cf_sig"]) != null)
                conn.assetSig = (string)v;
        }

        /// <summary>
        /// Reads the number as a double and truncates toward zero, so 1048576.9 gives 1048576.
        /// </summary>
        private static Int64 AsInt64(JSONNode n)
        {
            return (Int64)n.AsDouble;
        }

        private static void ReadDevice(JSONNode n, ref Connection conn)
        {
            JSONNode value = n["device"];
            if (value == null)
                return;

            JSONClass device = value.AsObject;
            if (device == null)
                return;

            JSONNode v;
            if ((v = device["id"]) != null)
                conn.deviceid = (string)v;
        }

        /// <summary>
        /// Each mqtt field is set only when its short key is present. Calling this twice, plain
        /// then decrypted, therefore merges the two objects, with the later one winning per key.
        /// </summary>
        private static void ReadMqtt(JSONNode n, ref Connection conn)
        {
            JSONNode value = n["mqtt"];
            if (value == null)
                return;

            JSONClass mqtt = value.AsObject;
            if (mqtt == null)
                return;

            JSONNode v;
            if ((v = mqtt["url"]) != null)
                conn.mqtt.url = (string)v;
            if ((v = mqtt["un"]) != null)
                conn.mqtt.username = (string)v;
            if ((v = mqtt["pw"]) != null)
                conn.mqtt.password = (string)v;
            if ((v = mqtt["v"]) != null)
                conn.mqtt.version = (string)v;
            if ((v = mqtt["tcp"]) != null)
                conn.mqtt.tcp = (string)v;
            if ((v = mqtt["wss"]) != null)
                conn.mqtt.wss = (string)v;
        }

        private static void ReadSpeech(JSONNode n, ref Connection conn)
        {
            JSONNode value = n["speech"];
            if (value == null)
                return;

            JSONClass speech = value.AsObject;
            if (speech == null)
                return;
        }

        /// <summary>
        /// Each entry must be a "scheme/rest" string: the prefix picks the protocol factory and the
        /// rest is passed on. "wss/" cannot match the "ws/" test because their third characters
        /// differ, so the test order does no harm. Example: "udp/host:9000" adds
        /// NewUdp("host:9000"); entries with any other prefix are skipped.
        /// </summary>
        private static void ReadProtocols(JSONArray a, ProtocolList list)
        {
            if (a == null)
                return;

            foreach (JSONNode protocol in a)
            {
                string p = protocol;

                if (p.StartsWith("udp/"))
                    list.Add(Protocol.NewUdp(p.Substring("udp/".Length)));
                else if (p.StartsWith("ws/"))
                    list.Add(Protocol.NewWs(p.Substring("ws/".Length)));
                else if (p.StartsWith("wss/"))
                    list.Add(Protocol.NewWss(p.Substring("wss/".Length)));
            }
        }
    }
}
