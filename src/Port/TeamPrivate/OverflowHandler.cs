/*
 * Sends one MQTT message for an overflow token and then hands the team change to ChangeHandler.
 * Start stores the details and registers for a lifecycle update. Update unregisters itself first
 * so it runs only once, publishes at QoS 1 to the topic joined with the token, and starts the
 * change handler's wait.
 */
using Port.Lifecycle;
using Port.Mqtt;

namespace Port.TeamPrivate
{
  /// <summary>
  /// Handle an Overflow token from /rec/{teamid}/client/{contract_token}.
  /// </summary>

  internal class OverflowHandler : IUpdater
  {
    private readonly Api api;
    private string teamid;
    private string topic;
    private string token;
    private RequestTeamChangeOpts opts;
    private readonly ChangeHandler changeHandler;

    public OverflowHandler(Api api, ChangeHandler ch)
    {
      this.api = api;
      changeHandler = ch;
    }

    public void Start(string teamid, string topic, string token, RequestTeamChangeOpts opts)
    {
      this.teamid = teamid;
      this.topic = topic;
      this.token = token;
      this.opts = opts;
      api.lifecycle.AddUpdater(this, 0);
    }

    public void Update()
    {
      api.lifecycle.RemoveUpdater(this);
      api._mqtt.Publish(Qos.Qos1, Topic.Join(new string[] { topic, token }));

      // Move on
      changeHandler.Start(teamid, topic, opts);
    }
  }
}
