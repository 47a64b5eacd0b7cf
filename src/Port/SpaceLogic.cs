/*
 * Tracks the one space the user is in. RequestEnterSpace queues EnterSpace work, and its response
 * builds the space content and swaps in a new SpaceContext, stopping the old one first. Leaving,
 * disconnecting or closing just stops the current context. On Start, a SpaceContext subscribes to
 * the space's MQTT topics, announces the space and its session, and streams the space's children,
 * counting open requests so _spaceready goes out once. Stop undoes this. Session documents from
 * the router are accepted by their wv version or fetched again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using Port;
using Port.Async;
using Port.Lifecycle;
using Port.Mqtt;
using Port.Msg;
using Port.Parse;
using Port.Rest;
using Port.Worker;
using SimpleJSON;

namespace Port {
  internal class SpaceLogic : IOpener, ICloser {
    private readonly Api api;
    private SpaceContext ctx;

    /// <summary>
    /// Never null: falls back to an empty space when no context is active.
    /// </summary>
    public Content space => ctx != null && ctx.space != null ? ctx.space : emptySpace;
    public string id => ctx?.id;
    public IList<Content> path => ctx?.path;
    public string teamid => ctx?.teamid;
    // must not be null
    public IReadOnlyTypedDocument session => ctx != null ? ctx.session : emptySession;

    public string contentUpdateTopic => ctx?.contentUpdateTopic;
    public string topicQ0 => ctx?.topicQ0;
    public string topicQ1 => ctx?.topicQ1;

    private readonly Space emptySpace = new Space(new SpaceUpdate());
    private readonly IReadOnlyTypedDocument emptySession = new TypedDocument();

    internal SpaceLogic(Api api) {
      api.lifecycle.AddOpener(this, 0);
      api.lifecycle.AddCloser(this, 0);

      this.api = api;
      api.OnLoginStateChanged += OnLoginState;
    }

    public void Open(Api api) {
      api._mqtt.router.SpaceSessionFn = OnSpaceSessionChanged;
    }

    public void Close() {
      if (ctx != null) {
        ctx.Stop();
        ctx = null;
      }
    }

    /// <summary>
    /// Asking for the space already entered does nothing; an empty id is still passed on to
    /// EnterSpace.
    /// </summary>
    public void RequestEnterSpace(string id, EnterSpaceOpts opts) {
      if (!string.IsNullOrEmpty(id) && id == this.id) { return; }

      api.RunWork(new EnterSpace(api, null, id, opts));
    }

    public void LeaveSpace() {
      SetSpaceContext(null);
    }

    /// <summary>
    /// Failures are reported on _enterspaceerr, and a missing update counts as a generic failure.
    /// If the content logic yields no space, nothing is reported and the current context stays.
    /// </summary>
    internal void EnterSpaceResponse(string spaceid, Port.Rest.EnterSpaceResponse resp, Error error) {
      if (!error.IsOk) {
        api.msg.Send("_enterspaceerr", spaceid, error);
      } else if (resp == null || resp.update == null) {
        api.msg.Send("_enterspaceerr", spaceid, Error.failed);
      } else {
        var space = api._contentLogic.OnContentCreated(
            resp.update, false, ContentReceiveRules.AllowOrphan);
        if (space == null) { return; }
        SetSpaceContext(new SpaceContext(api, space, resp));
      }
    }

    /// <summary>
    /// Only one context runs at a time: the old one is stopped before the new one starts, and
    /// passing null just leaves.
    /// </summary>
    internal void SetSpaceContext(SpaceContext ctx) {
      if (this.ctx != null) {
        this.ctx.Stop();
        this.ctx = null;
      }
      if (ctx != null) {
        this.ctx = ctx;
        this.ctx.Start();
      }
    }

    /// <summary>
    /// Any state that is not connected drops the space.
    /// </summary>
    private void OnLoginState(LoginState s) {
      if (s.IsConnected) { return; }
      SetSpaceContext(null);
    }

    private void OnSpaceSessionChanged(string spaceid, TypedDocument session) {
      if (ctx == null || ctx.id != spaceid) { return; }
      Api.Logger.Log($"(sdk) spacelogic session received {spaceid}");
      ctx.OnSessionChanged(session);
    }
  }
}

namespace Port {
  internal class SpaceContext {
    public readonly string id;
    private readonly Api api;
    private readonly EnterSpaceResponse response;
    private readonly Mqtt.Subscriptions subscriptions = new Mqtt.Subscriptions();
    private readonly List<Content> parents = new List<Content>();
    private readonly string childrenChannel = "[cntchil-spacectx";
    private readonly Cancelable cancelable = new Cancelable();
    private CancellationTokenSource sessionCancel;
    private static readonly IReadOnlyTypedDocument emptySession = new TypedDocument();
    /// <summary>
    /// Streaming child requests still open; reaching zero marks the space ready.
    /// </summary>
    private int childrenRequests;
    private readonly GetChildrenHandler childrenHandler;
    private bool spaceReadyReported;

    public string name => space?.name;
    public string teamid => space?.teamid;
    public Content space { get; private set; }
    public IReadOnlyTypedDocument session { get; private set; }
    public IList<Content> path => parents.AsReadOnly();

    private readonly string topicq0prefix;
    private readonly string topicq1prefix;
    private readonly string _contentUpdateTopic;

    public string topicQ0 => topicq0prefix;
    public string topicQ1 => topicq1prefix;
    public string contentUpdateTopic => _contentUpdateTopic;

    /// <summary>
    /// Handlers for streamed children and MQTT status are attached here, before Start, and removed
    /// only by Stop. With topic start T/ and id abc, topicQ0 is T/space0/abc/ and the content
    /// update topic is T/space0/abc/cu.
    /// </summary>
    public SpaceContext(Api api, Content space, EnterSpaceResponse response) {
      id = space.id;
      this.api = api;
      this.space = space;
      this.response = response;

      // A response without a session gets an empty document, so session is never null.
      session = response.session ?? new TypedDocument();

      childrenHandler = new PrivGetChildrenHandler(api);

      topicq0prefix = api._mqtt.topicStart + "space0/" + id + "/";
      topicq1prefix = api._mqtt.topicStart + "space1/" + id + "/";
      _contentUpdateTopic = topicq0prefix + "cu";

      MakeParents(api, response.parentUpdates, parents);

      api.msg.Add(childrenChannel, new Msg.Router.Handler<GetContentChildrenOut>(OnStreamingContent));
      api._mqtt.OnStatus += OnMqttStatus;
    }

    /// <summary>
    /// Fills dst with the parent updates in reverse order, skipping entries with no id and team
    /// folders (tf. prefix). Example: [a, tf.1, b] gives [b, a].
    /// </summary>
    private static void MakeParents(Api api, List<ContentUpdate> src, List<Content> dst) {
      dst.Clear();
      if (src == null || src.Count < 1) { return; }

      // Reverse iteration because it feels easier to read
      for (var i = src.Count - 1; i >= 0; i--) {
        var u = src[i];
        if (string.IsNullOrEmpty(u.id) || u.id.StartsWith("tf.")) { continue; }

        dst.Add(src[i].AsContent(api));
      }
    }

    /// <summary>
    /// Content topics and space1 are subscribed at QoS 1 and space0 at QoS 0. The request count is
    /// reset before the first streaming request, which is for the space's own content.
    /// </summary>
    public void Start() {
      spaceReadyReported = false;
      var prefix = api._mqtt.topicStart;

      subscriptions.Add(prefix + "content/" + id + "/#", 1);
      subscriptions.Add(prefix + "content/" + id + "{/#", 1);

      subscriptions.Add(topicq0prefix + "#", 0);
      subscriptions.Add(topicq1prefix + "#", 1);
      api._mqtt.Subscribe(subscriptions);

      api.msg.Send("_enterspace", space);
      api.SendSpaceSessionChange(id, session);

      childrenRequests = 0;

      SendStreamingRequest(space.content);

      SendSpacetimeUserProperties();
    }

    /// <summary>
    /// Publishes a JSON user record on spacetime1/&lt;id&gt;. Team fields are added only when a
    /// team is selected, and any error is logged instead of thrown.
    /// </summary>
    private void SendSpacetimeUserProperties() {
      try {
        var topic = api._mqtt.topicStart + "spacetime1/" + id;
        var obj = new JSONClass();
        obj["user_id"] = api.userid;
        obj["is_wild"].AsBool = api.user.isWild;
        obj["client_id"] = api._mqtt.clientid;

        if (api.team != null) {
          obj["team_id"] = api.team.id;
          obj["team_name"] = api.team.name;
        }

        api._mqtt.PublishString(Qos.Qos1, topic, obj.ToJSON(0), PublishFlags.None);
      } catch (Exception err) {
        Api.Logger.LogError($"Error sending spacetime: {err.Message}");
      }
    }

    /// <summary>
    /// Canceling cancelable makes late streamed output be ignored. The empty session is sent so
    /// listeners drop the old one before _leavespace.
    /// </summary>
    public void Stop() {
      api.RunWork(new LeaveSpace(api, null, id));

      CancelRequestSession();
      cancelable.Cancel();

      api._mqtt.OnStatus -= OnMqttStatus;
      api.msg.Remove(childrenChannel, new Msg.Router.Handler<GetContentChildrenOut>(OnStreamingContent));
      api.SendSpaceSessionChange(id, emptySession);
      api.msg.Send("_leavespace", space);
      api._mqtt.Unsubscribe(subscriptions);
      subscriptions.Clear();
    }

    public void NotifySpaceReady(Api api) {
      if (space == null) { return; }

      api.msg.Send("_spaceready", space);
    }

    /// <summary>
    /// Output for another user is ignored, but output with no user id is accepted.
    /// </summary>
    private void OnStreamingContent(GetContentChildrenOut output) {
      if (!string.IsNullOrEmpty(output.userid) && output.userid != api.userid) { return; }

      if (cancelable.IsCanceled()) { return; }

      // The handler runs before the count is decremented, so child requests it makes through
      // SendStreamingRequest raise the count first. Example: the root request makes it 1, its
      // output spawns two children (3), and the root finishing leaves 2. The space is ready only
      // after both children finish.
      childrenHandler.Handle(output, SendStreamingRequest);

      if (output.contents != null) {
        api._contentLogic.OnStreamingContent(output.userid, output.contents,
            ContentReceiveRules.AlwaysCreate | ContentReceiveRules.Noisy, null);
      }

      if (!spaceReadyReported && output.finished) {
        childrenRequests--;
        if (childrenRequests <= 0) {
          spaceReadyReported = true;
          api._contentLogic.queue.Append(NotifySpaceReady);
        }
      }
    }

    private void SendStreamingRequest(ContentUpdate parent) {
      childrenRequests++;
      api.RunWork(new GetContentChildren(api, cancelable, parent.id, childrenChannel, true, null));
    }

    private sealed class PrivGetChildrenHandler : GetChildrenHandler {
      public PrivGetChildrenHandler(Api api) : base(api) { }

      /// <summary>
      /// Ids starting with c., p. or s. give false; every other id gives true.
      /// </summary>
      protected override bool NeedsFault(string parentid, ContentUpdate upd) => NeedsFaultFast(parentid, upd);

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private bool NeedsFaultFast(string parentid, ContentUpdate upd) {
        if (Port.Parse.StringComparison.StartsWith(upd.id, CubeId)) { return false; }
        if (Port.Parse.StringComparison.StartsWith(upd.id, PropId)) { return false; }
        if (Port.Parse.StringComparison.StartsWith(upd.id, SpaceId)) { return false; }
        return true;
      }

      private static string CubeId = "c.";
      private static string PropId = "p.";
      private static string SpaceId = "s.";
    }

    internal void OnSessionChanged(TypedDocument s) {
      switch (GetSessionAction(session, s)) {
        case SessionAction.UseNew:
          session = s;
          api.SendSpaceSessionChange(id, session);
          break;
        case SessionAction.Request:
          RequestSession();
          break;
      }
    }

    private void OnMqttStatus(StatusMsg msg) {
      if (msg.Code == StatusMsg.StatusCodes.Connected) {
        RequestSession();
      }
    }

    /// <summary>
    /// Any fetch still running is canceled, so only the newest response has a live token. Resetting
    /// to the empty session lets that response be accepted whatever its wv.
    /// </summary>
    private void RequestSession() {
      session = emptySession; // Reset to empty session while re-requesting
      CancelRequestSession();
      sessionCancel = new CancellationTokenSource();
      api.RunWork(new GetSessionSettings(api, sessionCancel.Token, id, OnRequestSession));
    }

    private void OnRequestSession(SessionSettingsResponse resp) {
      sessionCancel = null;
      if (resp.doc != null) {
        OnSessionChanged(resp.doc);
      }
    }

    private void CancelRequestSession() {
      if (sessionCancel != null) {
        sessionCancel.Cancel();
        sessionCancel = null;
      }
    }

    private enum SessionAction { UseNew, Request }

    /// <summary>
    /// Accepts anything while no real session is held. Otherwise a new document with an equal or
    /// higher wv replaces the old one, and a lower wv triggers a fresh fetch. Example: with wv 5
    /// held, incoming 4 gives Request and incoming 5 gives UseNew.
    /// </summary>
    private static SessionAction GetSessionAction(IReadOnlyTypedDocument oldSession,
        IReadOnlyTypedDocument newSession) {
      if (oldSession == null || oldSession == emptySession) { return SessionAction.UseNew; }

      var oldwv = oldSession.GetInt("wv");
      var newwv = newSession.GetInt("wv");
      return newwv >= oldwv ? SessionAction.UseNew : SessionAction.Request;
    }
  }
}
