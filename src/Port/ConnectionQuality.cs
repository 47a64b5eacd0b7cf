/*
 * Tracks the health of the REST and MQTT links as small status structs and exposes only their
 * Health values publicly. REST health starts at Connecting and MQTT health at Disabled. CopyFrom
 * takes both statuses from another instance.
 */
using System.Net;

namespace Port
{
    public class ConnectionQuality
    {
        public Health restHealth => rest.health;

        public Health mqttHealth => mqtt.health;

        internal void CopyFrom(ConnectionQuality src)
        {
            rest = src.rest;
            mqtt = src.mqtt;
        }

        public enum Health
        {
            Disabled,
            Connecting,
            Disconnecting,
            Ok,
            Degraded,
            /// <summary>
            /// Disconnected, Green and MissingHidden are aliases that share the values of
            /// Disconnecting, Ok and Degraded, so they compare equal to those.
            /// </summary>
            Error,
            Disconnected = Disconnecting, Green = Ok, MissingHidden = Degraded
        };

        internal struct RestStatus
        {
            public Health health;

            public HttpStatusCode http { get; private set; }

            public WebExceptionStatus web { get; private set; }

            /// <summary>
            /// True only for Degraded and Error.
            /// </summary>
            public bool needsHealthCheck =>
                health == Health.Degraded ||
                health == Health.Error;

            public static RestStatus NewOk()
            {
                return new RestStatus
                {
                    health = Health.Ok,
                    http = HttpStatusCode.OK,
                    web = WebExceptionStatus.Success
                };
            }

            /// <summary>
            /// Ok only when the HTTP code is OK and the web status is Success at the same time. For
            /// example, NotFound with Success and OK with Timeout both give Error.
            /// </summary>
            public static RestStatus NewFrom(HttpStatusCode http, WebExceptionStatus web)
            {
                var health = Health.Error;
                if (http == HttpStatusCode.OK && web == WebExceptionStatus.Success)
                {
                    health = Health.Ok;
                }

                return new RestStatus
                {
                    health = health,
                    http = http,
                    web = web
                };
            }

            /// <summary>
            /// Compares health, HTTP code and web status, so two errors with different codes count
            /// as different.
            /// </summary>
            public bool SameAs(RestStatus b)
            {
                return
                    health == b.health &&
                    http == b.http &&
                    web == b.web;
            }
        }

        internal struct MqttStatus
        {
            public Health health;

            public static MqttStatus NewOk()
            {
                return new MqttStatus
                {
                    health = Health.Ok
                };
            }

            public static MqttStatus NewError()
            {
                return new MqttStatus
                {
                    health = Health.Error
                };
            }

            public bool SameAs(MqttStatus b)
            {
                return health == b.health;
            }
        }

        internal RestStatus rest = new RestStatus {health = Health.Connecting};
        internal MqttStatus mqtt = new MqttStatus {health = Health.Disabled};
    }
}
