/*
 * Holds one page of remote results as Prop objects. When run on the API side, it hands them to the
 * result callback unless the search was cancelled or the page is empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Port.SearchPrivate
{
  /// <summary>
  /// RemoteSearchOutput is a Worker Output class.
  /// </summary>

  internal class RemoteSearchOutput : Worker.Output
  {
    private readonly CancellationToken ct;
    private readonly List<Content> contents = new List<Content>();
    private const int Capacity = 5;
    private readonly Action<SearchResultsArgs> resultFn;

    public bool isReady => contents.Count >= Capacity;

    public RemoteSearchOutput(CancellationToken ct, Action<SearchResultsArgs> resultFn)
    {
      this.ct = ct;
      this.resultFn = resultFn;
    }

    public override void Run(Api api)
    {
      if (ct.IsCancellationRequested || resultFn == null)
      {
        return;
      }
      if (contents.Count > 0)
      {
        resultFn(new SearchResultsArgs() { contents = contents.ToArray() });
      }
    }

    public void AddContentUpdate(ContentUpdate upd)
    {
      // Only PropUpdate entries are kept; other update types are dropped without notice.
      PropUpdate pu = upd as PropUpdate;
      if (pu != null)
      {
        pu.RefsFromUpdates();
        contents.Add(new Prop(pu));
      }
    }
  }
}
