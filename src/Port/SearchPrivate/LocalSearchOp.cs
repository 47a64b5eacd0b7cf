/*
 * Searches the in-memory registry for content whose text passes the search filter, then keeps
 * watching for newly added content until cancelled, pushing found ids to the output in small
 * sorted batches. Run first scans the shared registry under a read lock, then loops: it takes
 * records from the back channel and scans just those. A running total shared by both scans caps
 * the search at MAX_FOUND ids. A LocalSearchFinished is pushed when the work returns, whether or
 * not it threw.
 */
using Port.Async;
using Port.Parse;
using Port.SearchPrivate;
using Port.Worker;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Port.SearchPrivate
{
  /// <summary>
  /// LocalSearchOp runs search and updates on RegistryLock.
  /// </summary>

  internal class LocalSearchOp : SearchOp
  {
    private readonly RegistryLock registry;
    private readonly LocalBackChannel backChannel;

    /// <summary>
    /// Cap on ids reported across the initial scan and all back-channel scans together.
    /// </summary>
    private const int MAX_FOUND = 25;

    public LocalSearchOp(
      RegistryLock registry,
      Shared shared,
      SearchOpts opts,
      Action<SearchResultsArgs> resultFn
    ) : base(shared, opts, resultFn)
    {
      this.registry = registry;
      backChannel = new LocalBackChannel(shared, opts, cts, ct);
    }

    public override Running Run(Worker.Input.RunArgs args)
    {
      try
      {
        RunWork(args);
      }
      finally
      {
        // In finally so the finish output is queued even when the search throws.
        args.output.Push(new LocalSearchFinished(ct, backChannel));
      }

      return Running.Finished;
    }

    private void RunWork(Worker.Input.RunArgs args)
    {
      // The purpose of foundCount is to make things faster.
      // We already have some objects available to AR so they
      // should be mapped before results are returned.
      int foundCount = 0;
      registry.Read((Registry r) => { Search(args, r, ref foundCount); });

      List<SearchUpdateOp.Record> records = new List<SearchUpdateOp.Record>();

      // Ends only on cancellation; the back channel's cancellation callback sets the event, so
      // WaitOne returns and the loop sees the request.
      while (!ct.IsCancellationRequested)
      {
        RunBackChannel(args, records, ref foundCount);
        backChannel.wait.WaitOne();
      }
    }

    private void RunBackChannel(Worker.Input.RunArgs args, List<SearchUpdateOp.Record> records, ref int foundCount)
    {
      // The pause lets additions that arrive close together pile up, so they are taken as one
      // batch.
      Thread.Sleep(500);
      backChannel.records.PopTo(records, true);
      if (records.Count < 1 || ct.IsCancellationRequested)
      {
        return;
      }
      if (foundCount >= MAX_FOUND)
      {
        // When foundCount exceeds the limit,
        // we can stop importing backChannel changes.
        return;
      }
      // New records are searched through a throwaway Registry holding only them, so content
      // already reported is not scanned again; Registry.Add skips records with an empty team, id
      // or text.
      Registry localization = new Registry();
      foreach (var e in records)
      {
        localization.Add(e.teamid, e.contentid, e.text);
      }
      Search(args, localization, ref foundCount);
    }

    private void Search(Worker.Input.RunArgs args, Registry r, ref int foundCount)
    {
      TeamRegistry tr = r.GetTeam(opts.team);
      if (tr == null)
      {
        return;
      }
      // Partial results are flushed after each second of scanning, or when the results object is
      // full, so early matches reach the caller without waiting for the whole team.
      DateTime timeout = DateTime.Now.AddSeconds(1);
      LocalSearchResults found = null;
      foreach (var kvp in tr.records)
      {
        if (ct.IsCancellationRequested)
        {
          return;
        }
        if (filter.Accept(kvp.Value))
        {
          if (found == null)
          {
            found = new LocalSearchResults(ct, resultFn);
          }
          found.AddContentid(kvp.Key);
          foundCount++;
          if (foundCount >= MAX_FOUND)
          {
            // Stops at the cap; the ids gathered so far are still flushed below.
            break;
          }
          if (found.isReady || DateTime.Compare(DateTime.Now, timeout) >= 0)
          {
            Flush(args, found);
            found = null;
            Thread.Sleep(100);
            timeout = DateTime.Now.AddSeconds(1);
          }
        }
      }
      // Flushes the remainder; Flush returns at once on null.
      Flush(args, found);
    }

    private void Flush(Worker.Input.RunArgs args, LocalSearchResults results)
    {
      if (args.output == null || results == null || !results.hasResults)
      {
        return;
      }
      results.Sort();
      string[] contentIds = results.sortedContentIds;
      // Sends ids four at a time with a 250 ms pause between chunks, rechecking cancellation
      // around the pause; for example, 10 ids go out as 4, 4 and 2.
      for (int i = 0; i < contentIds.Length; i += 4)
      {
        int length = contentIds.Length - i;
        if (length > 4)
        {
          length = 4;
        }
        if (ct.IsCancellationRequested)
        {
          return;
        }
        if (i > 0)
        {
          Thread.Sleep(250);
        }
        if (ct.IsCancellationRequested)
        {
          return;
        }
        args.output.Push(results.Subset(i, length));
      }
    }
  }
}
