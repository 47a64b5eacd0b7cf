using System;
using UnityEngine;

namespace Wild.Pipeline
{
	public abstract class ImporterPipelineStartNode : ImporterPipelineNode
	{
		/**
		 * Init() is called to prepare a pipeline to run, depositing new
		 * resources onto output pins to be processed by later nodes
		 */
		public abstract void Init(PipelineRunner.StartArgs startData);

		/// <summary>
		/// Copies each input pin's data to the output pin at the same index. It needs at least as
		/// many output pins as input pins, otherwise the node fails.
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
