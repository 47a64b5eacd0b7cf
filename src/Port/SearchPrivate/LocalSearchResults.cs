/*
 * Collects matching content ids, deduplicated by a HashSet. Once sorted and split into Subset
 * pieces, each piece runs on the API side and turns its ids into Content objects for the result
 * callback. Sort must be called before Subset, since Subset copies from sortedContentIds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Port.Worker;

namespace Port.SearchPrivate
{
  /// <summary>
  /// LocalSearchResults flushes found content to the AR client.
  /// </summary>

  internal class LocalSearchResults : Worker.Output
  {
    private readonly CancellationToken ct;

    private const int Capacity = 500;

    private readonly HashSet<string> uniqueContentids = new HashSet<string>();
    internal string[] sortedContentIds;
    private readonly Action<SearchResultsArgs> resultFn;

    /// <summary>
    /// Both read the unsorted set, which a Subset never fills, so they mean something only on the
    /// collecting instance.
    /// </summary>
    public bool isReady => uniqueContentids.Count >= Capacity;
    public bool hasResults => uniqueContentids.Count > 0;

    public LocalSearchResults(CancellationToken ct, Action<SearchResultsArgs> resultFn)
    {
      this.ct = ct;
      this.resultFn = resultFn;
    }

    public override void Run(Api api)
    {
      // A Subset is driven by sortedContentIds alone.
      if (ct.IsCancellationRequested || resultFn == null || sortedContentIds == null || sortedContentIds.Length < 1)
      {
        return;
      }

      var contents = new List<Content>();
      for (int i = 0; i < sortedContentIds.Length; ++i)
      {
        // Ids that are no longer found are skipped; the callback runs only when at least one id
        // resolves and the token is still not cancelled.
        Content c = api.FindContent(sortedContentIds[i]);
        if (c != null)
        {
          contents.Add(c);
        }
      }
      if (contents.Count > 0)
      {
        if (!ct.IsCancellationRequested)
        {
          resultFn(new SearchResultsArgs() { contents = contents.ToArray() });
        }
      }
    }

    public void AddContentid(string contentid)
    {
      uniqueContentids.Add(contentid);
    }

    internal LocalSearchResults Subset(int start, int length)
    {
      // Each piece shares the token and callback, so cancelling the search silences the pieces
      // too.
      LocalSearchResults other = new LocalSearchResults(ct, resultFn);
      other.sortedContentIds = new string[length];
      Array.Copy(sortedContentIds, start, other.sortedContentIds, 0, other.sortedContentIds.Length);
      return other;
    }

    internal void Sort()
    {
      sortedContentIds = new string[uniqueContentids.Count];
      int i = 0;
      foreach (var e in uniqueContentids)
      {
        sortedContentIds[i++] = e;
      }
      Array.Sort(sortedContentIds);
    }
  }
}
