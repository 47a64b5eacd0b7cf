using System;
using System.Threading;
using Port.Worker;

namespace Port.SearchPrivate
{
  /// <summary>
  /// LocalSearchFinished gets its name because it is scheduled when work is done.
  /// </summary>

  internal class LocalSearchFinished : Output
  {
    private readonly CancellationToken ct;
    private readonly LocalBackChannel backChannel;

    public LocalSearchFinished(CancellationToken ct, LocalBackChannel backChannel)
    {
      this.ct = ct;
      this.backChannel = backChannel;
    }

    /// <summary>
    /// Runs after the op ends, even if it threw. Finished is called before the count of back
    /// channels is read.
    /// </summary>
    public override void Run(Api api)
    {
      backChannel.Finished();
      if (backChannel.shared.backChannels.Count < 1)
      {
        api._contentLogic.isRecursing = false;
      }
    }
  }
}
