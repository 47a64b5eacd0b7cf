using System;

namespace Wild.Assets
{
	// Ends the load of a GameObject on the main thread: failed with the error, else ok (or canceled)
	public class GameObjectFinishedOutput : Port.Worker.Output
	{
		private readonly GameObjectStatus status;
		private readonly ICoordinator coord;
		private readonly Exception error;

		public GameObjectFinishedOutput(GameObjectStatus status, ICoordinator coord, Exception error)
		{
			this.status = status;
			this.coord = coord;
			this.error = error;
		}

		public override void Run(Port.Api api)
		{
			// A status that is already finished is left as it is, so a later output cannot change
			// its result.
			if (this.status.finished)
			{
				return;
			}

			if (this.error != null)
			{
				if (this.coord != null)
				{
					this.coord.LogException(this.error);
				}
				this.status.SetError(this.error);
				return;
			}

			// The coordinator is told the load finished before the status is set. A cancel request
			// turns a successful load into canceled.
			if (this.coord != null)
			{
				this.coord.Finished();
			}

			if (this.status.cancelRequested)
			{
				this.status.SetCanceled();
			}
			else
			{
				this.status.SetOk();
			}
		}
	}
}
