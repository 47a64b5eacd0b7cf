/*
 * A microservice transport over a websocket. The constructor starts connecting in the background
 * and, once connected, starts a receive loop that hands each complete binary message to the
 * receiver. State moves from Initializing to Running, and to Error on a failed connect, the end of
 * the receive loop, a failed send or Close.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using Port.Transport;

namespace Port.Microservices2
{
	// Microservice transport over a websocket: ws(s)://<host:port>/<version>/<path>, binary messages.
	internal class Websocket : ITransport
	{
		readonly ClientWebSocket _socket = new ClientWebSocket();
		readonly CancellationTokenSource _cts = new CancellationTokenSource();
		volatile TransportState _state = TransportState.Initializing;
		Action<byte[]> _receiver;

		public Websocket(Protocol protocol, string url, string path, string version)
		{
			var scheme = protocol.protocolType == ProtocolType.Wss ? "wss://" : "ws://";
			var uri = new Uri(scheme + url + "/" + version + "/" + path);
			// The constructor returns before the connection is made; Send refuses until the state
			// is Running.
			_socket.ConnectAsync(uri, _cts.Token).ContinueWith(t =>
			{
				if (t.IsFaulted || t.IsCanceled)
				{
					_state = TransportState.Error;
					return;
				}
				_state = TransportState.Running;
				Receive();
			});
		}

		async void Receive()
		{
			var buffer = new byte[64 * 1024];
			var message = new System.IO.MemoryStream();
			try
			{
				// Fragments collect in message until EndOfMessage, so the receiver only gets whole
				// messages, whatever size the 64 KB buffer reads in.
				while (_socket.State == WebSocketState.Open)
				{
					var r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
					if (r.MessageType == WebSocketMessageType.Close)
						break;
					message.Write(buffer, 0, r.Count);
					if (!r.EndOfMessage)
						continue;
					_receiver?.Invoke(message.ToArray());
					message.SetLength(0);
				}
			}
			catch (Exception)
			{
			}
			// Reached after a close frame, a closed socket, cancellation or any receive error.
			_state = TransportState.Error;
		}

		public bool Send(byte[] data, int length)
		{
			if (_state != TransportState.Running)
				return false;
			try
			{
				// Wait blocks the caller until the send completes; a send failure sets Error.
				_socket.SendAsync(new ArraySegment<byte>(data, 0, length), WebSocketMessageType.Binary, true, _cts.Token).Wait();
				return true;
			}
			catch (Exception)
			{
				_state = TransportState.Error;
				return false;
			}
		}

		public void SetReceiver(Action<byte[]> a)
		{
			_receiver = a;
		}

		public void Close()
		{
			// Cancellation ends a pending receive, and Abort drops the socket without a close
			// handshake.
			_cts.Cancel();
			_socket.Abort();
			_state = TransportState.Error;
		}

		public TransportState State()
		{
			return _state;
		}
	}
}
