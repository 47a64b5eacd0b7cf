/*
 * Runs searches and feeds content changes into the search registry. StartSearch fills in the
 * current team, then picks a remote search for teams with an integration or a local one over the
 * shared registry. Added and removed content is batched into one pending SearchUpdateOp. TryFlush
 * hands that batch to the worker once it is ready, or once one second has passed since its first
 * change. The per-tick Update keeps checking that deadline when no further changes arrive.
 */
using System;
using Port.Exp;
using Port.Lifecycle;
using Port.Parse;
using Port.Rest;
using Port.SearchPrivate;

namespace Port
{
  internal class SearchLogic : ICloser, IUpdater
  {
    private readonly Api api;
    private readonly Shared shared = new Shared();
    private readonly RegistryLock registry = new RegistryLock();
    private SearchUpdateOp update;
    private const double FlushDuration = 1.0;
    private DateTime flushAt = DateTime.Now;
    private bool hasFlushAt = false;

    internal SearchLogic(Api api)
    {
      api.lifecycle.AddCloser(this, -51);
      api.lifecycle.AddUpdater(this, 0);

      this.api = api;
    }

    /// <summary>
    /// Writes the current team into opts when it has none, so the caller's options object is
    /// changed. The returned RunningSearch wraps the op's cancellation source.
    /// </summary>
    public RunningSearch StartSearch(SearchOpts opts, Action<SearchResultsArgs> resultFn)
    {
      if (opts == null || opts.filter == null)
      {
        throw new Exception("SearchLogic.StartSearch() must include filter");
      }
      if (string.IsNullOrEmpty(opts.team))
      {
        opts.team = api.teamid;
        if (string.IsNullOrEmpty(opts.team))
        {
          throw new Exception("SearchLogic.StartSearch() requires a current team");
        }
      }

      SearchOp op = null;
      if (Id.HasIntegration(opts.team))
      {
        op = new RemoteSearchOp(api, shared, opts, resultFn);
      }
      else
      {
        op = new LocalSearchOp(registry, shared, opts, resultFn);
        api._contentLogic.isRecursing = true;
      }
      
      api.RunWork(op);

      return new RunningSearch(op.cts);
    }

    /// <summary>
    /// Content is dropped when it is unsearchable or no team can be resolved; removals get no such
    /// filtering.
    /// </summary>
    public void AddContent(Content c)
    {
      if (!CanSearch(c)) { return; }

      var teamid = TeamidFor(c);
      if (string.IsNullOrEmpty(teamid)) { return; }

      if (update == null)
      {
        update = new SearchUpdateOp(api.cancellation.Token, registry);
      }
      update.Add(teamid, c);
      shared.ContentAdded(teamid, c);

      TryFlush();
    }

    public void RemoveContent(string contentid)
    {
      if (update == null)
      {
        update = new SearchUpdateOp(api.cancellation.Token, registry);
      }
      update.Remove(contentid);

      TryFlush();
    }

    public void Update()
    {
      TryFlush();
    }

    public void Close()
    {
      shared.Stop();
    }

    /// <summary>
    /// The deadline is armed once per batch and is not pushed back by later changes. Example: a
    /// change at 0 s sets flushAt to 1 s, and another change at 0.5 s leaves it. The first call at
    /// or after 1 s runs the batch and clears both the batch and the deadline.
    /// </summary>
    private void TryFlush()
    {
      if (update == null) { return; }
      
      if (update.isReady || (hasFlushAt && DateTime.Compare(DateTime.Now, flushAt) >= 0))
      {
        api.RunWork(update);
        update = null;
        hasFlushAt = false;
      }
      else if (!hasFlushAt)
      {
        hasFlushAt = true;
        flushAt = DateTime.Now.AddSeconds(FlushDuration);
      }
    }

    private bool CanSearch(Content c)
    {
      if (c == null || string.IsNullOrEmpty(c.name)) { return false; }

      if (!string.IsNullOrEmpty(c.parentid))
      {
        if (c.parentid.StartsWithFast("s.")) { return false; }
        if (c.parentid.StartsWithFast("m.")) { return false; }
      }

      return true;
    }

    /// <summary>
    /// Climbs the parent chain and returns the first teamid found. An id or parentid with the tf.
    /// prefix yields the team id by swapping its type to t. Returns null if the chain ends first.
    /// </summary>
    private string TeamidFor(Content c)
    {
      while (c != null)
      {
        if (!string.IsNullOrEmpty(c.teamid)) { return c.teamid; }
        if (c.id.StartsWithFast("tf."))
        {
          // Root team folders don't have teamids directly, so convert from id
          return Id.ReplaceType(c.id, "t");
        }
        if (!string.IsNullOrEmpty(c.parentid) && c.parentid.StartsWithFast("tf."))
        {
          return Id.ReplaceType(c.parentid, "t");
        }

        c = c.parent;
      }
      return null;
    }
  }
}
