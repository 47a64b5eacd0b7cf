/*
 * Runs at most one operation at a time, steps it on each update, and reports its start and end to
 * Api. BeginOperation builds the op with a new progress and cancellation source, then stores it.
 * Update calls the op's Update while it runs. Once it stops, Update clears the container, ends its
 * progress and raises EndOperation with its id and exception.
 */
namespace Port {
	using Port.Lifecycle;
	using Port.Operations;
	using System;
	using System.Threading;
	class OperationLogic : IUpdater {
		internal OperationLogic(Api api) {
			api.lifecycle.AddUpdater(this, 0);
			this.api = api;
		}
		public void Update() {
			if (this.opContainer == null) {
				return;
			}
			if (this.opContainer.IsRunning) {
				this.opContainer.op.Update(this.api);
			} else {
				EndOperationArgs op = new EndOperationArgs {
					Id = this.opContainer.id,
					Error = this.opContainer.Exception
				};
				// The container is cleared before EndOperation, so a handler can begin a new
				// operation without hitting "Operation in progress".
				this.ClearOperation();
				this.api.EndOperation(op);
			}
		}
		public int BeginOperation(Func<ConstructOpParams, Op> constructor, OpCfgParams cfg = null) {
			if (constructor == null) {
				throw new Exception("Bad request");
			}
			if (this.opContainer != null) {
				throw new Exception("Operation in progress");
			}
			ConstructOpParams args = new ConstructOpParams();
			// The progress is named from counter before the later increment, so operation id n
			// owns the progress "tw/op/n".
			args.progress = this.StartProgress();
			args.cancellation = new CancellationTokenSource();
			Op op = constructor.Invoke(args);
			if (op == null) {
				// A null op releases its progress before throwing, and the counter does not
				// advance.
				this.api.EndProgress(args.progress.name);
				throw new Exception("Bad request");
			} else {
				// Assignment should be the last thing to do.
				this.opContainer = new OpContainer(this.counter++, op, args);
				BeginOperationArgs eventArgs = new BeginOperationArgs {
					Id = this.opContainer.id,
					ProgressChannel = this.opContainer.progress.channel,
					Cancellation = this.opContainer.cancellation,
					Cfg = cfg
				};
				this.api.BeginOperation(eventArgs);
				return this.opContainer.id;
			}
		}
		private void ClearOperation() {
			if (this.opContainer == null) {
				return;
			}
			this.api.EndProgress(this.opContainer.progress.name);
			this.opContainer = null;
		}
		private Progress StartProgress() {
			string name = "tw/op/" + this.counter.ToString();
			return this.api.StartProgress(name);
		}

		readonly Api api;
		OpContainer opContainer;
		int counter;
	}
}
