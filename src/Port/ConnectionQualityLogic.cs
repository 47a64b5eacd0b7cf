/*
 * Tracks REST and MQTT connection quality in one ConnectionQuality value and reports each real
 * change with a before and after snapshot. Open subscribes to MQTT status messages and asks the
 * server for its status once. Both paths end in SetRestStatus or SetMqttStatus. While the REST
 * status asks for a health check, the nested HealthCheck runs as a lifecycle updater and keeps
 * feeding fresh server status back into SetRestStatus.
 */
using Port;
using Port.Lifecycle;
using Port.Mqtt;
using Port.Rest;
using Port.State;
using Port.Time;
namespace Port
{
    class ConnectionQualityLogic : IOpener
    {

        private readonly Api api;
        private readonly HealthCheck healthCheck;
        internal ConnectionQuality q { get; private set; }
        /// <summary>
        /// One reused object: the current state is copied into it just before each change, so
        /// Notify can pass the old values without allocating.
        /// </summary>
        private readonly ConnectionQuality previous = new ConnectionQuality();


        internal ConnectionQualityLogic(Api api)
        {
            api.lifecycle.AddOpener(this, 0);
            q = new ConnectionQuality();
            this.api = api;
            this.healthCheck = new HealthCheck(api);
        }


        public void Open(Api api) {
            api._mqtt.OnStatus += OnMqttStatus;
            api.RunWork(new GetServerStatus(api, null, OnServerStatus));
        }

        private void OnServerStatus(ServerStatus status) {
            SetRestStatus(ConnectionQuality.RestStatus.NewFrom(status.http, status.web));
        }

        /// <summary>
        /// Returns early when nothing changed, so listeners hear only real transitions and the
        /// health-check toggling below also runs only then.
        /// </summary>
        internal void SetRestStatus(ConnectionQuality.RestStatus rs) {
            if (rs.SameAs(q.rest)) {
                return;
            }
            this.previous.CopyFrom(q);
            this.q.rest = rs;
            Notify(this.previous, this.q);
            

            // Polling follows needsHealthCheck. Adding the updater starts a request at once
            // through OnAdded, and removing it stops polling. The running flag keeps it from being
            // added or removed twice.
            var hasHealthLock = rs.needsHealthCheck;
            if (hasHealthLock && !this.healthCheck.running) {
                api.lifecycle.AddUpdater(this.healthCheck, 0);
            } else if (!hasHealthLock && this.healthCheck.running) {
                api.lifecycle.RemoveUpdater(this.healthCheck);
            }
        }

        private void OnMqttStatus(StatusMsg msg) {
            switch(msg.Code) {
                case StatusMsg.StatusCodes.Disconnected:
                    this.SetMqttStatus(new ConnectionQuality.MqttStatus { health = ConnectionQuality.Health.Disconnecting });
                    break;
                case StatusMsg.StatusCodes.Connecting:
                    this.SetMqttStatus(new ConnectionQuality.MqttStatus { health = ConnectionQuality.Health.Connecting });
                    break;
                case StatusMsg.StatusCodes.Connected:
                    // With the Mqtt_NoConnectedMsg bit set in Api.ProvokeError, the Connected
                    // message is dropped and MQTT health keeps its previous value.
                    if ((Api.ProvokeError & ProvokeError.Mqtt_NoConnectedMsg) != 0) {
                        return;
                    }
                    this.SetMqttStatus(new ConnectionQuality.MqttStatus { health = ConnectionQuality.Health.Ok });
                    break;
            }
        }

        private void SetMqttStatus(ConnectionQuality.MqttStatus ms) {
            if (ms.SameAs(q.mqtt)) {
                return;
            }
            this.previous.CopyFrom(q);
            this.q.mqtt = ms;
            Notify(this.previous, this.q);
        }

        private void Notify(ConnectionQuality previous, ConnectionQuality current) {
            api.SendConnectionQualityChanged(previous, current);
        }

        private class HealthCheck : IUpdater {
            internal bool running { get; private set; }

            private readonly Interval updateInterval = new Interval(5000);
            private readonly Api api;

            private bool requesting;
            public HealthCheck(Api api) {
                this.api = api;
                this.running = false;
            }

            public void OnAdded() {
                running = true;
                RequestStatus();
            }

            public void OnRemoved() {
                running = false;
                requesting = false;
            }

            public void Update() {
                // A new poll starts only when no request is outstanding and the 5000 interval has
                // passed since the last handled answer.
                if (requesting || !updateInterval.IsElapsed()) {
                    return;
                }
                RequestStatus();
            }

            public void RequestStatus() {
                requesting = true;
                api.RunWork(new GetServerStatus(api, null, OnServerStatus));
            }

            public void OnServerStatus(ServerStatus status) {
                // An answer arriving after OnRemoved is discarded, so a stopped check cannot
                // change the REST status.
                if (!running) {
                    return;
                }
                requesting = false;
                updateInterval.Restart();
                api._connectionQualityLogic.SetRestStatus(ConnectionQuality.RestStatus.NewFrom(status.http, status.web));
            }
        }
    }
}
