/*
 * Keeps the user's team list and the selected team. On each connect it cancels the previous
 * connection's work, reloads the teams, and selects the first one, either directly or through a
 * license-checked change over MQTT. It also requests content roots and integration teams. Roots
 * arriving on [teamcnttop fill a registry that FindContentHack checks before building placeholder
 * team folders. License messages add or remove teams. Shares for the selected team refetch the
 * content and delete the local copy when the refetch fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Port;
using Port.Async;
using Port.Lifecycle;
using Port.Mqtt;
using Port.Msg;
using Port.Rest;
using Port.TeamPrivate;

namespace Port {
  internal class TeamLogic {
    public Team team { get; private set; }

    internal TeamChangeResponse lastResponse;

    public Teams teams { get { return _teams; } }
    private readonly Teams _teams = new Teams();
    private readonly List<TeamFolder> fakeFolders = new List<TeamFolder>();
    private readonly Dictionary<string, Content> _registry = new Dictionary<string, Content>();

    private readonly Api api;

    private Cancelable connectionCanceleable;
    private Mqtt.Subscriptions teamSubscriptions;
    private Mqtt.Subscriptions licenseSubscription;
    private readonly ChangeHandler changeHandler;
    private readonly OverflowHandler overflowHandler;
    private readonly bool useLicensing;

    internal TeamLogic(Api api, ApiArgs args) {
      this.api = api;

      changeHandler = new ChangeHandler(api);
      overflowHandler = new OverflowHandler(api, changeHandler);

      api.OnLoginStateChanged += OnLoginState;

      api.msg.Add<string, List<ContentUpdate>>("[teamcnttop", OnContentTops);

      api.msg.Add<string, string>("[licadd", OnLicenseAdded);
      api.msg.Add<string, string>("[licrem", OnLicenseRemoved);

      api._mqtt.router.ShareFn += OnShare;

      useLicensing = args.useLicensing;
      // Until a connection arrives, the selected team is the not-logged-in placeholder.
      team = Port.LoginPrivate.NoLogin.team;
    }

    /// <summary>
    /// Looks in the content roots, then in placeholder folders already built. Otherwise it builds a
    /// TeamFolder, with name and logo, for the team whose root content id matches. That folder is
    /// cached until the next connect, so repeat calls return the same instance.
    /// </summary>
    public Content FindContentHack(string contentid) {
      Content c;
      if (_registry.TryGetValue(contentid, out c)) { return c; }

      foreach (var folder in fakeFolders) {
        if (folder.id == contentid) { return folder; }
      }

      var team = FindTeamForContent(contentid);
      if (team == null) { return null; }

      var upd = new TeamFolderUpdate(contentid);
      upd.name = team.name;
      if (team.logo != null) {
        if (upd._refs == null) { upd._refs = new List<Ref>(); }
        var md = new Metadata();
        md.Set("wref", team.logo.wref);
        md.Set("wtag", team.logo.wtag);
        var r = new Ref("logo", md);
        upd._refs.Add(r);
      }

      var fakeFolder = new TeamFolder(upd);
      fakeFolders.Add(fakeFolder);
      return fakeFolder;
    }

    #region private members

    private void OnLoginState(LoginState s) {
      if (!s.IsConnected) { return; }

      var connection = s.Connection;

      var c = NewConnectionCanceleable();

      // Clearing team first lets the selection below run even for a previously selected id, since
      // both selection paths return early on an unchanged id.
      team = null;
      teams.Clear();

      fakeFolders.Clear(); // Clear in case we're re-logging in after logout

      if (connection.user != null && connection.user.teams != null) {
        _teams.Append(connection.user.teams);
      }
      if (teams.Count > 0) {
        if (useLicensing) {
          RequestTeamChange(teams[0].id, new RequestTeamChangeOpts());
        } else {
          DirectSetTeam(teams[0].id, true);
        }
      }

      api.RunWork(new GetContentRoots(api, c, teams, "[teamcnttop"));
      api.RunWork(new GetTeams(api, c, "integrations", null));
    }

    /// <summary>
    /// Cancels work tied to the previous connection before handing out a fresh token.
    /// </summary>
    private ICancelable NewConnectionCanceleable() {
      if (connectionCanceleable != null) {
        connectionCanceleable.Cancel();
      }
      connectionCanceleable = new Cancelable();
      return connectionCanceleable;
    }

    #endregion

    #region team selection

    /// <summary>
    /// Throws on an empty team id, or when no user or device is known. Without licensing the team
    /// is set at once. With licensing, the selected team is a no-op and a non-positive timeout
    /// becomes 4000. The overflow handler runs when a token is given; otherwise the previous
    /// license subscription is replaced before the change handler starts.
    /// </summary>
    internal void RequestTeamChange(string teamid, RequestTeamChangeOpts opts) {
      if (string.IsNullOrEmpty(teamid)) {
        throw new BadRequestException("teamid is empty");
      }
      if (string.IsNullOrEmpty(api.userid) || string.IsNullOrEmpty(api.deviceid)) {
        throw new BadRequestException("must be logged in");
      }

      if (!useLicensing) {
        DirectSetTeam(teamid, true);
        return;
      }
      if (team != null && team.id == teamid) { return; }

      if (opts.timeout <= 0) { opts.timeout = 4000; }
      var topic = api._mqtt.topicStart + Topic.Join("resource", api.deviceid, "team", teamid);

      if (!string.IsNullOrEmpty(opts.overflowToken)) {
        overflowHandler.Start(teamid, topic, opts.overflowToken, opts);
      } else {
        if (licenseSubscription != null) { api._mqtt.Unsubscribe(licenseSubscription); }
        licenseSubscription = new Mqtt.Subscriptions().Add(topic, 1);
        api._mqtt.Subscribe(licenseSubscription);
        changeHandler.Start(teamid, topic, opts);
      }
    }

    /// <summary>
    /// Returns false and changes nothing for an empty id, the already selected team, or an id not
    /// in the list. Otherwise it loads roots for that team only, replaces the share subscription,
    /// and announces _teamselected.
    /// </summary>
    internal bool DirectSetTeam(string teamid, bool notifyBridge = true) {
      if (string.IsNullOrEmpty(teamid)) { return false; }
      if (team != null && team.id == teamid) { return false; }

      var newTeam = this.teams.FindById(teamid);
      if (newTeam == null) { return false; }

      team = newTeam;

      var teams = new Teams();
      teams.Add(team);
      api._contentLogic.GetRoots(teams);

      if (teamSubscriptions != null) { api._mqtt.Unsubscribe(teamSubscriptions); }
      var shareTopic = api._mqtt.topicStart + Topic.Join("entity", teamid, "share", "#");
      teamSubscriptions = new Mqtt.Subscriptions().Add(shareTopic, 1);
      api._mqtt.Subscribe(teamSubscriptions);

      api.msg.Send("_teamselected", team);

      if (notifyBridge) {
        api.SendTeamChangeResponse(TeamChangeResponse.NewOk(team));
      }

      return true;
    }

    #endregion

    #region team membership

    // Try to find the team that has this content as the team root
    internal Team FindTeamForContent(string contentid) {
      foreach (var t in teams) {
        if (t.contentid == contentid) {
          return t;
        }
      }
      return null;
    }

    /// <summary>
    /// Ignored after logout. Teams already known by id are left as they are; only new ones are
    /// added.
    /// </summary>
    internal void OnGetTeams(Teams newTeams) {
      if (newTeams == null || newTeams.Count < 1) { return; }

      if (!api._loginLogic.isLoggedIn) { return; }

      foreach (var team in newTeams) {
        if (team == null) { continue; }

        var existingTeam = teams.FindById(team.id);
        if (existingTeam == null) {
          teams.Add(team);
        }
      }
    }

    #region handlers

    /// <summary>
    /// Only the current user's roots are taken, and each delivery replaces the whole registry.
    /// </summary>
    private void OnContentTops(string userid, List<ContentUpdate> contents) {
      if (string.IsNullOrEmpty(userid) || userid != api.userid) { return; }
      _registry.Clear();
      if (contents != null) {
        foreach (var u in contents) {
          var c = u.AsContent(api);
          c.content.ApplyRefsTo(api, c.content, false);
          _registry[c.id] = c;
        }
      }
    }

    private void OnLicenseAdded(string userid, string teamid) {
      api.RunWork(new GetTeams(api, connectionCanceleable, null, teamid));
    }

    /// <summary>
    /// Removes the team from the list; the selected team is not changed here.
    /// </summary>
    private void OnLicenseRemoved(string userid, string teamid) {
      teams.Remove(teamid);
    }

    /// <summary>
    /// Share paths start with the team id and then the content id; only shares for the selected
    /// team are followed.
    /// </summary>
    private void OnShare(string[] path) {
      if (path == null || path.Length < 2 || team == null) { return; }
      if (path[0] != team.id) { return; }

      var projectid = path[1];
      api.RunWork(new GetContent(api, null, path[1], (QueryContentResponse finished) => {
        OnShareResult(projectid, finished);
      }, null, false, null, false));
    }

    /// <summary>
    /// Content not known locally is ignored; known content whose refetch failed is deleted.
    /// </summary>
    private void OnShareResult(string contentid, QueryContentResponse resp) {
      var content = api._contentLogic.FindContent(contentid);
      if (content == null) { return; }
      if (!resp.error.IsOk) {
        api._contentLogic.OnContentDeleted(contentid, true, false);
      }
    }

    #endregion

    #endregion
  }
}
