/*
 * Holds one immutable pair of protocol type and address, built only through the New* factories. It
 * can split a host:port address and compare itself field by field with another Protocol.
 */
using System.Globalization;

namespace Port.Transport
{
    /// <summary>
    /// One way to reach the microservices: a protocol type and its address (host:port, or a topic for MQTT).
    /// </summary>
    internal class Protocol
    {
        public readonly ProtocolType protocolType;
        public readonly string addr;

        private Protocol(ProtocolType protocolType, string addr)
        {
            this.protocolType = protocolType;
            this.addr = addr;
        }

        public static Protocol NewEmpty() { return new Protocol(ProtocolType.Empty, ""); }
        public static Protocol NewMqtt(string addr) { return new Protocol(ProtocolType.Mqtt, addr); }
        public static Protocol NewUdp(string addr) { return new Protocol(ProtocolType.Udp, addr); }
        public static Protocol NewWs(string addr) { return new Protocol(ProtocolType.Ws, addr); }
        public static Protocol NewWss(string addr) { return new Protocol(ProtocolType.Wss, addr); }

        /// <summary>
        /// Splits at the last colon, so everything before it is the host: "broker.local:1883" gives
        /// host "broker.local" and port 1883. No colon, or a colon at index 0, returns false with
        /// host null. An empty or non-numeric port also returns false, with host already set and
        /// port 0.
        /// </summary>
        public bool GetHostAndPort(out string host, out int port)
        {
            host = null;
            port = 0;
            int i = addr.LastIndexOf(':');
            if (i <= 0)
                return false;
            host = addr.Substring(0, i);
            return int.TryParse(addr.Substring(i + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
        }

        public bool SameAs(Protocol p)
        {
            // The address match is ordinal and case-sensitive, and a null p is never the same.
            return p != null && p.protocolType == protocolType && p.addr == addr;
        }
    }
}
