/*
 * Turns the port's REST and MQTT connection health into a single Ok or Error status, and raises
 * OnConnectionStatusChanged when it changes. Start seeds one error flag per channel from the
 * current quality and then subscribes. Each later quality change updates the flags with
 * hysteresis, and Stop only unsubscribes.
 */
using System;
using UnityEngine;
using Port;

namespace Wild
{
	class ConnectionMonitor
	{
		/// <summary>
		/// Unknown is the default value, so status reads Unknown until Start runs.
		/// </summary>
		public enum ConnectionStatus
		{
			Unknown,
			Ok,
			Error,
		}

		public event Action<ConnectionStatus> OnConnectionStatusChanged;

		public ConnectionStatus status { get; private set; }

		#region Port Connection Quality

		bool restError;
		bool mqttError;

		/// <summary>
		/// At startup a channel counts as an error only when it is Disconnected; every other health
		/// level gives Ok.
		/// </summary>
		void InitConnectionQuality( ConnectionQuality q )
		{
			restError = q.restHealth == ConnectionQuality.Health.Disconnected;
			mqttError = q.mqttHealth == ConnectionQuality.Health.Disconnected;
			UpdateStatus( ( restError || mqttError ) ? ConnectionStatus.Error : ConnectionStatus.Ok );
		}

		static bool HealthIsDead( ConnectionQuality.Health health )
		{
			// can only be determined by tests, not by drops in test frequency,
			// but there's no health level defined for falt and stale, so we just
			// use Disconnected because it's the only one left.
			return health == ConnectionQuality.Health.Disconnected;
		}

		static bool HealthIsAlive( ConnectionQuality.Health health )
		{
			return health == ConnectionQuality.Health.Green || health == ConnectionQuality.Health.MissingHidden;
		}

		#endregion

		public void Start( Port.Api port )
		{
			InitConnectionQuality( port.connectionQuality );
			port.OnConnectionQualityChanged += Port_OnConnectionQualityChanged;
		}

		public void Stop( Port.Api port )
		{
			port.OnConnectionQualityChanged -= Port_OnConnectionQualityChanged;
		}

		/// <summary>
		/// The event fires only on a real change, so repeated equal updates are silent.
		/// </summary>
		void UpdateStatus( ConnectionStatus newStatus )
		{
			if ( status != newStatus )
			{
				status = newStatus;
				OnConnectionStatusChanged?.Invoke( newStatus );
			}
		}

		void Port_OnConnectionQualityChanged( ConnectionQuality prev, ConnectionQuality next )
		{
			Debug.Log( $"CONNECTION QUALITY: (REST: {prev.restHealth}, MQTT: {prev.mqttHealth}) -> (REST: {next.restHealth}, MQTT: {next.mqttHealth})" );

			bool wasUp = !restError;
			bool wasUp2 = !mqttError;
			bool isDead = HealthIsDead( next.restHealth );
			bool isDead2 = HealthIsDead( next.mqttHealth );
			bool downNow = wasUp && isDead;
			bool downNow2 = wasUp2 && isDead2;

			bool isAlive = HealthIsAlive( next.restHealth );
			bool isAlive2 = HealthIsAlive( next.mqttHealth );
			bool cameBackUp = restError && isAlive;
			bool cameBackUp2 = mqttError && isAlive2;

			// A flag is set only by Disconnected and cleared only by Green or MissingHidden; any
			// other level keeps it. Example: restError false and next REST Disconnected make
			// downNow true, so restError becomes true.
			restError = !cameBackUp && restError || downNow;
			mqttError = !cameBackUp2 && mqttError || downNow2;

			// Status moves to Error on a fresh drop of either channel, and back to Ok only once
			// both flags are clear.
			bool nonStableToDown = status == ConnectionStatus.Ok && ( downNow || downNow2 );
			bool stableToOk = status == ConnectionStatus.Error && ( !restError && !mqttError );
			if ( nonStableToDown )
			{
				UpdateStatus( ConnectionStatus.Error );
			}
			else if ( stableToOk )
			{
				UpdateStatus( ConnectionStatus.Ok );
			}
		}
	}
}
