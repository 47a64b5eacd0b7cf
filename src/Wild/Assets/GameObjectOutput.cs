namespace Wild.Assets
{
	// Hands a node a loader built on a worker thread to the main thread: it joins the loading GameObject and its coordinator hears of it
	public class GameObjectOutput : Port.Worker.Output
	{
		private readonly GameObjectStatus status;
		private readonly ICoordinator coord;
		private readonly UnityGameObject node;

		public GameObjectOutput(GameObjectStatus status, ICoordinator coord, UnityGameObject node)
		{
			this.status = status;
			this.coord = coord;
			this.node = node;
		}

		public override void Run(Port.Api api)
		{
			// Nothing is attached once the status has finished or when no node was built, and in
			// that case the coordinator is not told either.
			if (this.status.finished || this.node == null)
			{
				return;
			}

			this.status.AddNode(api, this.coord, this.node);
			if (this.coord != null)
			{
				this.coord.NodeAdded(this.node);
			}
		}
	}
}
