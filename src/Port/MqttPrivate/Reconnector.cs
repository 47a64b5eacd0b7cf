/*
 * Retries a lost MQTT connection. While the Client holds a connect request, a Connected status
 * removes this object from the lifecycle updaters and any other status adds it back. While
 * registered, it re-runs that stored request each time its 5000-unit interval elapses.
 */
using Port.Lifecycle;
using Port.Mqtt;
using Port.Time;

namespace Port.MqttPrivate
{
    internal class Reconnector : IUpdater, IManaged
    {
        private readonly Api Api;
        private readonly Client Client;
        private readonly Interval RetryInterval = new Interval(5000);

        public Reconnector(Api api, Client client)
        {
            api.lifecycle.AddUpdater(this, 0);
            this.Api = api;
            Client = client;
            client.OnStatus += OnMqttStatus;
        }

        public void OnAdded()
        {
            // Restarts the interval, so the first retry waits a full interval.
            RetryInterval.Restart();
        }

        public void OnRemoved()
        {
        }

        public void Update()
        {
            if (!RetryInterval.IsElapsed())
                return;
            
            // A null ConnectRequest means there is nothing to reconnect, so the updater
            // unregisters instead of retrying.
            if (Client.ConnectRequest == null)
            {
                Api.lifecycle.RemoveUpdater(this);
                return;
            }
            
            RetryInterval.Restart();
            Client.RunImmediate(Client.ConnectRequest);
        }

        private void OnMqttStatus(StatusMsg msg)
        {
            if (Client.ConnectRequest == null)
                return;
            
            if (msg.Code == StatusMsg.StatusCodes.Connected)
                Api.lifecycle.RemoveUpdater(this);
            else
                Api.lifecycle.AddUpdater(this, 0);
        }
    }
}
