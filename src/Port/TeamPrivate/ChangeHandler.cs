/*
 * Drives a team change to an outcome. Start records the target team, arms a timer and registers
 * for updates. The handler then waits for either a matching team resource from the MQTT router or
 * the timer to run out. Both paths set the team directly and end in Stop, which sends the
 * response; whichever reaches Stop first clears teamid, so the other then does nothing.
 */
using Port.Lifecycle;
using Port.Mqtt;
using Port.Time;

namespace Port.TeamPrivate
{
  /// <summary>
  /// Team change responsible for coordinating with MQTT.
  /// </summary>

  internal class ChangeHandler : IUpdater, IOpener
  {
    private readonly Api api;
    private string teamid;
    private string topic;
    private RequestTeamChangeOpts opts;

    private readonly OverflowHandler overflowHandler;
    /// <summary>
    /// Its duration is replaced by opts.timeout on every Start.
    /// </summary>
    private readonly Interval updateInterval = new Interval(4000);

    public ChangeHandler(Api api)
    {
      this.api = api;
      overflowHandler = new OverflowHandler(api, this);

      api.lifecycle.AddOpener(this, 0);
    }

    public void Open(Api api)
    {
      // Subscribed once on open; OnResource ignores everything while no change is pending.
      api._mqtt.router.OnHandleResource += OnResource;
    }

    /// <param name="topic">MQTT topic, e.g. team/observertest0</param>
    public void Start(string teamid, string topic, RequestTeamChangeOpts opts)
    {
      this.teamid = teamid;
      this.topic = topic;
      this.opts = opts;
      updateInterval.Duration = opts.timeout;
      updateInterval.Restart();
      // Update runs only while a change is pending; Stop removes it again.
      api.lifecycle.AddUpdater(this, 0);
    }

    public void Update()
    {
      if (string.IsNullOrEmpty(teamid))
      {
        return;
      }

      // Tend toward success
      if (updateInterval.IsElapsed())
      {
        // On timeout the change is treated as a success: the team is set anyway and an Ok response
        // is sent.
        api._teamLogic.DirectSetTeam(teamid);
        Stop(TeamChangeResponse.NewOk(api._teamLogic.team));
      }
    }

    private void OnResource(Resource res)
    {
      if (string.IsNullOrEmpty(teamid))
      {
        return;
      }
      if (res.Category != "team" || res.Teamid != teamid)
      {
        return;
      }

      // A failed status still sets the team, but the reply is a license error carrying the
      // overflow value.
      if (res.Status == Resource.StatusCodes.Failed)
      {
        api._teamLogic.DirectSetTeam(res.Teamid);
        Stop(TeamChangeResponse.NewError(Exceptions.LicenseNotAvailable, res.Teamid, res.Overflow, api._teamLogic.team));
        return;
      }

      api._teamLogic.DirectSetTeam(res.Teamid);
      // If team is still null after being set, the change is reported as the team being
      // unavailable.
      if (api._teamLogic.team == null)
      {
        Stop(TeamChangeResponse.NewError(Exceptions.TeamNotAvailable, res.Teamid, res.Overflow, api._teamLogic.team));
        return;
      }
      Stop(TeamChangeResponse.NewOk(api._teamLogic.team));
    }

    private void Stop(TeamChangeResponse resp)
    {
      // Clearing teamid first makes later resources and updates return early.
      teamid = null;
      api.lifecycle.RemoveUpdater(this);
      api.SendTeamChangeResponse(resp);
    }
  }
}
