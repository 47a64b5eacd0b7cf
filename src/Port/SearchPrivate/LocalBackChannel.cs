/*
 * Receives content-added notifications for one search and queues them for the search's worker
 * thread. Matching additions become Add records on a Shuttle, and the AutoResetEvent is signalled
 * so a waiting LocalSearchOp wakes to process them. Cancelling the token also signals the event,
 * and Finished cancels the source and drops the registration.
 */
using Port.Async;
using System.Threading;

namespace Port.SearchPrivate
{
  /// <summary>
  /// LocalBackChannel listens for updates and forms messages for LocalSearchOp.
  /// </summary>

  internal class LocalBackChannel : SharedBackChannel
  {
    private readonly string teamid;
    private readonly CancellationTokenSource cancellation;
    private readonly CancellationToken ct;
    private readonly CancellationTokenRegistration ctr;
    public readonly EventWaitHandle wait = new AutoResetEvent(false);
    public readonly Shuttle<SearchUpdateOp.Record> records = new Shuttle<SearchUpdateOp.Record>();

    public LocalBackChannel(
      Shared shared,
      SearchOpts opts,
      CancellationTokenSource cancellation,
      CancellationToken ct
    ) : base(shared)
    {
      teamid = opts.team;
      this.cancellation = cancellation;
      this.ct = ct;
      // A token that is already cancelled gets no callback, and ctr then stays default.
      if (!ct.IsCancellationRequested)
      {
        ctr = ct.Register(() => { Cancelled(); });
      }
    }

    public override void ContentAdded(string teamid, Content c)
    {
      // Ignores additions when this search has no team, when the team differs, or when the content
      // is null.
      if (string.IsNullOrEmpty(this.teamid) || this.teamid != teamid || c == null)
      {
        return;
      }
      SearchUpdateOp.Record found = new SearchUpdateOp.Record
      {
        what = SearchUpdateOp.Record.Whats.Add,
        teamid = teamid,
        contentid = c.id,
        text = c.name
      };
      records.Push(found);
      wait.Set();
    }

    public override void Finished()
    {
      base.Finished();
      cancellation.Cancel();
      ctr.Dispose();
    }

    private void Cancelled()
    {
      wait.Set();
    }
  }
}
