// Stands in for the backend's MQTT side: a client of the broker (mosquitto) that publishes what REST changed and
// keeps the store in step with the live content updates devices publish (content/{notify}/s/upd/{id}/{meta}).
using System;
using System.Buffers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;

namespace StandIn.Server
{
    public class Bus
    {
        readonly Store store;
        readonly string host;
        readonly int port;
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        IMqttClient client;
        public bool connected => client != null && client.IsConnected;

        public Bus(Store store, string address)
        {
            this.store = store;
            var i = address.LastIndexOf(':');
            host = i < 0 ? address : address.Substring(0, i);
            port = i < 0 ? 1883 : int.Parse(address.Substring(i + 1));
        }

        public void Start()
        {
            client = new MqttClientFactory().CreateMqttClient();
            client.ApplicationMessageReceivedAsync += OnMessage;
            Task.Run(KeepConnected);
        }

        public void Stop() { cts.Cancel(); try { client?.DisconnectAsync().Wait(1000); } catch (Exception) { } }

        async Task KeepConnected()
        {
            while (!cts.IsCancellationRequested)
            {
                if (!client.IsConnected)
                {
                    try
                    {
                        var o = new MqttClientOptionsBuilder().WithTcpServer(host, port).WithClientId(Store.NewId("standin", 10)).WithCleanSession().Build();
                        await client.ConnectAsync(o, cts.Token);
                        var s = new MqttClientSubscribeOptionsBuilder()
                            .WithTopicFilter(store.channel + "/+/content/+/+/upd/#", MqttQualityOfServiceLevel.AtMostOnce)
                            .WithTopicFilter(store.channel + "/+/space1/+/dbg/#", MqttQualityOfServiceLevel.AtMostOnce)
                            .WithTopicFilter(store.channel + "/+/log/#", MqttQualityOfServiceLevel.AtMostOnce)
                            .WithTopicFilter(store.channel + "/dbg/#", MqttQualityOfServiceLevel.AtMostOnce) // devices' remote logs
                            .Build();
                        await client.SubscribeAsync(s, cts.Token);
                    }
                    catch (Exception) { }
                }
                try { await Task.Delay(250, cts.Token); } catch (Exception) { }
            }
        }

        Task OnMessage(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                var topic = e.ApplicationMessage.Topic;
                var payload = e.ApplicationMessage.Payload.ToArray();
                var parts = topic.Split('/');
                // channel/v/content/notify/s/upd/id/meta
                if (parts.Length >= 7 && parts[2] == "content" && parts[5] == "upd")
                {
                    if (topic.EndsWith("/{srv}")) return Task.CompletedTask; // our own
                    var upd = JsonNode.Parse(Encoding.UTF8.GetString(payload)) as JsonObject;
                    var id = parts[6];
                    lock (store.L)
                        if (upd != null && store.content.TryGetValue(id, out var c) && !Store.IsDeleted(c))
                        {
                            upd.Remove("wid"); upd.Remove("wparent");
                            Store.Merge(c, upd);
                        }
                }
                else store.Record("mqtt", new JsonObject { ["topic"] = topic, ["payload"] = Encoding.UTF8.GetString(payload) });
            }
            catch (Exception) { }
            return Task.CompletedTask;
        }

        public void Publish(string topic, string payload, int qos = 1) => PublishRaw(store.channel + "/v1/" + topic, payload, qos);

        // To a whole topic, as a device gave it (e.g. a microservice request's hook)
        public void PublishRaw(string topic, string payload, int qos = 1)
        {
            var c = client;
            if (c == null || !c.IsConnected) return;
            try
            {
                var m = new MqttApplicationMessageBuilder().WithTopic(topic)
                    .WithPayload(Encoding.UTF8.GetBytes(payload ?? ""))
                    .WithQualityOfServiceLevel(qos == 0 ? MqttQualityOfServiceLevel.AtMostOnce : MqttQualityOfServiceLevel.AtLeastOnce).Build();
                c.PublishAsync(m).Wait(2000);
            }
            catch (Exception) { }
        }

        public static string Meta(string deviceid) => "{d=" + deviceid + ",da=vr}";
    }
}
