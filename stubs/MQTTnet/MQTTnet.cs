// Stand-in for MQTTnet 3.0 (the API the code calls): the 3.0 names, handing the work on to MQTTnet 5 (extern alias MQTTnet5).
extern alias MQTTnet5;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Subscribing;
using MQTTnet.Diagnostics;
using MQTTnet.Exceptions;
using MQTTnet.Protocol;
using V5 = MQTTnet5::MQTTnet;

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }
}

namespace MQTTnet.Exceptions
{
    public class MqttCommunicationException : Exception
    {
        public MqttCommunicationException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace MQTTnet.Diagnostics
{
    /// <summary>
    /// Only the text and exception are carried; MQTTnet 3.0's log message also gives the level,
    /// source and time.
    /// </summary>
    public class MqttNetLogMessage
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }

    public class MqttNetLogMessagePublishedEventArgs : EventArgs
    {
        public MqttNetLogMessagePublishedEventArgs(MqttNetLogMessage logMessage) { LogMessage = logMessage; }
        public MqttNetLogMessage LogMessage { get; }
    }

    public static class MqttNetGlobalLogger
    {
        public static event EventHandler<MqttNetLogMessagePublishedEventArgs> LogMessagePublished;

        internal static void Publish(string message, Exception exception)
        {
            LogMessagePublished?.Invoke(null, new MqttNetLogMessagePublishedEventArgs(new MqttNetLogMessage { Message = message, Exception = exception }));
        }
    }
}

namespace MQTTnet
{
    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
        public bool Retain { get; set; }
        public string ResponseTopic { get; set; }
        public byte[] CorrelationData { get; set; }
    }

    public class MqttTopicFilter
    {
        public string Topic { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage applicationMessage) { ApplicationMessage = applicationMessage; }
        public MqttApplicationMessage ApplicationMessage { get; }
    }

    public class MqttFactory
    {
        public IMqttClient CreateMqttClient()
        {
            var logger = new V5.Diagnostics.Logger.MqttNetEventLogger();
            // Only clients made by this factory feed MqttNetGlobalLogger: each MQTTnet 5 log
            // message is forwarded with its text and exception, and its level is dropped.
            logger.LogMessagePublished += (s, e) => MqttNetGlobalLogger.Publish(e.LogMessage.Message, e.LogMessage.Exception);
            return new MqttClient(new V5.MqttClientFactory(logger).CreateMqttClient());
        }
    }
}

namespace MQTTnet.Client.Options
{
    public interface IMqttClientOptions
    {
        string ClientId { get; }
    }

    public class MqttClientOptions : IMqttClientOptions
    {
        public string ClientId { get; set; }
        internal V5.MqttClientOptions Inner;
    }

    public class MqttClientOptionsBuilder
    {
        private readonly V5.MqttClientOptionsBuilder _inner = new V5.MqttClientOptionsBuilder();
        private string _clientId;
        private string _webSocketUri;
        private bool _tls;

        public MqttClientOptionsBuilder WithClientId(string value) { _clientId = value; _inner.WithClientId(value); return this; }
        public MqttClientOptionsBuilder WithCredentials(string username, string password) { _inner.WithCredentials(username, password); return this; }
        public MqttClientOptionsBuilder WithKeepAlivePeriod(TimeSpan value) { _inner.WithKeepAlivePeriod(value); return this; }
        public MqttClientOptionsBuilder WithTcpServer(string server, int? port = null) { _inner.WithTcpServer(server, port); return this; }
        public MqttClientOptionsBuilder WithWebSocketServer(string uri) { _webSocketUri = uri; return this; }
        public MqttClientOptionsBuilder WithTls() { _tls = true; return this; }

        public IMqttClientOptions Build()
        {
            if (_webSocketUri != null)
                _inner.WithWebSocketServer(o => o.WithUri(_webSocketUri));
            if (_tls)
                _inner.WithTlsOptions(o => o.UseTls());
            return new MqttClientOptions { ClientId = _clientId, Inner = _inner.Build() };
        }
    }
}

namespace MQTTnet.Client.Connecting
{
    /// <summary>
    /// Only Success is named here; other result codes cast from MQTTnet 5 arrive as unnamed
    /// numbers, while MQTTnet 3.0 names each MQTT 5 connect reason code.
    /// </summary>
    public enum MqttClientConnectResultCode
    {
        Success = 0
    }

    public class MqttClientAuthenticateResult
    {
        public MqttClientConnectResultCode ResultCode { get; set; }
    }

    public class MqttClientConnectedEventArgs : EventArgs
    {
        public MqttClientConnectedEventArgs(MqttClientAuthenticateResult authenticateResult) { AuthenticateResult = authenticateResult; }
        public MqttClientAuthenticateResult AuthenticateResult { get; }
    }
}

namespace MQTTnet.Client.Disconnecting
{
    public class MqttClientDisconnectOptions
    {
    }

    public class MqttClientDisconnectedEventArgs : EventArgs
    {
        public MqttClientDisconnectedEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
    }
}

namespace MQTTnet.Client.Subscribing
{
    public class MqttClientSubscribeOptions
    {
        public List<MqttTopicFilter> TopicFilters { get; set; } = new List<MqttTopicFilter>();
    }
}

namespace MQTTnet.Client.Receiving
{
    public static class MqttClientReceivingExtensions
    {
        public static IMqttClient UseApplicationMessageReceivedHandler(this IMqttClient client, Action<MqttApplicationMessageReceivedEventArgs> handler)
        {
            ((MqttClient)client).ReceivedHandler = handler;
            return client;
        }
    }
}

namespace MQTTnet.Client
{
    public interface IMqttClient : IDisposable
    {
        bool IsConnected { get; }
        IMqttClientOptions Options { get; }
        Task<MqttClientAuthenticateResult> ConnectAsync(IMqttClientOptions options, CancellationToken cancellationToken);
        Task DisconnectAsync(MqttClientDisconnectOptions options, CancellationToken cancellationToken);
        Task PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken);
        Task SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken);
        Task UnsubscribeAsync(params string[] topics);
    }

    public static class MqttClientExtensions
    {
        public static IMqttClient UseConnectedHandler(this IMqttClient client, Action<MqttClientConnectedEventArgs> handler)
        {
            ((MqttClient)client).ConnectedHandler = handler;
            return client;
        }

        public static IMqttClient UseDisconnectedHandler(this IMqttClient client, Action<MqttClientDisconnectedEventArgs> handler)
        {
            ((MqttClient)client).DisconnectedHandler = handler;
            return client;
        }
    }

    internal class MqttClient : IMqttClient
    {
        private readonly V5.IMqttClient _inner;
        internal Action<MqttClientConnectedEventArgs> ConnectedHandler;
        internal Action<MqttClientDisconnectedEventArgs> DisconnectedHandler;
        internal Action<MqttApplicationMessageReceivedEventArgs> ReceivedHandler;

        public MqttClient(V5.IMqttClient inner)
        {
            _inner = inner;
            _inner.ConnectedAsync += e =>
            {
                ConnectedHandler?.Invoke(new MqttClientConnectedEventArgs(new MqttClientAuthenticateResult { ResultCode = (MqttClientConnectResultCode)(int)e.ConnectResult.ResultCode }));
                return Task.CompletedTask;
            };
            _inner.DisconnectedAsync += e =>
            {
                DisconnectedHandler?.Invoke(new MqttClientDisconnectedEventArgs(e.Exception));
                return Task.CompletedTask;
            };
            _inner.ApplicationMessageReceivedAsync += e =>
            {
                var m = e.ApplicationMessage;
                ReceivedHandler?.Invoke(new MqttApplicationMessageReceivedEventArgs(new MqttApplicationMessage
                {
                    Topic = m.Topic,
                    Payload = m.Payload.ToArray(),
                    QualityOfServiceLevel = (MqttQualityOfServiceLevel)(int)m.QualityOfServiceLevel,
                    Retain = m.Retain,
                    ResponseTopic = m.ResponseTopic,
                    CorrelationData = m.CorrelationData
                }));
                return Task.CompletedTask;
            };
        }

        public bool IsConnected => _inner.IsConnected;
        public IMqttClientOptions Options { get; private set; }

        public async Task<MqttClientAuthenticateResult> ConnectAsync(IMqttClientOptions options, CancellationToken cancellationToken)
        {
            Options = options;
            try
            {
                var r = await _inner.ConnectAsync(((MqttClientOptions)options).Inner, cancellationToken).ConfigureAwait(false);
                return new MqttClientAuthenticateResult { ResultCode = (MqttClientConnectResultCode)(int)r.ResultCode };
            }
            catch (V5.Exceptions.MqttCommunicationException e)
            {
                throw new MqttCommunicationException(e.Message, e);
            }
        }

        public Task DisconnectAsync(MqttClientDisconnectOptions options, CancellationToken cancellationToken)
        {
            // The options passed in are ignored and a default MQTTnet 5 disconnect is sent;
            // MQTTnet 3.0's disconnect options carry a reason code and reason string to the
            // broker.
            return _inner.DisconnectAsync(new V5.MqttClientDisconnectOptions(), cancellationToken);
        }

        /// <summary>
        /// Returns a plain Task, so callers get no publish result; MQTTnet 3.0's PublishAsync
        /// returns Task&lt;MqttClientPublishResult&gt;.
        /// </summary>
        public Task PublishAsync(MqttApplicationMessage m, CancellationToken cancellationToken)
        {
            var msg = new V5.MqttApplicationMessage
            {
                Topic = m.Topic,
                Payload = new ReadOnlySequence<byte>(m.Payload ?? Array.Empty<byte>()),
                QualityOfServiceLevel = (V5.Protocol.MqttQualityOfServiceLevel)(int)m.QualityOfServiceLevel,
                Retain = m.Retain,
                ResponseTopic = m.ResponseTopic,
                CorrelationData = m.CorrelationData
            };
            return _inner.PublishAsync(msg, cancellationToken);
        }

        /// <summary>
        /// Returns a plain Task with no subscribe result; MQTTnet 3.0 returns
        /// Task&lt;MqttClientSubscribeResult&gt; with the granted QoS for each filter.
        /// </summary>
        public Task SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken)
        {
            var b = new V5.MqttClientSubscribeOptionsBuilder();
            foreach (var f in options.TopicFilters)
                b.WithTopicFilter(f.Topic, (V5.Protocol.MqttQualityOfServiceLevel)(int)f.QualityOfServiceLevel);
            return _inner.SubscribeAsync(b.Build(), cancellationToken);
        }

        public Task UnsubscribeAsync(params string[] topics)
        {
            var b = new V5.MqttClientUnsubscribeOptionsBuilder();
            foreach (var t in topics)
                b.WithTopicFilter(t);
            return _inner.UnsubscribeAsync(b.Build(), CancellationToken.None);
        }

        public void Dispose() { _inner.Dispose(); }
    }
}
