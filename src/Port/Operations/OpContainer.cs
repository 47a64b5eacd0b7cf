/*
 * Pairs an operation with its id and the progress and cancellation source it was built with, and
 * exposes the operation's running state and error.
 */
using System.Threading;

namespace Port.Operations {
  class OpContainer {
    public readonly int id;
    public readonly Op op;
    public readonly Progress progress;
    public readonly CancellationTokenSource cancellation;

    public bool IsRunning { get { return op.IsRunning; } }
    public System.Exception Exception { get { return op.Exception; } }

    internal OpContainer(int id, Op op, ConstructOpParams cp) {
      this.id = id;
      this.op = op;
      this.progress = cp.progress;
      this.cancellation = cp.cancellation;
    }
  }
}
