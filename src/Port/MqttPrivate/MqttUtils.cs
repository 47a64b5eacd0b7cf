/*
 * Helpers for the MQTT client: splitting a broker address, building a client id, joining strings
 * with commas and mapping a local QoS byte to MQTTnet's enum.
 */
using System;
using System.Globalization;
using MQTTnet.Protocol;
using Port.Platform;

namespace Port.MqttPrivate
{
    internal static class MqttUtils
    {
        /// <summary>
        /// The text before the first ':' becomes the host and the text after it, up to any second
        /// ':', the port. Port stays 1883 when there is no ':', and a port that fails to parse
        /// becomes 0 because TryParse zeroes its output.
        /// </summary>
        internal static void HostAndPort(string url, out string host, out int port)
        {
            var parts = url.Split(new []{ ':' });
            if (parts.Length < 1)
                throw new Exception("MQTT URL unknown format (" + url + ")");
            host = parts[0];
            port = 1883;
            if (parts.Length > 1)
                int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
        }
        
        
        /// <summary>
        /// Builds 'vr' + OS letter + licensing char + '_' + nid + '_' + stable + '_' + 32 hex
        /// digits of a new Guid, cut to 23 characters. With Windows, '9', nid '42' and 's', the
        /// prefix 'vrw9_42_s_' takes 10 characters and leaves 13 Guid digits; a longer nid leaves
        /// fewer.
        /// </summary>
        internal static string MakeMqttClientId(string nid, Os os, string useLicensingChar, string stable)
        {
            if (String.IsNullOrEmpty(useLicensingChar))
                useLicensingChar = "9";
            if (String.IsNullOrEmpty(stable))
                stable = "s";
            var clientId = "vr" + OsChar(os) + useLicensingChar + "_" + nid + "_" + stable + "_" + Guid.NewGuid().ToString("N");
            if (clientId.Length > 23)
                return clientId.Substring(0, 23);
            return clientId;
        }

        private static string OsChar(Os os)
        {
            switch (os)
            {
                case Os.Android: return "a";
                case Os.Ios: return "i";
                case Os.Mac: return "m";
                case Os.Windows: return "w";
                default: return "u";
            }
        }
        
        /// <summary>
        /// The separator is added only once sum is non-empty, so leading empty strings add nothing:
        /// ['', 'a'] gives 'a', but ['a', '', 'b'] gives 'a, , b'.
        /// </summary>
        internal static string CompileStrings(string[] src)
        {
            string sum = string.Empty;
            foreach (var s in src)
            {
                if (!string.IsNullOrEmpty(sum))
                    sum += ", ";
                sum += s;
            }

            return sum;
        }

        /// <summary>
        /// 0 maps to AtMostOnce, 2 to ExactlyOnce, and every other value, including 1 and
        /// out-of-range bytes, to AtLeastOnce.
        /// </summary>
        internal static MqttQualityOfServiceLevel FromLocalQos(byte qos)
        {
            var result = MqttQualityOfServiceLevel.AtLeastOnce;
            if (qos == 0)
                result = MqttQualityOfServiceLevel.AtMostOnce;
            else if (qos == 2)
                result = MqttQualityOfServiceLevel.ExactlyOnce;
            return result;
        }
    }
}
