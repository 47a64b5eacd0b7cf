/*
 * Turns remote debug logging on and off and passes each change on to registered plugins. The
 * Enable and Disable calls publish a request on a space debug topic and then start or stop logging
 * locally. Starting installs an MQTT-backed logger as Api.RemoteLogger and switches to the remote
 * module set. Stopping restores the module set captured at construction and closes the logger if
 * it can be closed. Lifecycle Close stops remote logging.
 */
namespace Port {
	using Port.LoggerPrivate;
	using System.Collections.Generic;
	class LoggerLogic : Lifecycle.ICloser {
		// Remote logic
		internal ILogger remoteLogger;
		readonly Api api;
		readonly Modules blankModules;
		readonly List<IRemoteLogger> remotePlugins = new List<IRemoteLogger>();
		internal LoggerLogic(Api api) {
			api.lifecycle.AddCloser(this, 0);
			this.api = api;
			// Captured before any remote switch so that StopRemoteLogging can restore the original
			// module set.
			this.blankModules = Api.Logger.GetModulesFor(null);
			this.RegisterRemoteLogger(new RemotePeopleLogger(api));
		}
		// Enable remote logs for people, content update and operations
		internal void EnableSpaceRemoteLogging() {
			// In production no request is published and remote logging is not started.
			if (api.isProduction) {
				return;
			}
			string spaceid = this.api.spaceid;
			if (string.IsNullOrEmpty(spaceid)) {
				return;
			}
			// Compose topic
			string topic = Mqtt.Topic.Join(api.connection.channel, "v1", "space1", spaceid, "dbg", "enableremote");
			// Make request
			api._mqtt.Publish(Mqtt.Qos.Qos1, topic, Mqtt.PublishFlags.None);
			Api.Logger.Log("EnableSpaceRemote");
			Api.Logger.PrintModules();
			this.StartRemoteLogging();
		}
		// Disable remote logs for people, content update and operations
		internal void DisableSpaceRemoteLogging() {
			if (api.isProduction) {
				return;
			}
			string spaceid = this.api.spaceid;
			if (string.IsNullOrEmpty(spaceid)) {
				return;
			}
			// Compose topic
			string topic = Mqtt.Topic.Join(api.connection.channel, "v1", "space1", spaceid, "dbg", "disableremote");
			// Make request
			api._mqtt.Publish(Mqtt.Qos.Qos1, topic, Mqtt.PublishFlags.None);
			Api.Logger.Log("DisableSpaceRemote");
			this.StopRemoteLogging();
		}
		internal void StartRemoteLogging() {
			// A second start while a logger exists does nothing, so plugins get OnEnabled once per
			// start.
			if (this.remoteLogger != null) {
				return;
			}
			Api.Logger.SetModulesFor(null, Modules.remote);
			this.remoteLogger = new MqttRemoteLogger(api);
			Api.RemoteLogger = this.remoteLogger;
			foreach (IRemoteLogger r in this.remotePlugins) {
				r.OnEnabled();
			}
		}
		internal void StopRemoteLogging() {
			if (this.remoteLogger == null) {
				return;
			}
			Api.Logger.SetModulesFor(null, this.blankModules);
			foreach (IRemoteLogger r in this.remotePlugins) {
				r.OnDisabled();
			}
			// The logger is closed only if it implements ICloser.
			Lifecycle.ICloser c = this.remoteLogger as Lifecycle.ICloser;
			if (c != null) {
				c.Close();
			}
			this.remoteLogger = null;
			Api.RemoteLogger = null;
		}

		internal void RegisterRemoteLogger(IRemoteLogger logger) {
			if (logger == null) {
				return;
			}
			// Removing first keeps each plugin in the list only once, and re-registering moves it
			// to the end; a plugin registered while logging is active is enabled at once.
			this.remotePlugins.Remove(logger);
			this.remotePlugins.Add(logger);
			if (this.remoteLogger != null) {
				logger.OnEnabled();
			}
		}

		public void Close() {
			this.StopRemoteLogging();
		}

		private class MqttRemoteLogger : ILogger {
			private readonly Api api;
			private string topic;

			public MqttRemoteLogger(Api api) {
				this.api = api;
			}

			public void Log(string message) {
				// The topic is built on the first message and then cached; until both the channel
				// and the device id are known, messages are dropped. For example, channel "c" and
				// device "d" give "c/dbg/d".
				if (string.IsNullOrEmpty(this.topic)) {
					if (string.IsNullOrEmpty(this.api.connection.channel) || string.IsNullOrEmpty(this.api.deviceid)) {
						return;
					}
					this.topic = this.api.connection.channel + "/dbg/" + this.api.deviceid;
				}
				this.api._mqtt.PublishString(Mqtt.Qos.Qos1, this.topic, message, Mqtt.PublishFlags.None);
			}
		}

	}
}
