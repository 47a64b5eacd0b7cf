/*
 * Plays one remote device's voice stream through an AudioSource and keeps its falloff, volume and
 * spatialization in step with config and presence. Init subscribes to that id's frame and info
 * messages and applies any voice info already known. The first voice info creates the player,
 * applies config settings and hooks presence and spatialization changes, and every info then
 * starts the player. Frames are dropped until that first link. Update reapplies settings when any
 * config value changes and pumps the player, and Shutdown, run on destroy and quit, unhooks
 * everything.
 */
using UnityEngine;

using Wild.Audio;
using Wild.Audio.Unity;

using Port;
using Port.Msg;
using Wild.Voice;

namespace Wild
{
	[DisallowMultipleComponent]
	public class WalkieSpeaker : WildspaceComponent
	{
		// Config stuff
		static ConfigFloat configVolume = Config.RegisterFloat("Config.Audio.VoiceVolume", 1.0f, 0.0f, 1.0f, "Volume of voices");
		/// <summary>
		/// Start and end distances are multiplied by FalloffScale before they reach the
		/// AudioSource.
		/// </summary>
		static ConfigFloat configFalloffStart = Config.RegisterFloat("Config.Audio.VoiceFalloffStart", 4.0f, 0.01f, float.PositiveInfinity, "Distance at which volume falloff starts");
		static ConfigFloat configFalloffEnd = Config.RegisterFloat("Config.Audio.VoiceFalloffEnd", 25.0f, 0.01f, float.PositiveInfinity, "Distance at which volume falloff ends");
		static ConfigIntEnum<AudioRolloffMode> configFalloffMode = Config.RegisterIntEnum<AudioRolloffMode>("Config.Audio.VoiceFalloffMode", AudioRolloffMode.Custom, "0 = logarithmic, 1 = linear, 2 = custom");
		static ConfigFloat configMinLevel = Config.RegisterFloat("Config.Audio.VoiceFalloffMin", 0.085f, 0.0f, 1.0f, "Minimum volume for audio falloff");
		static ConfigBool configSpatialize = Config.RegisterBool("Config.Audio.VoiceSpatialization", true, "Enable voice spatialization");
		static ConfigFloat configSpatializedGain = Config.RegisterFloat("Config.Audio.VoiceSpatializationGain", 1.414f, 0.0f, 2.0f, "Additional gain applied to voice audio when spatialization is enabled");

		/// <summary>
		/// These defaults equal the config defaults, so the current fields start in step with an
		/// unchanged config.
		/// </summary>
		const AudioRolloffMode DefaultRolloffMode = AudioRolloffMode.Custom;
		const float DefaultFalloffStart = 4f;
		const float DefaultFalloffEnd = 25f;
		const float DefaultMinLevel = 0.085f;
		const float DefaultVolume = 1.0f;

		AudioRolloffMode currentFalloffMode = DefaultRolloffMode;
		float currentVolume = DefaultVolume;
		float currentFalloffStart = DefaultFalloffStart;
		float currentFalloffEnd = DefaultFalloffEnd;
		float currentMinLevel = DefaultMinLevel;
		AnimationCurve customRolloff;

		public bool IsPlaying => _player != null && _player.IsPlaying;
		public bool IsVoiceLinked => _player != null && _player.IsStarted;
		private IWalkieStreamPlayer _player;
		private bool _voiceLinked;

		private string _id;
		public string Id => _id;

		public float BufferHealth => _player == null ? 0.0f : _player.BufferHealth;
		public float SmoothedBufferHealth => _player == null ? 0.0f : _player.SmoothedBufferHealth;

		public void Init(string id)
		{
			var p = this.port;
			_id = id;
			// Message names carry the speaker id, so each speaker receives only its own device's
			// frames and info. Shutdown removes the same names.
			p.msg.AddSafe<float[]>("ws_WalkieFrameT_" + id, this.OnWalkieVoice);
			p.msg.Add<VoiceInfo>("ws_WalkieInfo_" + id, this.OnWalkieInfo);

			// Voice info that arrived before this speaker existed is applied at once.
			var info = WalkieManager.instance.GetVoiceInfo(id);
			if(info != null){
				this.setWalkieInfo(info);
			}
		}

		public void Shutdown()
		{
			// The event unhooks live inside this check because the events are only hooked once a
			// player exists.
			if(_player != null) {
				_player.Stop();

				WildspaceController.OnPresenceUpdated -= OnPresenceUpdated;
				configSpatialize.OnChanged -= ApplySpatialization;
				configSpatializedGain.OnChanged -= ApplySpatialization;
			}

			if (this._id != null)
			{
				var p = this.port;
				p.msg.RemoveSafe<float[]>("ws_WalkieFrameT_" + this._id, this.OnWalkieVoice);
				p.msg.Remove<VoiceInfo>("ws_WalkieInfo_" + this._id, this.OnWalkieInfo);

				// Clearing the id makes a second Shutdown, as on destroy after quit, skip the
				// removal.
				_id = null;
			}
		}

		float falloffScale = 1.0f;

		public float FalloffScale
		{
			get { return falloffScale; }
			set
			{
				falloffScale = value;
				if (_player != null)
				{
					UpdatePlayerMaxDistance();
				}
			}
		}

		void UpdatePlayerMaxDistance()
		{
			// e.g. FalloffScale 2 with a falloff end of 25 gives a max distance of 50.
			_player.AudioSource.maxDistance = falloffScale * currentFalloffEnd;
		}

		private void ApplyAudioSourceCurrentSettings()
		{
			_player.AudioSource.maxDistance = falloffScale * currentFalloffEnd;
			_player.AudioSource.volume = currentVolume;

			_player.AudioSource.rolloffMode = currentFalloffMode;
			// In custom mode minDistance is not set, and the curve alone shapes the falloff.
			switch (currentFalloffMode)
			{
				case AudioRolloffMode.Logarithmic:
				case AudioRolloffMode.Linear:
					_player.AudioSource.minDistance = falloffScale * currentFalloffStart;
					break;
				case AudioRolloffMode.Custom:
					var minLevel = configMinLevel.Value;
					// Curve x is distance over maxDistance. The first key moves to start/end at
					// full level, e.g. 4/25 = 0.16, and the last key moves to 1 at the minimum
					// level, 0.085 by default.
					customRolloff.MoveKey(0, new Keyframe(currentFalloffStart / currentFalloffEnd, 1f));
					customRolloff.MoveKey(customRolloff.length - 1, new Keyframe(1f, minLevel));
					_player.AudioSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, customRolloff);
					break;
			}
		}

		private void ApplyAudioSourceConfigSettings()
		{
			// Snapshots config into the current fields so that Update can spot later changes.
			currentVolume = configVolume.Value;
			currentFalloffMode = configFalloffMode.EnumValue;
			currentFalloffStart = configFalloffStart.Value;
			currentFalloffEnd = configFalloffEnd.Value;
			currentMinLevel = configMinLevel.Value;

			ApplyAudioSourceCurrentSettings();
		}

		// enabled state is user or network driven, defaults to true
		// spatialized is just a presence-driven value that we force override regardless of enabled state
		bool spatialized = true;
		/// <summary>
		/// Presence-driven flag that is true only while presence is VR.
		/// </summary>
		bool spatializedPresence = false;
		public bool Spatialized
		{
			get
			{
				// This getter ignores the config switch, which ApplySpatialization also checks.
				return spatialized && spatializedPresence;
			}

			set
			{
				spatialized = value;
				ApplySpatialization();
			}
		}

		private void ApplySpatialization()
		{
			// Before a player exists there is nothing to apply. OnVoiceLinked applies this through
			// OnPresenceUpdated once the player is made.
			var audioSource = _player?.AudioSource;
			if (!audioSource)
			{
				return;
			}

			// Spatializing needs the user flag, VR presence and the config switch together. It
			// then uses zero spread and the configured gain, 1.414 by default, and otherwise uses
			// spread 180 and gain 1.
			if (spatialized && spatializedPresence && configSpatialize.Value)
			{
				audioSource.spatialize = true;
				audioSource.spread = 0.0f;
				_player.Gain = configSpatializedGain.Value;
			}
			else
			{
				audioSource.spatialize = false;
				audioSource.spread = 180.0f;
				_player.Gain = 1.0f;
			}
		}

		void Update()
		{
			if (_player != null)
			{
				// Any single config value differing from its snapshot reapplies all settings,
				// which picks up runtime config edits.
				var needsSettingsUpdate =
					false
						|| (currentFalloffMode != configFalloffMode.EnumValue)
						|| (currentVolume != configVolume.Value)
						|| (currentFalloffStart != configFalloffStart.Value)
						|| (currentFalloffEnd != configFalloffEnd.Value)
						|| (currentMinLevel != configMinLevel.Value);

				if (needsSettingsUpdate)
				{
					ApplyAudioSourceConfigSettings();
				}

				// The player is pumped once per frame.
				_player.Update();
			}
		}

		void OnDestroy()
		{
			Shutdown();
		}

		void OnApplicationQuit()
		{
			Shutdown();
		}

		private void OnWalkieVoice(float[] frame)
		{
			// The local device's own stream is ignored unless debug echo mode is on.
			if (_id == this.port.deviceid && !WalkieSettings.Instance.DebugEchoMode)
			{
				return;
			}
			this.OnAudioFrame(frame);
		}

		public void setWalkieInfo(VoiceInfo info)
		{
			if (_id == this.port.deviceid && !WalkieSettings.Instance.DebugEchoMode)
			{
				return;
			}
			this.OnVoiceLinked(info.samplingRate, info.channels, info.frameSize, global::WalkieSettings.Instance.PlayDelayMs);
		}

		private void OnVoiceLinked(int frequency, int channels, int frameSamplesPerChannel, int playDelayMs)
		{
			if (_player == null)
			{
				// An assigned DirectStreamPlayer takes precedence. Otherwise a stream player wraps
				// the first AudioSource on this object or its children, inactive ones included.
				if (directPlayer) {
					_player = directPlayer;
				}
				else
				{
					_player = new AudioStreamPlayer(GetComponentInChildren<AudioSource>(true), "WalkieSpeaker:");
				}
				_player.DebugInfo = WalkieSettings.Instance.DebugInfo;

				// The curve is read before ApplyAudioSourceConfigSettings, which moves its keys
				// and writes it back.
				customRolloff = _player.AudioSource.GetCustomCurve(AudioSourceCurveType.CustomRolloff);

				ApplyAudioSourceConfigSettings();

				// Presence is applied once now and then tracked through the event.
				OnPresenceUpdated(WildspaceController.presence);
				WildspaceController.OnPresenceUpdated += OnPresenceUpdated;

				configSpatialize.OnChanged += ApplySpatialization;
				configSpatializedGain.OnChanged += ApplySpatialization;
			}

			// Start is called on each voice info, not only the first, so new sampling parameters
			// reach the player.
			_player.Start(frequency, channels, frameSamplesPerChannel, playDelayMs);

			this._voiceLinked = true;
		}
		public Wild.Audio.Unity.DirectStreamPlayer directPlayer;

		private void OnPresenceUpdated(PlayerController.Presence presence)
		{
			spatializedPresence = (presence == PlayerController.Presence.VR);
			ApplySpatialization();
		}

		private void OnWalkieInfo(VoiceInfo info)
		{
			this.setWalkieInfo(info);
		}

		private void OnAudioFrame(float[] frame)
		{
			// Frames before the first voice info are dropped, because the player is only created
			// on link.
			if (!this._voiceLinked)
			{
				return;
			}

			this._player.OnAudioFrame(frame);
		}
	}
}
