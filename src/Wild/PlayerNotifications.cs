/*
 * Turns message-bus reports of people entering and leaving into PlayerNotification objects and
 * republishes them on "ws_Pnot", the message PlayerHud listens for. A space switch request pauses
 * announcements, and entering a space resumes them and restarts the entry timer. Arrivals inside
 * the configured delay after entry read as "is here" rather than "entered". The constructor
 * registers the handlers, and OnDestroy removes them.
 */
using Port;
using UnityEngine;
using Port.Msg;
//using static Wild.LoggerMessages;
using Wild;
using static Wild.Logger;

namespace Wild
{
	class PlayerNotifications
	{
		/// <summary>
		/// Volume from 0 to 1, default 0.1.
		/// </summary>
		static ConfigFloat configNotificationVolume = Config.RegisterFloat("Config.VRHUD.Volume", 0.1f, 0, 1, "Volume of notification sound effects");
		/// <summary>
		/// Given in milliseconds and converted to seconds when compared.
		/// </summary>
		static ConfigFloat configSpaceEntryDelay = Config.RegisterFloat("Config.VRHUD.SpaceEntryDelay", 2000, 0, float.PositiveInfinity, "Delay in ms for person enter notifications");

		const float NOTIFICATION_DURATION_SECONDS = 3;
		float spaceEnterTime;
		bool pauseNotifications;

		readonly Api port;

		readonly AudioClip enterSoundFX;
		readonly AudioClip exitSoundFX;

		public PlayerNotifications(Api _port, WildAssets globalAssets)
		{
			port = _port;
			// Index 0 is the enter sound and index 1 the exit sound, so the array needs at least
			// two clips.
			enterSoundFX = globalAssets.NotifcationSoundFX[0];
			exitSoundFX = globalAssets.NotifcationSoundFX[1];

			Init();
		}

		public void Init()
		{
			port.msg.Add<string>("ws_PEnter", OnPersonEnter);
			port.msg.Add<string>("ws_PExit", OnPersonExit);
			port.msg.Add<Content>("ws_EntrSp", OnEnterSpace);

			port.msg.Add<string>("ws_SpReqS", OnSpaceRequestSwitch);
		}

		public void OnDestroy()
		{
			port.msg.Remove<string>("ws_PEnter", OnPersonEnter);
			port.msg.Remove<string>("ws_PExit", OnPersonExit);
			port.msg.Remove<Content>("ws_EntrSp", OnEnterSpace);
			port.msg.Remove<string>("ws_SpReqS", OnSpaceRequestSwitch);
		}

		void OnSpaceRequestSwitch(string spaceID)
		{
			// People leaving or appearing while the space switches are not announced until the
			// next space is entered.
			pauseNotifications = true;
		}

		void OnEnterSpace(Content content)
		{
			spaceEnterTime = Time.time;
			pauseNotifications = false;
		}

		void OnPersonEnter(string name)
		{
			if (!pauseNotifications)
			{
				var spaceAge = Time.time - spaceEnterTime;

				// With the default 2000 ms the cutoff is 2 s. Someone reported 1.5 s after entry
				// gets "is here", and someone at 5 s gets "entered". Exactly 2 s still gives "is
				// here" because the test is strictly greater.
				var message = spaceAge > configSpaceEntryDelay.Value / 1000f
					? $"{name} entered"
					: $"{name} is here";

				var notification = new PlayerNotification(message, PersonNotificationType.PersonEnter,
					NOTIFICATION_DURATION_SECONDS, enterSoundFX, configNotificationVolume.Value);

				SendNotification(notification);
			}
		}

		void OnPersonExit(string name)
		{
			if (!pauseNotifications)
			{
				var notification = new PlayerNotification(name + " left", PersonNotificationType.PersonExit,
					NOTIFICATION_DURATION_SECONDS, exitSoundFX, configNotificationVolume.Value);
				SendNotification(notification);
			}
		}

		private void SendNotification(PlayerNotification notification)
		{
			port.msg.Send("ws_Pnot", notification);
		}
	}

	class PlayerNotification
	{
		public readonly string message;
		public readonly PersonNotificationType type;
		public readonly float duration;
		public readonly AudioClip soundFX;
		public readonly float volume;

		/// <summary>
		/// A generic notification with no sound, volume 0 and a 3 second lifetime.
		/// </summary>
		public PlayerNotification(string _message)
		{
			message = _message;
			type = PersonNotificationType.Generic;
			duration = 3;
			soundFX = null;
			volume = 0;
		}

		public PlayerNotification(string _message, PersonNotificationType _type, float _duration, AudioClip _audioClip, float _volume)
		{
			message = _message;
			type = _type;
			duration = _duration;
			soundFX = _audioClip;
			volume = _volume;
		}
	}
}
