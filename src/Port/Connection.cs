/*
 * Holds the state of one signed-in session: the user, tokens, asset signing values, the MQTT
 * endpoint, enabled features and limits. Because it is a struct, each copy carries its own fields,
 * although reference fields such as user stay shared. Empty reports whether a jwt is held, and
 * Clear resets the connection to a blank, signed-out state.
 */
using System;

namespace Port
{
    public struct Connection
    {
        public User user;
        public string channel;
        private string di;
        private long dj;
        internal MqttConnection mqtt;
        public string deviceid;
        internal Transport.ProtocolList microservices;
        internal string jwt;
        public string mixpanel;
        internal long multiMin;
        internal string assetKeyPairId;
        internal string assetPolicy;
        internal string assetSig;
        internal string[] features;
        internal string errorMessage;

        /// <summary>
        /// Null when no user is set.
        /// </summary>
        public string userid => user?.userId;

        public string asseturl
        {
            get => di;
            internal set => di = value;
        }

        public long maxFileSize
        {
            get => dj;
            internal set => dj = value;
        }

        public bool Empty { get => string.IsNullOrEmpty(jwt); private set { } }

        internal bool logging => user != null && user.logging;

        public static Connection NewConnection()
        {
            return new Connection();
        }

        /// <summary>
        /// Installs a fresh, cleared User and a new MqttConnection instead of null, so later member
        /// access on them works. The features list is left as it was.
        /// </summary>
        public void Clear()
        {
            user = new User();
            user.Clear();
            asseturl = "";
            maxFileSize = 0;
            multiMin = 0;
            assetKeyPairId = null;
            assetPolicy = null;
            assetSig = null;
            mqtt = new MqttConnection();
            deviceid = string.Empty;
            jwt = string.Empty;
            mixpanel = string.Empty;
            errorMessage = null;
            microservices = null;
        }

        /// <summary>
        /// A non-numeric tcp value is treated as a full address and returned as is. A numeric one
        /// is treated as a port and joined to mqtt.url, so url "host" and tcp "1883" give
        /// "host:1883". An empty tcp returns the empty string.
        /// </summary>
        public string GetMqttTcp()
        {
            if (!string.IsNullOrEmpty(mqtt.tcp))
            {
                if (!int.TryParse(mqtt.tcp, out _))
                {
                    return mqtt.tcp;
                }
            }

            return GetMqttUrl(mqtt.tcp);
        }

        /// <summary>
        /// Exact, case-sensitive match against the features list. Null or empty input gives false.
        /// </summary>
        internal bool HasFeature(string feature)
        {
            if (string.IsNullOrEmpty(feature))
            {
                return false;
            }

            if (features == null || features.Length < 1)
            {
                return false;
            }

            foreach (var f in features)
            {
                if (f == feature)
                {
                    return true;
                }
            }

            return false;
        }

        internal bool HasActiveTeam()
        {
            if (user == null)
            {
                return false;
            }

            return user.HasActiveTeam();
        }

        /// <summary>
        /// Lowercases the username and checks it against a fixed domain suffix. Returns false when
        /// there is no user or no username.
        /// </summary>
        internal bool IsWildUser()
        {
            if (user == null || string.IsNullOrEmpty(user.username))
            {
                return false;
            }

            return user.username.ToLower().EndsWith("@vendor.example");
        }

        private string GetMqttUrl(string port)
        {
            if (string.IsNullOrEmpty(mqtt.url) || string.IsNullOrEmpty(port))
            {
                return string.Empty;
            }

            return mqtt.url + ":" + port;
        }
    }
}
