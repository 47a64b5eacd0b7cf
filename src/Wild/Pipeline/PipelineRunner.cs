/*
 * Drives one pipeline at a time, advanced by polling Tick. StartPipeline gathers every node
 * reachable from the start node, gives each a progress segment and seeds the frontier with the
 * start node. On each tick, finished frontier nodes push their output data downstream and hand
 * their downstream nodes to the frontier, and ready nodes run synchronously. An empty frontier
 * ends the run with the end node's result. FinishPipeline runs the cleanups, closes progress,
 * picks the succeeded, failed or canceled callback and clears currentPipeline so that Tick stops.
 */
using Port;
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Wild.Pipeline
{
	public class PipelineRunner
	{
		// provided by the pipeline caller to start a run
		public class StartArgs
		{
		}

		// provided by pipeline to the caller when a run ends
		public class EndArgs
		{
			public Exception error;
			public bool successful { get; private set; }

			public EndArgs(bool successful, Exception error = null, Assets.Report report = null)
			{
				this.successful = successful;
				this.error = error;
			}
		}

		public Action<EndArgs> OnPipelineSucceeded;
		public Action<EndArgs> OnPipelineFailed;
		public Action<EndArgs> OnPipelineCanceled;

		HashSet<ImporterPipelineNode> execSet = new HashSet<ImporterPipelineNode>();
		HashSet<ImporterPipelineNode> nextNodes;
		Pipeline currentPipeline;
		Action<EndArgs> onPipelineFinished;
		/// <summary>
		/// Counts frontier visits in a row where a node is neither finished, ready nor running; any
		/// node that makes progress resets it to 0.
		/// </summary>
		int nodeAttempts;
		/// <summary>
		/// Used whenever the caller passed null args, so Run and the cleanups always get an object.
		/// </summary>
		readonly ImporterPipelineNode.RunArgs emptyArgs = new ImporterPipelineNode.RunArgs();
		ImporterPipelineNode.RunArgs args;

		private Api port => PortSdk.Instance.port;

		public void Tick()
		{
			if (currentPipeline != null)
			{
				TickPipeline();
			}
		}

		public bool canceled { get; private set; }
		public Port.Progress progress { get; private set; }

		void Log(string message)
		{
			Debug.Log(message);
		}

		/// <summary>
		/// Cancels every gathered node, including finished ones, on which Cancel only sets the
		/// flag, and then finishes with no error, so FinishPipeline takes the canceled branch.
		/// </summary>
		public void Cancel()
		{
			if (currentPipeline != null)
			{
				canceled = true;
				nextNodes.Clear();
				foreach (ImporterPipelineNode n in execSet)
				{
					n.Cancel();
				}
				FinishPipeline(new EndArgs(false));
			}
		}

		public void StartPipeline(Pipeline pipeline, ImporterPipelineNode.RunArgs args)
		{
			Log("Starting Pipeline: " + pipeline.friendlyName);
			execSet.Clear();
			pipeline.startNode.GatherAllDependentNodes(execSet);
			progress = port.StartProgress("import");
			foreach (var n in execSet)
			{
				n.AllocateProgressSegments(progress);
			}

			nextNodes = new HashSet<ImporterPipelineNode>();
			nextNodes.Add(pipeline.startNode);
			nodeAttempts = 0;
			canceled = false;
			this.args = args;

			currentPipeline = pipeline;
		}

		void TickPipeline()
		{
			if (nextNodes.Count > 0)
			{
				HashSet<ImporterPipelineNode> remove = new HashSet<ImporterPipelineNode>();
				HashSet<ImporterPipelineNode> next = new HashSet<ImporterPipelineNode>();
				// Additions and removals are collected in next and remove and applied after the
				// loop, because changing nextNodes during this foreach would throw.
				foreach (ImporterPipelineNode node in nextNodes)
				{
					// Run completes synchronously, but its outputs are transferred only on a later
					// tick: tick 1 runs the start node, tick 2 sees it finished and adds its
					// downstream nodes, and tick 3 runs them.
					if (node.finished)
					{
						nodeAttempts = 0;
						remove.Add(node);

						foreach (ImporterPipelinePin pinOut in node.outPins)
						{
							if (pinOut.nextPins.Count > 0)
							{
								pinOut.TransferDataToNextNode();
								foreach (ImporterPipelinePin pinIn in pinOut.nextPins)
								{
									next.Add(pinIn.node);
								}
							}
						}
					}
					else if (node.readyToRun)
					{
						nodeAttempts = 0;
						node.OnFinished = FinishNode;
						node.Run(args ?? emptyArgs);
					}
					else if (node.running)
					{
						nodeAttempts = 0;
					}
					else
					{
						// The count rises once per blocked node visited, not once per tick. With
						// three blocked nodes it reaches 11, which exceeds 10, on the second node
						// of the fourth tick.
						nodeAttempts++;
						if (nodeAttempts > 10)
						{
							var waitingLog = "";
							foreach (var n in nextNodes)
							{
								waitingLog += $"{n.GetType().Name} is waiting on pins: {string.Join(", ", n.WaitingInputPins)}\n";
							}
							Debug.LogError("Unable to run any more nodes. Aborting.\n" + waitingLog);

							FinishPipeline(new EndArgs(false, new Exception("To many attempts running a node. Aborting")));
							return;
						}
					}
				}

				foreach (ImporterPipelineNode node in remove)
				{
					if (nextNodes.Contains(node)) nextNodes.Remove(node);
					// A finished node that is also listed downstream of another finished node is
					// dropped from next as well, so it does not return to the frontier.
					if (next.Contains(node)) next.Remove(node);
				}

				foreach (ImporterPipelineNode node in next)
				{
					nextNodes.Add(node);
				}
			}
			else
			{
				Log("Ending Pipeline");
				// An empty frontier means every reached node has finished and passed its data on;
				// the run's outcome comes from the end node.
				FinishPipeline(currentPipeline.endNode.GetEndArgs());
			}
		}

		/// <summary>
		/// Acts only on failure. A successful node is noticed through its finished flag on the next
		/// tick. On failure it logs the error and each inner exception in turn, stops the frontier
		/// nodes and ends the run as failed.
		/// </summary>
		void FinishNode(ImporterPipelineNode node, ImporterPipelineNode.NodeResult nodeResult)
		{
			if (!nodeResult.successful)
			{
				Debug.LogError("Pipeline Error on node " + node.friendlyName);
				var e = nodeResult.error;
				while (e != null)
				{
					Debug.LogException(e);
					e = e.InnerException;
				}

				foreach (ImporterPipelineNode active in nextNodes)
				{
					active.Stop();
				}

				FinishPipeline(new EndArgs(false, nodeResult.error));
				return;
			}
		}

		public void FinishPipeline(EndArgs args)
		{
			(this.args ?? emptyArgs).RunCleanup(canceled ? new OperationCanceledException() : args.error);
			if (progress != null)
				port.EndProgress(progress.name);
			// Branch order matters: success wins first, then any error, then cancellation, and
			// anything else is reported as a warning and treated as failed. OnPipelineSucceeded
			// and OnPipelineFailed are invoked directly, so they must be assigned before a run
			// ends.
			if (args.successful)
			{
				OnPipelineSucceeded(args);
			}
			else if (args.error != null)
			{
				if (CanReport(args.error))
				{
					var report = new Port.Report(args.error, Port.Report.Level.Error);
					report.AddTag("system", "importer");
					port.Report(report);
				}
				OnPipelineFailed(args);
			}
			else if (canceled)
			{
				OnPipelineCanceled?.Invoke(args);
			}
			else
			{
				var report = new Port.Report("Pipeline finished under unusual circumstances", Port.Report.Level.Warning);
				report.AddTag("system", "importer");
				port.Report(report);
				OnPipelineFailed(args);
			}

			currentPipeline = null;
		}

		/// <summary>
		/// Returns false only when the inner exception is a FileTooLargeException; such failures
		/// still reach OnPipelineFailed but are not sent to port.Report.
		/// </summary>
		static bool CanReport(Exception ex)
		{
			if (ex == null) return true;
			if (ex.InnerException == null) return true;

			if (ex.InnerException is Port.FileTooLargeException)
			{
				return false;
			}

			return true;
		}
	}
}
