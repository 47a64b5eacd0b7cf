/*
 * Names a pipeline and exposes its start and end nodes, which subclasses assign.
 */
namespace Wild.Pipeline
{
	public abstract class Pipeline
	{
		public ImporterPipelineStartNode startNode { get; protected set; }
		public ImporterPipelineEndNode endNode { get; protected set; }

		public abstract string friendlyName { get; }
	}
}
