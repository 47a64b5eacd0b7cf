/*
 * Routes incoming MQTT messages from a Client to named message-bus channels and to callbacks. The
 * constructor looks up each channel by name through api.msg and hooks the client in two ways.
 * EarlyMessageHandler intercepts voice packets for the current space. OnMessages first hands each
 * message to the exact-topic Registry filled by AddListener, then strips the topic start and
 * dispatches on the first remaining segment (entity, content, space0/space1, devmsg, resource) to
 * handlers that read further segments with a StringIterator. SetTopicStart must run before
 * messages arrive, and login state changes supply the device id used to drop this client's own
 * voice packets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Port.Msg.Router;
using SimpleJSON;

namespace Port.Mqtt
{
	/// <summary>
	/// The Router handles registering topics and their subscription users. Once the transport is connected, call
	/// SetTopicStart() with the first part of the subscription topic you will be listening to and off you go.
	/// Automatic subscription ids should be at the beginning of the topic, initiated with a '$' prefix eg $mst.
	/// AddListener(), to register a listener for a mqtt topic, you MUST do so with the subscription topic start attached e.g.:
	///				router.AddListener("$mst/v1/+/password/up/upd", (msg) => { ... });
	/// </summary>
	class Router : Lifecycle.IOpener
	{
		/// <summary>
		/// Callback type stored per exact topic in Registry and invoked with the whole message.
		/// </summary>
		public delegate void Subscribed(Message msg);

		/// <summary>
		/// Bus channels are fetched once in the constructor by name, and each handler sends its
		/// parsed topic and payload data on one of them.
		/// </summary>
		private readonly Channel<ContentUpdate, Meta>     contentCreatedChan;
		private readonly Channel<ContentUpdate, Meta>     contentUpdatedChan;
		private readonly Channel<string, Meta>            contentDeletedChan;
		private readonly Channel<string, Meta>            contentUndeletedChan;
		private readonly Channel<string, String[], Meta>  contentAttributesDeletedChan;
		private readonly Channel<string[]>                contentRefreshedChan;
		private readonly Channel<string, string>          licenseAddedChan;
		private readonly Channel<string, string>          licenseRemovedChan;
		private readonly Channel<string, string, Meta>    lockReportedChan;
		private readonly Channel<string, Meta>            unlockReportedChan;
		private readonly Channel<DirectMessage>           directMessageChan;
		private readonly Channel<ContentUpdate, Meta>     setMetadataChan;
		private readonly Channel<SharingManaged>          sharingManagedChan;
		private readonly Channel<string, string>          userUpdatedChan;
		private readonly Channel<Voice>                   voiceChan;

		private readonly Api     _api;
		/// <summary>
		/// Prefix stripped from every incoming topic. Both message handlers read its length, so it
		/// must be set before the first message arrives.
		/// </summary>
		private          string  _topicStart; // ${spaceid}/v1/p/<deviceid> e.g. $mjst8fxdnc/v1/p/dM54TzZNFV
		private          string  _spaceId;
		/// <summary>
		/// Device id from the latest login state, compared against voice senders. It stays null
		/// until a login state change arrives after Open.
		/// </summary>
		private          string  _clientId;

		public Router(Api api, Client client)
		{
			// Registers for Open so the router can subscribe to login state changes once the
			// lifecycle opens.
			api.lifecycle.AddOpener(this);
			_api             = api;
			contentCreatedChan             = api.msg.GetChannel<ContentUpdate, Meta>("[cntcr");
			contentUpdatedChan             = api.msg.GetChannel<ContentUpdate, Meta>("[cntupd");
			contentDeletedChan             = api.msg.GetChannel<string, Meta>("[cntdel");
			contentUndeletedChan           = api.msg.GetChannel<string, Meta>("[cntudel");
			contentAttributesDeletedChan   = api.msg.GetChannel<string, String[], Meta>("[cntattdel]");
			contentRefreshedChan           = api.msg.GetChannel<string[]>("[cntrfrs]");
			licenseAddedChan               = api.msg.GetChannel<string, string>("[licadd");
			licenseRemovedChan             = api.msg.GetChannel<string, string>("[licrem");
			lockReportedChan               = api.msg.GetChannel<string, string, Meta>("[lckr");
			unlockReportedChan             = api.msg.GetChannel<string, Meta>("[ulckr");
			setMetadataChan                = api.msg.GetChannel<ContentUpdate, Meta>("[cntmdupd");
			directMessageChan              = api.msg.GetChannel<DirectMessage>("_dmsg");
			userUpdatedChan                = api.msg.GetChannel<string, string>("[userupd");
			voiceChan                      = api.msg.GetChannel<Voice>("_voice");
			sharingManagedChan             = api.msg.GetChannel<SharingManaged>("_sharingmanaged");

			topicFilter.AddDecline("+/v1/space0/+/mupdb/#"); // messages large enough to have collided on the a-z id
			topicFilter.AddDecline("+/v1/space0/+/voice/#"); // voice packets in space0
			
			// Assignment replaces any earlier early handler on the client, while OnMessages is
			// added alongside other subscribers.
			client.EarlyMessageHandler =  OnMessageReceived;
			client.OnMessages          += OnMessages;
		}

		private readonly Filter    topicFilter = new Filter();
		/// <summary>
		/// Exact-topic listener table, consulted for every message before the built-in routing.
		/// </summary>
		internal readonly Registry registry    = new Registry();

		public void Open(Api api) // lifecycle.IOpener
		{
			_api._loginLogic._sm.OnLoginStateChanged += OnLoginStateChanged;
		}

		private void OnLoginStateChanged(LoginState s)
		{
			_clientId = s.Connection.deviceid;
		}

		public void SetTopicStart(string topicStart)    { _topicStart = topicStart; }
		public void SetSpaceId   (string id)            { _spaceId    = id; }

		// return false to allow messages through to Handler
		private bool OnMessageReceived(Message message)
		{
			//
			// Voice messages don't get broadcasted to origin client so chances are this will never trigger, 
			// but ..
			//
			TopicIterator topic = new TopicIterator(message.Topic, _topicStart.Length, '/');
			// Matches <topicStart>space0/<api.spaceid>/voice/<sender>. Each test runs before its
			// MoveNext, so the iterator steps one segment per test, and a missing or empty
			// api.spaceid stops the match. E.g. with start "p/v1/" and spaceid "abc", the topic
			// "p/v1/space0/abc/voice/dev1" matches and leaves Current at "dev1".
			if (      topic == "space0"                   && topic.MoveNext()
			          && !string.IsNullOrEmpty(_api.spaceid) && topic == _api.spaceid && topic.MoveNext()
			          && topic == "voice"                 && topic.MoveNext())
			{
				// The segment after "voice" is compared with this client's device id, so the
				// client's own packets are not raised.
				string opcode = topic.Current;

				if (opcode != _clientId)
				{
					var v = new Voice(opcode, message.Payload);
					OnVoiceThreaded?.Invoke(v);
				}

				// Voice packets for the current space are consumed here whether or not they came
				// from this client.
				return true;
			}
			
			return false;
		}

		private void OnMessages(List<Message> outs)
		{
			foreach (Message out_ in outs)
			{
				if (Api.Logger.Accept(Modules.mqtt))
				{
					Api.Logger.Log("router " + out_.Topic, Modules.mqtt);
				}
				
				// Exact-topic listeners run first, and the built-in routing below still runs for
				// the same message.
				registry.Handle(out_);
				
				if (Api.Logger.Accept(Modules.MqttPayload))
				{
					Api.Logger.LogM(Modules.MqttPayload, "\tpayload:", out_.PayloadString());
				}

				// Every topic is assumed to begin with the topic start. E.g. start "p/v1/" and
				// topic "p/v1/devmsg/dev1/cmd/x" give root "devmsg".
				var tokens = new Parse.StringIterator(out_.Topic.Substring(_topicStart.Length), '/');
				string root = tokens.Current();
				// Each branch advances past the root before handing the iterator on, so handlers
				// start at the segment after it. Unknown roots are ignored.
				if (root == "entity")
				{
					tokens.Advance();
					HandleEntityOrContent(root, tokens, out_);
				}
				else if (root == "content")
				{
					tokens.Advance();
					HandleEntityOrContent(root, tokens, out_);
				}
				else if (root == "space0")
				{
					tokens.Advance();
					HandleSpace(tokens, out_);
				}
				else if (root == "space1")
				{
					tokens.Advance();
					HandleSpace(tokens, out_);
				}
				else if (root == "devmsg")
				{
					tokens.Advance();
					HandleDeviceMessage(tokens, out_);
				}
				else if (root == "resource")
				{
					tokens.Advance();
					// Resource results are only raised through the event; nothing is sent on a
					// channel.
					OnHandleResource?.Invoke(Resource.FromMsg(tokens, out_));
				}
			}
		}

		public delegate void HandleResource(Resource res);
		public event HandleResource OnHandleResource;

		/// <summary>
		/// Layout after the root is &lt;id&gt;/[one-character segment, content
		/// only]/&lt;method&gt;/... The id is passed on only to the entity update, role and license
		/// handlers, and methods not listed below are ignored.
		/// </summary>
		private void HandleEntityOrContent(string which, Parse.StringIterator it, Message msg)
		{
			string id = it.Current();
			it.Advance();
			
			if (which == "content")
			{
				string len = it.Current();
				// A one-character segment after a content id is skipped. E.g. "c.1/x/upd/..." and
				// "c.1/upd/..." both read method "upd", because no method name is one character
				// long.
				if (!string.IsNullOrEmpty(len) && len.Length == 1)
				{
					it.Advance();
				}
			}
			
			string method = it.Current();
			switch (method)
			{
				case "create":
					it.Advance();
					HandleContentCreate(it, msg);
					break;
				case "upd":
					it.Advance();
					// On an entity, "upd" goes to the user update path; on content, it goes to the
					// content update path.
					if (which == "entity")
					{
						HandleEntityUpdate(it, msg, id);
					}
					else
					{
						HandleContentUpdate(it, msg);
					}
					break;
				case "del":
					it.Advance();
					HandleContentDelete(it, msg);
					break;
				case "udel":
					it.Advance();
					HandleContentUndelete(it, msg);
					break;
				case "dela":
					it.Advance();
					HandleDeleteAttributes(it, msg);
					break;
				case "lock":
					it.Advance();
					HandleLockReported(it, msg);
					break;
				case "unlock":
					it.Advance();
					HandleUnlockReported(it, msg);
					break;
				case "setmd":
					it.Advance();
					HandleSetMetadata(it, msg);
					break;
				case "share":
					it.Advance();
					HandleShare(it, msg);
					break;
				case "rc":
					it.Advance();
					// For rc, licset and licrem the entity id is the user id, and the next segment
					// is the content or team id.
					HandleRolesChanged(id, it.Current(), msg);
					break;
				case "licset":
					it.Advance();
					HandleLicenseSet(id, it.Current(), msg);
					break;
				case "licrem":
					it.Advance();
					HandleLicenseRemoved(id, it.Current(), msg);
					break;
				// refresh and flushlogs need no further segments, so the iterator is not advanced
				// for them.
				case "refresh":
					HandleContentRefresh(msg);
					break;
				case "flushlogs":
					Api.Logger.Flush();
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Skips one segment and reads the next as the device id for the Meta. A payload that
		/// yields no content id is dropped.
		/// </summary>
		private void HandleContentCreate(Parse.StringIterator it, Message msg)
		{
			it.Advance(); // skip deviceid
			var deviceid = it.Current();
			
			ContentUpdate cu = ContentIo.ReadNew(JSON.Parse(Encoding.Default.GetString(msg.Payload)));
			var meta = Meta.NewDecoded(deviceid);
			if (cu == null || string.IsNullOrEmpty(cu.id))
			{
				return;
			}
			contentCreatedChan.Send(cu, meta);
		}

		private void HandleEntityUpdate(Parse.StringIterator it, Message msg, string id)
		{
			// Only ids with the "u." prefix are forwarded, with the raw payload as user JSON;
			// other entity updates are ignored.
			if (id.StartsWith("u."))
			{
				string userJson = Encoding.Default.GetString(msg.Payload);
				userUpdatedChan.Send(id, userJson);
			}
		}

		/// <summary>
		/// Shared by content .../upd and space .../cu topics. Both skip one segment and take the
		/// next as the device id.
		/// </summary>
		private void HandleContentUpdate(Parse.StringIterator it, Message msg)
		{
			it.Advance(); // skip deviceid
			var deviceid = it.Current();
			
			ContentUpdate cu = ContentIo.ReadNew(JSON.Parse(Encoding.Default.GetString(msg.Payload)));
			var meta = Meta.NewDecoded(deviceid);
			if (cu == null || string.IsNullOrEmpty(cu.id))
			{
				return;
			}
			contentUpdatedChan.Send(cu, meta);
		}

		/// <summary>
		/// Layout &lt;contentId&gt;/&lt;meta segment&gt;, where the second segment is decoded by
		/// Meta.NewDecoded.
		/// </summary>
		private void HandleContentDelete(Port.Parse.StringIterator it, Message msg)
		{
			string contentId = it.Current();
			it.Advance();
			var meta = Meta.NewDecoded(it.Current());
			contentDeletedChan.Send(contentId, meta);
		}

		private void HandleContentUndelete(Port.Parse.StringIterator it, Message msg)
		{
			string contentId = it.Current();
			it.Advance();
			var meta = Meta.NewDecoded(it.Current());
			contentUndeletedChan.Send(contentId, meta);
		}

		/// <summary>
		/// The payload must be a JSON array of attribute names. A non-array payload or an empty
		/// array sends nothing.
		/// </summary>
		private void HandleDeleteAttributes(Port.Parse.StringIterator it, Message msg)
		{
			string contentId = it.Current();
			it.Advance();
			var meta = Meta.NewDecoded(it.Current());

			JSONArray array = JSON.Parse(msg.PayloadString())?.AsArray;
			if (array == null)
			{
				return;
			}

			var attributes = new List<string>();
			foreach (JSONNode node in array)
			{
				attributes.Add(node.Value);
			}

			if (attributes.Count < 1)
			{
				return;
			}
			
			contentAttributesDeletedChan.Send(contentId, attributes.ToArray(), meta);
		}

		/// <summary>
		/// Layout &lt;contentId&gt;/&lt;locking device id&gt;/&lt;meta segment&gt;.
		/// </summary>
		private void HandleLockReported(Port.Parse.StringIterator it, Message msg)
		{
			string contentId = it.Current();
			it.Advance();
			string lockingDeviceId = it.Current();
			it.Advance();
			var meta = Meta.NewDecoded(it.Current());
			lockReportedChan.Send(contentId, lockingDeviceId, meta);
		}

		private void HandleUnlockReported(Port.Parse.StringIterator it, Message msg)
		{
			string contentId = it.Current();
			it.Advance();
			var meta = Meta.NewDecoded(it.Current());
			unlockReportedChan.Send(contentId, meta);
		}
		
		/// <summary>
		/// Same shape as the content update, but it reads the payload with PayloadString() and
		/// sends on the metadata channel.
		/// </summary>
		private void HandleSetMetadata(Port.Parse.StringIterator it, Message msg)
		{
			it.Advance(); // skip deviceid
			var deviceid = it.Current();
			
			ContentUpdate cu = ContentIo.ReadNew(JSON.Parse(msg.PayloadString()));
			var meta = Meta.NewDecoded(deviceid);
			if (cu == null || string.IsNullOrEmpty(cu.id))
			{
				return;
			}
			setMetadataChan.Send(cu, meta);
		}
		
		/// <summary>
		/// Content ids come from the payload, not the topic. A null or empty list skips ShareFn.
		/// </summary>
		private void HandleShare(Port.Parse.StringIterator it, Message msg)
		{
			string[] contentIds = PathIo.ReadStr(msg.PayloadString());
			if (contentIds != null && contentIds.Length != 0)
			{
				ShareFn?.Invoke(contentIds);
			}
		}
		
		/// <summary>
		/// Only team-folder ids starting "tf." count. Replace swaps every "tf." occurrence, e.g.
		/// "tf.x1" becomes "t.x1", which is then sent as an added license.
		/// </summary>
		private void HandleRolesChanged(string userid, string contentid, Message msg)
		{
			if (string.IsNullOrEmpty(contentid))
			{
				return;
			}
			
			if (!contentid.StartsWith("tf."))
			{
				return;
			}
			
			var teamid = contentid.Replace("tf.", "t.");
			licenseAddedChan.Send(userid, teamid);
		}
		
		private void HandleLicenseSet(string userid, string teamfolderid, Message msg)
		{
			string teamid = Port.Exp.Id.ReplaceType(teamfolderid, "t");
			licenseAddedChan.Send(userid, teamid);
		}
		
		/// <summary>
		/// Requires a "u." user id, while the team id is passed on unchecked.
		/// </summary>
		private void HandleLicenseRemoved(string userid, string teamid, Message msg)
		{
			if (string.IsNullOrEmpty(userid) || !userid.StartsWith("u."))
			{
				return;
			}
			licenseRemovedChan.Send(userid, teamid);
		}
		
		/// <summary>
		/// If the payload is not a JSON array, array is null and the foreach throws; the catch logs
		/// the error and nothing is sent. An empty array also sends nothing.
		/// </summary>
		private void HandleContentRefresh(Message msg)
		{
			try
			{
				JSONArray array = JSON.Parse(msg.PayloadString())?.AsArray;
				var contentIds = new List<string>();
				foreach (JSONNode node in array)
				{
					contentIds.Add(node.Value);
				}

				if (contentIds.Count > 0)
				{
					contentRefreshedChan.Send(contentIds.ToArray());
				}
			}
			catch (Exception e)
			{
				Api.Logger.Log("HandleContentRefresh() err " + e.Message);
			}
		}

		/// <summary>
		/// Both the space0 and space1 roots land here. Messages for a space other than the current
		/// api.spaceid, or with no space id, are dropped.
		/// </summary>
		private void HandleSpace(Port.Parse.StringIterator it, Message msg)
		{
			string   spaceid = it.Current();
			if (string.IsNullOrEmpty(spaceid) || spaceid != _api.spaceid)
			{
				return;
			}
			it.Advance();
			
			string   opcode  = it.Current();
			// The iterator is moved past the opcode, so each handler starts at the segment after
			// it. Unknown opcodes are ignored.
			it.Advance();
			
			switch (opcode)
			{
				case "mupd":
					HandleMemberUpdated(it, msg);
					break;
				case "mupdz":
					HandleMemberUpdatedZipped(it, msg);
					break;
				case "mupdb":
					HandleMemberUpdatedBytes(it, msg);
					break;
				case "cu":
					HandleContentUpdate(it, msg);
					break;
				case "voice":
					HandleVoice(it, msg);
					break;
				case "addp":
					// addp and announcep reach the same callback and are told apart by the
					// broadcast flag.
					HandleMemberAdded(msg, true);
					break;
				case "announcep":
					HandleMemberAdded(msg, false);
					break;
				case "announceyou":
					MemberAnnounceYourselfFn?.Invoke(it.Finish());
					break;
				case "remp":
					HandleMemberRemoved(it);
					break;
				case "party":
					HandleSpaceParty(it, msg);
					break;
				case "session":
					Api.Logger.Log("(sdk) mqtt session received " + spaceid);
					HandleSpaceSession(spaceid, it, msg);
					break;
				case "dbg":
					HandleSpaceDebug(it, msg);
					break;
			}
		}

		/// <summary>
		/// Layout &lt;meta segment&gt;/&lt;party name&gt;. Nothing is raised without a callback, a
		/// decoded device id and a party name.
		/// </summary>
		private void HandleSpaceParty(Port.Parse.StringIterator it, Message msg)
		{
			var meta = Meta.NewDecoded(it.Current());
			it.Advance();
			string partyName = it.Finish();
			
			if (PartyNotifiedFn == null || string.IsNullOrEmpty(meta.deviceid) || string.IsNullOrEmpty(partyName))
			{
				return;
			}
			
			PartyNotifiedFn(meta.deviceid, partyName, msg.PayloadString());
		}
		
		private void HandleSpaceSession(string spaceid, Port.Parse.StringIterator it, Port.Mqtt.Message msg)
		{
			// A payload that TypedDocumentIo cannot read yields null and is dropped.
			TypedDocument doc = TypedDocumentIo.ReadJson(msg.PayloadString());
			if (doc == null)
			{
				return;
			}
			SpaceSessionFn?.Invoke(spaceid, doc);
		}

		private void HandleSpaceDebug(Parse.StringIterator it, Message msg)
		{
			// Debug commands are ignored in production. Only enableremote and disableremote act,
			// turning remote logging on or off.
			if (_api.isProduction)
			{
				return;
			}
			
			Api.Logger.Log("Got space debug " + msg.Topic);
			
			string command = it.Current();
			switch (command)
			{
				case "enableremote":
					_api.StartRemoteLogging();
					break;
				case "disableremote":
					_api.StopRemoteLogging();
					break;
				default:
					return;
			}
		}

		private void HandleDeviceMessage(Parse.StringIterator it, Message msg)
		{
			// Only messages addressed to this device's id are handled. sdk_speech_resp forwards
			// the raw payload, and cmd turns the rest of the topic plus the payload into a
			// DeviceCommand. Any other opcode becomes a direct message whose source is read from
			// the opcode segment onward, since the iterator is not advanced past it.
			if (it.Current() == _api.connection.deviceid)
			{
				it.Advance();
				string opcode = it.Current();
				if (opcode == "sdk_speech_resp") // web ui sent us the result of a speech-to-text request
				{
					SpeechResponseFn?.Invoke(msg.Payload);
					return;
				}
				else if (opcode == "cmd") // dev console sent a non-sdk command
				{
					it.Advance();
					string cmd = it.Finish();
					DeviceCommand devCmd = new DeviceCommand {
						cmd      = cmd,
						payload  = msg.PayloadString()
					};
					_api.SendDeviceCommand(devCmd);
					return;
				}

				string source = it.Finish();
				directMessageChan.Send(new DirectMessage(source, msg.Payload));
			}
		}

		private void HandleVoice(Parse.StringIterator it, Message msg)
		{
			string source = it.Finish(); 
			if (string.IsNullOrEmpty(source))
			{
				return;
			}
			
			// Drops this client's own voice packets. Before a login state has set _clientId, none
			// are dropped.
			if (source == _clientId)
			{
				return;
			}
			
			voiceChan.Send(new Voice(source, msg.Payload));
		}

		private void HandleMemberAdded(Message msg, bool broadcast)       { MemberAddedFn?.Invoke(msg.PayloadString(), broadcast); }
		private void HandleMemberAnnounced(Message msg, bool broadcast)   { MemberAddedFn?.Invoke(msg.PayloadString(), broadcast); }
		private void HandleMemberRemoved(Parse.StringIterator it)   { MemberRemovedFn?.Invoke(it.Current()); }

		private void HandleMemberUpdated(Parse.StringIterator it, Message msg)
		{
			MemberUpdatedFn?.Invoke(it.Finish(), msg.PayloadString());
		}
		
		private void HandleMemberUpdatedZipped(Parse.StringIterator it, Message msg)
		{
			// The mupdz payload is decompressed to a string before it reaches the same callback as
			// mupd.
			string de = Compress.DecompressAsString(msg.Payload);
			MemberUpdatedFn?.Invoke(it.Finish(), de);
		}
		
		private void HandleMemberUpdatedBytes(Parse.StringIterator it, Message msg)
		{
			// Layout <member id>/[{dbg}]. A {dbg} marker passes the remote logger when one exists;
			// otherwise the callback gets a null logger.
			if (msg.Payload == null)
			{
				return;
			}
			
			string id = it.Current();
			it.Advance();
			
			ILogger logger = null;
			
			if (it.Current() == "{dbg}")
			{
				if (Api.RemoteLogger != null)
				{
					logger = Api.RemoteLogger;
					logger.Log("Sdk HandleMemberUpdatedBytes() from id=" + id);
				}
			}
			
			MemberUpdatedBytesFn?.Invoke(id, msg.Payload, logger);
		}

		/// <summary>
		/// The topic start is a path that routes messages to your client instance, optionally contained within a subscription id:
		/// 		${spaceid}/v1/p/<deviceid>
		/// 		e.g. $mjst8fxdnc/v1/p/dM54TzZNFV
		/// 		where "$mjst8fxdnc" is the subscription id that will be automatically subscribed
		/// 		and "/v1/p/dM54TzZNFV" is your starting topic
		/// </summary>
		public void AddListener(string topic, Subscribed a)
		{
			// The registry key is _topicStart + topic, and Registry.Handle matches the full
			// incoming topic exactly. E.g. start "p/v1/" with topic "space0/x" registers
			// "p/v1/space0/x".
			if (string.IsNullOrEmpty(_topicStart))
			{
				throw new Exception("Can't add MQTT listener with no topic start");
			}
			Api.Logger.Log("AddListener start " + _topicStart + " topic " + topic);
			registry.Register(_topicStart + topic, a);
		}

		/// <summary>
		/// Callbacks set by the owner. Each handler checks for null, so an unset callback drops its
		/// messages.
		/// </summary>
		public Action<string, string, string> PartyNotifiedFn;
		public Action<string> MemberAnnounceYourselfFn;
		public Action<string, bool> MemberAddedFn;
		public Action<string> MemberRemovedFn;
		public Action<string, string> MemberUpdatedFn;
		public Action<string, byte[], ILogger> MemberUpdatedBytesFn;
		public Action<string[]> ShareFn;
		/// <summary>
		/// Raised from the early handler, not from the OnMessages path.
		/// </summary>
		public event Action<Voice> OnVoiceThreaded;
		public Action<byte[]> SpeechResponseFn;
		public Action<string, TypedDocument> SpaceSessionFn;

		internal class Registry
		{
			/// <summary>
			/// Holds one Topic per exact topic string, created on the first Register. Unregister
			/// removes the delegate but keeps the entry.
			/// </summary>
			private readonly Dictionary<string, Topic> _registered = new Dictionary<string, Topic>();
			public void Register(string topic, Subscribed a)
			{
				Topic top;
				if (!_registered.TryGetValue(topic, out top))
				{
					top = new Topic();
					_registered[topic] = top;
				}
				
				
				// Registering the same delegate twice makes it run twice per message.
				top.subscribed += a;
			}

			public void Unregister(string topic, Subscribed a)
			{
				Topic top;
				if (_registered.TryGetValue(topic, out top))
				{
					top.subscribed -= a;
				}
			}

			public void Handle(Message msg)
			{
				Topic top;
				// Lookup is by exact string, so wildcard characters in registered topics are not
				// expanded.
				if (_registered.TryGetValue(msg.Topic, out top))
				{
					top.Handle(msg);
				}
			}
		}

		private class Topic
		{
			internal Subscribed subscribed;
			public void Handle(Message msg)
			{
				subscribed?.Invoke(msg);
			}
		}

		//
		// for fast comparison of deployed space0/v1 topics and topicStart "$<spaceid>/v1".
		// avoids having to create a whole new array just for a string comparison.
		//
		private class TopicIterator
		{
			private readonly string topic;
			private readonly char   separator;
			
			/// <summary>
			/// current is the start of the current segment, and next is the index of the following
			/// separator, or topic.Length if there is none.
			/// </summary>
			private int current;
			private int next;

			public TopicIterator(string topic, int start, char separator)
			{
				this.topic    = topic;
				current       = start;
				this.separator = separator;
				// E.g. topic "p/v1/space0/abc" with start 5 sets current to 5 and next to 11, so
				// Current is "space0".
				next = topic.IndexOf(separator, start);
				next = next >= 0 ? next : topic.Length;
			}

			public bool MoveNext()
			{
				// Returns false only once current has reached the end, so one empty segment comes
				// after the last. E.g. after "abc" in "p/v1/space0/abc", current becomes 15 and
				// Current is "".
				if (current == topic.Length)
				{
					return false;
				}

				current = Math.Min(next + 1, topic.Length);
				next    = topic.IndexOf(separator, current);
				next    = next >= 0 ? next : topic.Length;
				return true;
			}

			public string Current => topic.Substring(current, next - current);
			
			/// <summary>
			/// Iterators compare equal on topic, separator and position, while next is left out.
			/// The router uses the string operator below instead.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj == null || GetType() != obj.GetType())
				{
					return false; 
				}
				
				TopicIterator other = (TopicIterator)obj;
				return topic == other.topic 
				       && separator == other.separator
				       && current == other.current;
			}

			public override int GetHashCode()
			{
				return topic.GetHashCode() ^ separator.GetHashCode() ^ current.GetHashCode();
			}
			
			public static bool operator ==(TopicIterator ti, string s)
			{
				// A segment longer than s fails at once. Otherwise s.Length characters from
				// current are compared, so a shorter segment fails where its separator or the
				// topic's end meets a character of s.
				if (ti.next - ti.current - s.Length > 0)
				{
					return false;
				}
				return string.Compare(ti.topic, ti.current, s, 0, s.Length, StringComparison.InvariantCulture) == 0;
			}
			
			public static bool operator !=(TopicIterator ti, string s)
			{
				return !(ti == s);
			}
		}
	}
}
