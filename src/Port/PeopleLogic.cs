/*
 * Tracks the people in the current space over MQTT and publishes this device's own person. Router
 * callbacks add, remove and update peers. Each update goes to a per-device channel, and membership
 * changes go to the "_crowdman" channel. Updates from unknown ids are batched into announce
 * requests, and byte updates in a foreign format are reported once per id. Update drops peers
 * whose stale timer elapsed, then sends the own person's changes as bytes at most every 33 ms, or
 * every 5 s as a heartbeat when space data should not be sent.
 */
namespace Port {
	using Port.Lifecycle;
	using Port.Mqtt;
	using static Port.Msg.Router;
	using Port.Time;
	using System;
	using System.Collections.Generic;
	class PeopleLogic : IOpener, IUpdater {
		internal readonly People People;

		public double UpdateFps {
			get {
				return this._updateFps;
			}
			set {
				this._updateFps = value;
				// The period in milliseconds is derived from the rate; for example, 30 gives
				// 1000/30, truncated to 33.
				this._updateThrottleTime = (long)(1000 / value);
			}
		}
		/// <summary>
		/// One serializer is shared by outgoing writes in Update and incoming reads in
		/// UpdatePersonBytes.
		/// </summary>
		private readonly ByteSerializer _bs = new ByteSerializer(true);

		private readonly Api _api;

		private readonly Channel<CrowdManaged> _crowdManagedChan;

		/// <summary>
		/// Holds only the own person's data changed since the last send; it is null until the first
		/// UpdateMyPersonData after a connect.
		/// </summary>
		private Person _updatePerson;
		private readonly Interval _updateInterval = new Interval(33);
		private readonly Interval _heartbeatInterval = new Interval(5000);
		private long _updateThrottleTime;
		private double _updateFps;

		private readonly Interval _staleInterval = new Interval(1000);
		private readonly MissingPersons _missingPersons;
		private readonly WrongPersons _wrongPersons;

		internal ILogger _remoteLogger;
		private readonly Interval _okrInterval = new Interval(1000);
		private double _okrSum;
		private ulong _okrCount;
		private int _okrMax;

		internal PeopleLogic(Api api) {
			api.lifecycle.AddOpener(this, 0);
			api.lifecycle.AddUpdater(this, -1000); // Has to be after mqtt.
			this.People = new People(api);
			this._api = api;
			this._missingPersons = new MissingPersons(api, this.RequestSendAnnounce);
			this._wrongPersons = new WrongPersons(api);

			this._crowdManagedChan = api.msg.GetChannel<CrowdManaged>("_crowdman");

			this._api.OnLoginStateChanged += this.OnLoginState;

			this._api._mqtt.router.MemberAnnounceYourselfFn = this.AnnounceYourself;
			this._api._mqtt.router.MemberAddedFn = this.AddPerson;
			this._api._mqtt.router.MemberRemovedFn = this.RemovePerson;
			this._api._mqtt.router.MemberUpdatedFn = this.UpdatePerson;
			this._api._mqtt.router.MemberUpdatedBytesFn = this.UpdatePersonBytes;

			api.msg.Add<Content>("_enterspace", OnEnterSpace);
			api.msg.Add<Content>("_leavespace", OnLeaveSpace);
			api.msg.Add<string, string>("[userupd", this.OnUserUpdated);
		}

		// Open is called when lifecycle is opened.
		public void Open(Api api) {
			// Removing first keeps a single subscription even if Open runs more than once.
			this._api._loginLogic._sm.OnLoginStateChanged -= OnLoginStateChanged;
			this._api._loginLogic._sm.OnLoginStateChanged += OnLoginStateChanged;
		}

		private void OnLoginStateChanged(LoginState s) {
			this.People.Connected(s.Connection);
		}

		private void OnConnectionQuality(ConnectionQuality previous, ConnectionQuality current) {
			// RE-enter space after mqtt is healthy
			if (current.mqttHealth == ConnectionQuality.Health.Ok && previous.mqttHealth != ConnectionQuality.Health.Ok) {
				Content c = _api._spaceLogic.space;
				if (c != null) {
					OnEnterSpace(c);
				}
			}
		}

		public string GetDeviceRoute(string deviceId) {
			return "_personupd:" + deviceId;
		}

		public void Update() {
			if (this._staleInterval.IsElapsed()) {
				this.RemoveStales();
			}
			this._missingPersons.Update();
			// Stale removal and missing-person requests run on every tick, even when nothing of
			// our own is pending.
			if (this._updatePerson == null || this._updatePerson.Count < 1) {
				return;
			}
			if (!this._updateInterval.IsElapsed()) {
				return;
			}
			// Even when space data should not be sent, changes still go out once the 5 s heartbeat
			// interval elapses.
			if (!this._api.shouldSendSpaceData && !this._heartbeatInterval.IsElapsed()) {
				// If we don't have actually changeable stuff, we heartbeat anyway.
				return;
			}
			// Each publish restarts the heartbeat, so heartbeats only fill gaps of 5 s without a
			// send.
			this._heartbeatInterval.Restart();
			string q0 = this._api._spaceLogic.topicQ0;
			// Without a Q0 topic nothing is published, but the pending changes are still cleared
			// below and are not resent.
			if (!string.IsNullOrEmpty(q0)) {
				this._bs.BeginWrite();
				this._updatePerson.SerializeToBytes(this._bs);
				if (this._bs.Length > 0) {
					// For example, q0 "s/" and id "d" give "s/mupdb/d".
					string topic = q0 + "mupdb/" + this._updatePerson.Id;
					if (this._remoteLogger != null) {
						this._remoteLogger.Log(topic += "/{dbg}");
					}
					byte[] data = this._bs.NewBytes;
					this._api._mqtt.PublishData(Qos.Qos0, topic, data);
				}
			}
			this._updatePerson.Clear();
		}

		private void OnEnterSpace(Content content) {
			this._wrongPersons.Clear();
			Person myPerson = this.People.GetPerson("");
			string q1 = this._api._spaceLogic.topicQ1;
			if (content != null && myPerson != null && !string.IsNullOrEmpty(q1)) {
				string json = myPerson.Flatten(null);
				if (Api.Logger.Accept(Modules.people)) {
					Api.Logger.LogM(Modules.people, "PeopleLogic.OnEnterSpace() send person added:", json);
				}
				string topic = q1 + "addp";
				// With deep logging, the device id is appended to the topic in braces.
				if (Experimental.DeepLogging) {
					topic += "/{did=" + myPerson.Id + "}";
				}
				this._api._mqtt.PublishString(Qos.Qos1, topic, json);
			}
		}

		private void OnLeaveSpace(Content content) {
			this.ClearFriends();
			this._wrongPersons.Clear();
			string q1 = this._api._spaceLogic.topicQ1;
			if (content != null && !string.IsNullOrEmpty(this._api.deviceid) && !string.IsNullOrEmpty(q1)) {
				Api.Logger.LogM(Modules.people, "PeopleLogic.OnLeaveSpace() send person removed");
				string topic = q1 + "remp/" + this._api.deviceid;
				this._api._mqtt.Publish(Qos.Qos1, topic);
			}
		}

		private void OnUserUpdated(string id, string payload) {
			try {
				// The parsed user is merged into the connection's user; name, colors and language
				// overwrite only when present, and with no user yet the parsed one is used as it
				// is. The result is sent on "_userupd". Errors are logged and swallowed.
				User u = UserIo.ReadUser(SimpleJSON.JSON.Parse(payload));
				if (u == null) {
					return;
				}
				this._api._loginLogic._sm.UpdateConnection(
					(ref Connection c) => {
						if (c.user == null) {
							c.user = u;
						} else {
							if (!u.name.IsEmpty) {
								c.user.name = u.name;
							}
							if (u.colors != null) {
								c.user.colors = u.colors;
							}
							if (u.language != (int)Language.Unknown) {
								c.user.language = u.language;
							}
						}
					}
				);
				this._api.msg.Send("_userupd", this._api.connection.user);
			} catch (Exception e) {
				Api.Logger.Log("OnUserUpdate err " + e.Message);
			}
		}

		internal void UpdateMyPersonData(string dataKey, ISerializer data) {
			Person myPerson = this.People.GetPerson("");
			if (myPerson == null || string.IsNullOrEmpty(dataKey) || data == null) {
				return;
			}
			myPerson.SetData(dataKey, data);
			string newRoute = this.GetDeviceRoute(myPerson.Id);
			// The channel is fetched again when it is missing or when its topic no longer matches
			// the person's id route.
			if (myPerson.myChannel == null || myPerson.myChannel.topic != newRoute) {
				myPerson.myChannel = this._api.msg.GetChannel<PersonUpdated>(newRoute);
			}
			// Listeners get a person that holds only the changed key, plus the full person.
			myPerson.myChannel.Send(new PersonUpdated(new Person(myPerson.Id, dataKey, data), myPerson));
			if (this._updatePerson == null) {
				// The pending person copies id, user id and name, and collects changed keys until
				// Update publishes and clears them.
				this._updatePerson = new Person(myPerson.Id, myPerson.UserId, myPerson.Name);
			}
			this._updatePerson.SetData(dataKey, data);
		}

		internal void UpdateOtherPersonData(string personid, string dataKey, ISerializer data) {
			Person someOnePerson = this.People.GetPerson(personid);
			if (someOnePerson == null || string.IsNullOrEmpty(dataKey) || data == null) {
				return;
			}
			someOnePerson.SetData(dataKey, data);
			string newRoute = this.GetDeviceRoute(someOnePerson.Id);
			if (someOnePerson.myChannel == null || someOnePerson.myChannel.topic != newRoute) {
				someOnePerson.myChannel = this._api.msg.GetChannel<PersonUpdated>(newRoute);
			}
			someOnePerson.myChannel.Send(new PersonUpdated(new Person(someOnePerson.Id, dataKey, data), someOnePerson));
		}

		private void OnLoginState(LoginState s) {
			// On connect, every peer is dropped with a removal event and pending own changes are
			// discarded.
			if (s.IsConnected) {
				this.ClearFriends();
				this._wrongPersons.OnConnected(s.Connection);
				this._updatePerson = null;
			}
		}

		private void AnnounceYourself(string id) {
			// Only announce requests addressed to this People id trigger an announce.
			if (string.IsNullOrEmpty(id) || id != this.People.Id) {
				return;
			}
			this.SendAnnounce();
		}

		private void AddPerson(string payload, bool broadcast) {
			Api.Logger.LogM(Modules.people, "PeopleLogic.AddPerson() payload=", payload);
			Person p = new Person();
			p.Unflatten(payload);
			// Payloads without an id, or describing this device, are ignored.
			if (string.IsNullOrEmpty(p.Id) || p.Id == this.People.Id) {
				return;
			}
			// Someone added us. We are probably in a space
			this._wrongPersons.Clear();
			p.myChannel = this._api.msg.GetChannel<PersonUpdated>(this.GetDeviceRoute(p.Id));
			this.People.AddPerson(p);
			this._crowdManagedChan.Send(new CrowdManaged(CrowdManaged.Modes.Added, p, p.myChannel.topic));
			// A broadcast add is answered with our own announce, so the new peer learns of us.
			if (broadcast) {
				this.SendAnnounce();
			}
		}

		private void RemovePerson(string id) {
			if (id == this.People.Id) {
				return; // People should never remove itself. Must be from people code to restore state. So skip it.
			}
			Person removed = this.People.GetPerson(id);
			if (removed != null) {
				this.People.RemovePerson(id);
				string topic = "";
				if (removed.myChannel != null) {
					topic = removed.myChannel.topic;
				}
				this._crowdManagedChan.Send(new CrowdManaged(CrowdManaged.Modes.Removed, removed, topic));
			}
		}

		private void UpdatePerson(string id, string payload) {
			if (id != this.People.Id) {
				Person p = this.People.GetPerson(id);
				if (p == null) {
					// Unknown ids are queued, and they are asked to announce themselves on a later
					// tick.
					this._missingPersons.Missing(id);
					return;
				}
				// Any update restarts the peer's stale timer, which keeps the peer out of
				// RemoveStales.
				p.Stale.Restart();
				// updateMe holds only the incoming fields; it is merged into p and also forwarded
				// as the change set.
				Person updateMe = new Person(id, p.UserId, p.Name);
				updateMe.Unflatten(payload);
				p.MergeData(updateMe);
				if (p.myChannel != null) {
					p.myChannel.Send(new PersonUpdated(updateMe, p));
				}
			}
		}

		private void UpdatePersonBytes(string id, byte[] payload, ILogger logger) {
			if (logger != null) {
				logger.Log("Sdk UpdatePersonBytes() 1 id=" + id);
			}
			if (id == this.People.Id) {
				return;
			}
			Person p = this.People.GetPerson(id);
			if (p == null) {
				this._missingPersons.Missing(id);
				return;
			}
			p.Stale.Restart();
			if (logger != null) {
				logger.Log("Sdk UpdatePersonBytes() 2 id=" + id);
			}
			Person updateMe = new Person(id, p.UserId, p.Name);
			try {
				// The shared serializer is reset, filled with the payload, reset again and then
				// read from the start.
				this._bs.Reset();
				this._bs.WriteAll(payload);
				this._bs.Reset();
				this._bs.BeginRead();
				updateMe.DeserializeFromBytes(this._bs);
			} catch (WrongByteMagicException) {
				this._wrongPersons.Wrong(id);
				return;
			} catch (Exception e) {
				Api.Logger.Log("Update person bytes error " + e.Message);
				if (logger != null) {
					logger.Log("Sdk UpdatePersonBytes() id=" + id + " err=" + e.Message);
				}
				return;
			}
			p.MergeData(updateMe);
			if (p.myChannel == null) {
				p.myChannel = this._api.msg.GetChannel<PersonUpdated>(this.GetDeviceRoute(p.Id));
			}
			if (p.myChannel != null) {
				if (logger != null) {
					logger.Log("Sdk UpdatePersonBytes() 3 id=" + id + " change_count=" + updateMe._data.Count.ToString());
				}
				p.myChannel.Send(new PersonUpdated(updateMe, p, logger));
			}
		}

		private void RequestSendAnnounce(string personid) {
			Api.Logger.LogM(Modules.people, "PeopleLogic.RequestSendAnnounce() " + personid);
			try {
				// Asks an unknown peer to announce itself; publish errors are swallowed.
				string topic = this._api._spaceLogic.topicQ1 + "announceyou/" + personid;
				this._api._mqtt.Publish(Qos.Qos1, topic);
			} catch (Exception) { }
		}

		internal void SendAnnounce() {
			Api.Logger.LogM(Modules.people, "PeopleLogic.SendAnnounce() start");
			try {
				string q1 = this._api._spaceLogic.topicQ1;
				Person myPerson = this.People.GetPerson("");
				if (myPerson != null && !string.IsNullOrEmpty(q1)) {
					string topic = q1 + "announcep";
					if (Experimental.DeepLogging) {
						topic += "/{did=" + myPerson.Id + "}";
					}
					this._api._mqtt.PublishString(Qos.Qos1, topic, myPerson.Flatten(null));
					Api.Logger.LogM(Modules.people, "PeopleLogic.SendAnnounce() finished");
				}
			} catch (Exception) { }
		}

		private void ClearFriends() {
			this.ClearAll(this.People.RemoveFriends(null));
		}

		private void ClearAll(List<Person> all) {
			if (all == null || all.Count < 1) {
				return;
			}
			foreach (Person removed in all) {
				// Each removed peer raises a Removed event carrying its channel topic.
				this._crowdManagedChan.Send(new CrowdManaged(CrowdManaged.Modes.Removed, removed, removed.myChannel.topic));
			}
		}

		private void RemoveStales() {
			// Removes only peers whose stale timer has elapsed; this runs once per second from
			// Update.
			this.ClearAll(this.People.RemoveFriends(p => p.Stale.IsElapsed()));
		}

		/// <summary>
		/// Calls to this method compile away unless OKR_REPORTING is defined; when they run, sizes
		/// of 100, 200 and 300 log an average of 200 and a max of 300.
		/// </summary>
		[System.Diagnostics.Conditional("OKR_REPORTING")]
		private void ReportSize(byte[] data) {
			this._okrSum += data.Length;
			++this._okrCount;
			if (data.Length > this._okrMax) {
				this._okrMax = data.Length;
			}
			if (this._okrInterval.IsElapsed()) {
				Api.Logger.Log("Size average " + (this._okrSum / this._okrCount).ToString() + " max " + this._okrMax.ToString());
			}
		}

		// ##### Nested classes #####
		private class MissingPersons {
			private readonly Api _api;
			private bool _hasMissing;
			private readonly HashSet<string> _persons = new HashSet<string>();
			private readonly Action<string> _requestSendfn;
			private readonly Interval _sendInterval = new Interval(1000);
			private const long _sendElapsed = (long)1000;

			public MissingPersons(Api api, Action<string> requestSendfn) {
				this._api = api;
				this._requestSendfn = requestSendfn;
			}

			public void Update() {
				if (!this._hasMissing) {
					return;
				}
				// Ids collected since the last send go out together once the 1 s interval elapses,
				// and the set makes each id appear only once.
				if (this._sendInterval.IsElapsed()) {
					this._hasMissing = false;
					foreach (var p in this._persons) {
						if (this._requestSendfn != null) {
							this._requestSendfn(p);
						}
					}
					this._persons.Clear();
				}
			}

			public void Missing(string id) {
				this._hasMissing = true;
				this._persons.Add(id);
			}
		}

		private class WrongPersons {
			private readonly Api _api;
			private bool _enabled;
			private readonly HashSet<string> _persons = new HashSet<string>();

			/// <summary>
			/// Format errors are caused by different byte format in the sdk version.
			/// This sends an event if a person cannot be serialized.
			/// </summary>
			public WrongPersons(Api api) {
				this._api = api;
			}

			public void OnConnected(Connection c) {
				this.Clear();
				this._enabled = c.IsWildUser(); // Don't send errors to users as they cannot do anything about it.
			}

			/// <summary>
			/// Each id is reported only once until Clear; nothing is reported while disabled or
			/// when Api.staticapi is null.
			/// </summary>
			public void Wrong(string id) {
				if (!this._enabled) {
					return;
				}
				if (this._persons.Contains(id)) {
					return;
				}
				if (Api.staticapi == null) {
					return;
				}
				this._persons.Add(id);
				Api.Logger.LogError("Trying to update person " + id + " with the wrong format. Clients must have the same byte serialization version.");
				this._api.SerializationFormatError(id);
			}

			public void Clear() {
				this._persons.Clear();
			}
		}

	}

}
