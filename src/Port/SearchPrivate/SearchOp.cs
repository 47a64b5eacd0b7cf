/*
 * Base for local and remote searches. It holds the cancellation source and its token, the shared
 * state, the options, a filter taken from opts.filter.Copy() once at construction, and the result
 * callback.
 */
using Port.Parse;
using Port.SearchPrivate;
using Port.Worker;
using System;
using System.Threading;

namespace Port.SearchPrivate
{
  /// <summary>
  /// SearchOp is a Worker Input class.
  /// </summary>

  internal abstract class SearchOp : Worker.Input
  {
    public readonly CancellationTokenSource cts = new CancellationTokenSource();
    protected readonly CancellationToken ct;
    protected readonly Shared shared;
    protected readonly SearchOpts opts;
    protected readonly StringFilter filter;
    protected readonly Action<SearchResultsArgs> resultFn;

    public SearchOp(
      Shared shared,
      SearchOpts opts,
      Action<SearchResultsArgs> resultFn
    ) : base(default(ConstructArgs))
    {
      // ct comes from cts, so cancelling cts stops every loop that checks ct.
      ct = cts.Token;
      this.shared = shared;
      this.opts = opts;
      filter = opts.filter.Copy();
      this.resultFn = resultFn;
    }
  }
}
