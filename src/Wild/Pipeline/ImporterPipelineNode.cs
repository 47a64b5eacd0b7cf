/*
 * Base for one step in an import graph. Each node owns input and output pins, a set of linked
 * downstream nodes, and running, finished and canceled flags that Begin, End and Finish drive. A
 * runner calls Run once every input pin is set, and Run must call Begin first and Finish last;
 * Finish closes the node's progress segment and raises OnFinished. RunArgs is a single bag shared
 * by every node in a run, holding a report, keyed values and cleanup callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Wild.Assets;
using Debug = UnityEngine.Debug;

namespace Wild.Pipeline
{
	public abstract class ImporterPipelineNode : Port.ICancelable
	{
		public string id = "";
		public abstract string friendlyName { get; }
		public List<ImporterPipelinePin> inPins = new List<ImporterPipelinePin>();
		public List<ImporterPipelinePin> outPins = new List<ImporterPipelinePin>();

		/// <summary>
		/// ConnectTo fills this with the target node, so it holds the nodes this one feeds, and
		/// GetSortedDependencies ranks nodes from it.
		/// </summary>
		public HashSet<ImporterPipelineNode> dependencies = new HashSet<ImporterPipelineNode>();

		public int sort { get; private set; }
		public bool running { get; private set; }
		public bool finished { get; private set; }
		public bool canceled { get; private set; }
		public bool active => running && !finished && !canceled;
		public NodeResult results { get; private set; }

		public struct NodeResult
		{
			public Exception error;
			public bool successful => error == null;
			public NodeResult(Exception error)
			{
				this.error = error;
			}
		}

		public class RunArgs
		{
			// ICoroutineRunner to use
			public ICoroutineRunner coroutineRunner;

			// report in progress
			public Report report = new Report();

			// Cleanup actions will be run on the way out of the pipeline
			public IList<Action<Exception>> cleanupActions = new List<Action<Exception>>();

			private Dictionary<string, object> data;

			public bool GetBool(string key)
			{
				string s = GetString(key);
				// True only when the stored text starts with 't' or 'T', so "true", "T" and "tx"
				// all give true; a missing key gives false.
				if (string.IsNullOrEmpty(s) || s.Length < 1) return false;

				return s[0] == 't' || s[0] == 'T';
			}

			public string GetString(string key)
			{
				if (data == null) return null;

				if (data.TryGetValue(key, out object o))
				{
					// A value stored under this key that is not a string throws
					// InvalidCastException here, and Get<T> behaves the same for a mismatched T.
					return (string)o;
				}

				return null;
			}

			public void SetString(string key, string value)
			{
				if (data == null) data = new Dictionary<string, object>();
				data[key] = value;
			}

			public bool Get<T>(string key, T def, out T val)
			{
				val = def;
				if (data == null) return false;
				if (data.TryGetValue(key, out object o))
				{
					val = (T)o;
					return true;
				}

				return false;
			}

			public void Set<T>(string key, T value)
			{
				if (data == null) data = new Dictionary<string, object>();
				data[key] = value;
			}

			public void RunCleanup(Exception error)
			{
				// Runs the callbacks newest first, then clears the list so each registration runs
				// once.
				for (int i = cleanupActions.Count; i > 0; i--)
				{
					cleanupActions[i - 1].Invoke(error);
				}
				cleanupActions.Clear();
			}

			public void Reset()
			{
				report.Clear();
				cleanupActions.Clear();
				data?.Clear();
			}
		}

		protected ImporterPipelineNode()
		{
		}

		/**
		 * Called only when node dependencies are done. It is synchronous.
		 * It should call the Begin() method at the beginning,
		 * and Finish when done.
		 */
		public abstract void Run(RunArgs args);

		public Action<ImporterPipelineNode, NodeResult> OnFinished;

		public Port.Progress progress;
		public int progressSegment;

		/// <summary>
		/// Orders by descending sort, so a node with sort 5 comes before one with sort 3.
		/// </summary>
		public static int DependentSort(ImporterPipelineNode n0, ImporterPipelineNode n1)
		{
			return n1.sort - n0.sort;
		}

		virtual public void Cancel()
		{
			canceled = true;
			End();
		}

		bool Port.ICancelable.IsCanceled()
		{
			return canceled;
		}

		/// <summary>
		/// A node with no dependencies gets int.MaxValue, and every other node gets one less than
		/// its lowest dependency; a sort of 0 means the value is not yet computed. For a chain A to
		/// B to C built with ConnectTo, C gets MaxValue, B gets MaxValue-1 and A gets MaxValue-2,
		/// and nodes receives them in the order C, B, A.
		/// </summary>
		public int GetSortedDependencies(List<ImporterPipelineNode> nodes)
		{
			int min = int.MaxValue;

			foreach (ImporterPipelineNode n in dependencies)
			{
				if (n.sort == 0) min = Math.Min(n.GetSortedDependencies(nodes) - 1, min);
				else min = Math.Min(n.sort - 1, min);
			}

			nodes.Add(this);
			sort = min;
			return min;
		}

		public void GatherAllDependentNodes(HashSet<ImporterPipelineNode> nodes)
		{
			// HashSet.Add returns false for a node already seen, which stops the walk on shared or
			// cyclic links.
			if (!nodes.Add(this)) return;

			// recurse
			foreach (ImporterPipelinePin o in outPins)
			{
				foreach (ImporterPipelinePin pin in o.nextPins)
				{
					pin.node.GatherAllDependentNodes(nodes);
				}
			}
		}

		/**
		 * Connects an output pin of this node to an input pin of the given node.
		 */
		public ImporterPipelineNode ConnectTo(ImporterPipelineNode node, int myPinIndex = 0, int theirPinIndex = 0)
		{
			ImporterPipelinePin outPin = outPins[myPinIndex];
			ImporterPipelinePin inPin = node.inPins[theirPinIndex];

			outPin.nextPins.Add(inPin);
			dependencies.Add(node);

			// Returns the target so calls can be chained, as in a.ConnectTo(b).ConnectTo(c); a pin
			// index out of range throws.
			return node;
		}

		public virtual void AllocateProgressSegments(Port.Progress progress)
		{
			this.progress = progress;
			progressSegment = progress.AddSegment(1d);
		}

		public virtual void Stop()
		{
			// Only clears running; it neither sets finished nor closes the progress segment, so
			// readyToRun can report true again afterwards.
			running = false;
		}

		/**
		 * Must be called at beginning of Run()
		 */
		protected void Begin()
		{
			running = true;
			finished = false;
			Debug.LogFormat("PipelineNode \"{0}\" started", friendlyName);
			stopwatchTotal = Stopwatch.StartNew();
		}

		/**
		 * Must be called at end of Run() if successful.
		 */
		protected void End()
		{
			// The running guard limits End's logging and progress close to once per Begin, so
			// Cancel followed by Finish does not end the segment twice.
			if (!running) return;

			stopwatchTotal.Stop();
			float ms = stopwatchTotal.ElapsedMilliseconds;
			if (canceled)
			{
				Debug.LogFormat("PipelineNode \"{0}\" canceled after {1} ms", friendlyName, ms);
			}
			else
			{
				Debug.LogFormat("PipelineNode \"{0}\" took {1} ms", friendlyName, ms);
			}
			progress?.EndSegment(progressSegment);
			running = false;
		}

		protected void Finish(NodeResult results)
		{
			End();
			finished = true;
			this.results = results;
			OnFinished?.Invoke(this, results);
		}

		private Stopwatch stopwatchTotal;

		public IEnumerable<int> WaitingInputPins
		{
			get
			{
				for (int i = 0; i < inPins.Count; i++)
				{
					if (!inPins[i].isSet)
						yield return i;
				}
			}
		}

		public bool readyToRun
		{
			get
			{
				if (running) return false;

				// A node with no input pins is ready whenever it is not running; finished nodes
				// are not excluded here, which is why the runner checks finished first.
				foreach (ImporterPipelinePin pin in inPins)
				{
					if (!pin.isSet)
						return false;
				}

				return true;
			}
		}

		public void AddInPin(ImporterPipelinePin newPin)
		{
			newPin.node = this;
			inPins.Add(newPin);
		}

		public void AddOutPin(ImporterPipelinePin newPin)
		{
			newPin.node = this;
			outPins.Add(newPin);
		}
	}
}
