using System;
using UnityEngine;

namespace Wild.Pipeline
{
	public abstract class ImporterPipelineEndNode : ImporterPipelineNode
	{
		/**
		 * endNode's are expected to be able to output a pipeline run report
		 * when asked.
		 */
		public abstract PipelineRunner.EndArgs GetEndArgs();

		/// <summary>
		/// Copies each input pin's data to the output pin at the same index. There must be at least
		/// as many output pins as input pins, otherwise the exception finishes the node as failed.
		/// </summary>
		public override void Run(RunArgs args)
		{
			Begin();

			try
			{
				for (int i = 0; i < inPins.Count; i++)
				{
					outPins[i].data = inPins[i].data;
				}
			}
			catch (Exception e)
			{
				Finish(new NodeResult(e));
				return;
			}

			Finish(new NodeResult(null));
		}
	}
}
