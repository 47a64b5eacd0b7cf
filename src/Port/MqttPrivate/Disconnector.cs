/*
 * Each time its 10000-unit interval elapses while it is registered as an updater, queues a
 * disconnect of the underlying MQTTnet client through the Client's immediate-run path.
 */
using System.Threading;
using Port.Lifecycle;

namespace Port.MqttPrivate
{
    internal class Disconnector : IUpdater
    {
        private readonly Mqtt.Client client;
        private readonly Time.Interval disconnectInterval = new Time.Interval(10000);

        public Disconnector(Api api, Mqtt.Client client)
        {
            api.lifecycle.AddUpdater(this, 0);
            this.client = client;
        }

        public void Update()
        {
            if (!disconnectInterval.IsElapsed())
                return;
            
            disconnectInterval.Restart();
            client.RunImmediate(FnIn.From(Run));
        }

        private void Run(FnIn.Args a)
        {
            var options = new MQTTnet.Client.Disconnecting.MqttClientDisconnectOptions();
            // The MQTTnet client arrives in Args; when it is null, nothing is done.
            a.Client?.DisconnectAsync(options, CancellationToken.None);
        }
    }
}
