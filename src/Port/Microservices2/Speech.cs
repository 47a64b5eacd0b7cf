/*
 * Streams walkie audio frames for this device to the speech microservice and forwards recognized
 * text to the _speech2txt channel. Frames that arrive while not capturing are kept in a short
 * history. StartSpeechToText opens a new session and replays that history first; after that, each
 * frame is converted to 16-bit PCM and published through the Client. Responses from the MQTT
 * router pass on only while capturing, and only when they differ from the last text sent. Login
 * changes move the frame subscription to the new device id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using Port.Transport;


using static Port.Msg.Router;
using Port.Mqtt;

namespace Port.Microservices2
{
	internal class Speech : Port.Lifecycle.ICloser
	{
		readonly Api _api;
		readonly Client _client;
		bool _textCapturing;
		string _lastDeviceId;
		string _hook;
		int _frequency;
		int _language;
		int _sessionId = 1;
		bool _needsHeader = true;
		readonly List<float[]> _history = new List<float[]>();

		const int HistoryMax = 3;

		public Speech(Api api, Client client)
		{
			_api = api;
			_client = client;
			speechToTextChan = api.msg.GetChannel<string>("_speech2txt");
			api.OnLoginStateChanged += OnLoginChanged;
			// Assigns the router's speech callback, replacing any earlier one.
			_api._mqtt.router.SpeechResponseFn = OnSpeechResponse;
		}

		public void Close()
		{
			// DO NOT call EndSpeechToText here because Close is currently called from the main
			// thread, while EndSpeechToText creates a Message and calls _client.Publish, which
			// expects to be called from the assistants thread.  Publish Message -> Handler.HandleInput -> ByteSerializer.Write
		}


		public void StartSpeechToText(int channels, int samplingRate)
		{
			_textCapturing = true;
			// Clearing the last text lets the first result of a new session through even if it
			// equals the previous session's last result.
			_lastSent = null;

			_frequency = samplingRate;
			_language = 0;
			if (_api.user != null)
				_language = _api.user.language;

			// Each capture gets a new, wrapping session id; the first capture uses 2 because the
			// field starts at 1.
			_sessionId = Client.IncWrap(_sessionId);

			// Note: this isn't being sent to the assistant, but is sent back in the response.
			// This should go directly to the fsm.
			_hook = Topic.Join(new string[] {_api._loginLogic.directMessageTopic, "sdk_speech_resp" });

			// Frames heard just before capture started are sent first, and then the history is
			// emptied.
			PublishRewind();
		}

		public void EndSpeechToText()
		{
			_textCapturing = false;
			_lastSent = null;

			var msg = new Message()
			{
				action = 2,  // not documented, but "close"
			};
			_client.Publish(msg);
		}

		#region Receive & Process


		void OnLoginChanged(LoginState s)
		{
			var connection = s.Connection;
			var id = connection.deviceid;
			// The same device id means the subscription is already in place.
			if (id == _lastDeviceId)
				return;
			if (!String.IsNullOrEmpty(_lastDeviceId))
				_api.msg.Remove<float[]>(WalkieFrame + _lastDeviceId, OnWalkieFrame);

			if (!String.IsNullOrEmpty(id))
				_api.msg.Add<float[]>(WalkieFrame + id, OnWalkieFrame);

			_lastDeviceId = id;
		}

		string _lastSent;

		void OnSpeechResponse(byte[] _payload)
		{
			if (_payload == null || !_textCapturing)
				return;

			var t = Encoding.Default.GetString(_payload);

			if (string.IsNullOrEmpty(t))
				return;

			if (Api.Logger.Accept(Modules.speech))
				Api.Logger.Log("Speech result=" + t);

			// Repeated identical results are dropped, so only changes reach the channel.
			if (t == _lastSent)
				return;

			_lastSent = t;
			speechToTextChan.Send(t);
		}

		#endregion Receive & Process

		#region Audio

		const string WalkieFrame = "ws_WalkieFrame_";

		const int ActionAudio = 1;
		const int ActionClose = 2;

		readonly Port.Msg.Router.Channel<string> speechToTextChan;

		void OnWalkieFrame(float[] audio)
		{
			if (!_textCapturing)
			{
				// When not capturing, the frame is only kept for a later rewind.
				PushHistory(audio);
				return;
			}

			PublishAudio(audio);
		}

		void PublishRewind()
		{
			foreach (var h in _history)
			{
				PublishAudio(h);
			}
			_history.Clear();
		}

		bool reportedFrequencyErr;

		void PublishAudio(float[] audiof)
		{
			if (audiof == null)
				return;

			var audio = EncodeToInt16(audiof);
			if (audio == null)
				return;

			var msg = new Message()
			{
				action = ActionAudio,
				sessionId = _sessionId,
				payload = audio,
			};

			// Header fields go on every audio message while _needsHeader is set; otherwise
			// frequency stays 0.
			if (_needsHeader)
			{
				msg.hook = _hook;
				msg.frequency = _frequency;
				msg.language = _language;
			}

			// Reported once per instance, when the header is absent or the sampling rate given to
			// StartSpeechToText was not positive.
			if (msg.frequency <= 0 && !reportedFrequencyErr)
			{
				var report = new Report("Missing frequency for " + _api.userid);
				_api.Report(report);
				reportedFrequencyErr = true;
			}
			
			_client.Publish(msg);
		}

		void PushHistory(float[] audio)
		{
			_history.Add(audio);
			// Keeps the newest three frames; adding a fourth removes the oldest.
			if (_history.Count > HistoryMax)
				_history.RemoveRange(0, _history.Count - HistoryMax);
		}

		byte[] EncodeToInt16(float[] samples)
		{
			if (samples == null)
				return null;
			var slen = samples.Length;
			// 16 bit to match assistant
			var len16 = new short[slen];
			var b = new byte[slen * 2];
			const float max16 = short.MaxValue;
			for (int i = 0; i < slen; i++)
			{
				// Clamps to [-1, 1], scales by 32767 and truncates toward zero: 0.5 becomes 16383
				// and -2 becomes -32767. Each sample takes two bytes in the platform's byte order,
				// so 480 samples give 960 bytes. An empty array gives an empty payload, which
				// Serialize leaves out.
				len16[i] = (short)(Math.Max(-1f, Math.Min(1f, samples[i])) * max16);
				BitConverter.GetBytes(len16[i]).CopyTo(b, i * 2);
			}
			return b;
		}

		#endregion Audio
	}
}
