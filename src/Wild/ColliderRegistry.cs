/*
 * Bakes physics collision data for meshes through a work runner, sharing one job per mesh among
 * all of its (id, callback) listeners. BakeMeshCollider finds or creates the mesh's ColliderJob
 * and queues work only when that job leaves Idle, so a mesh is baked once no matter how many
 * listeners join. The queued input bakes the mesh and pushes an output carrying any exception, and
 * the output's Run calls Finish to notify the listeners. ReleaseMeshCollider drops a listener and
 * forgets the job once it reports Cancelled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Port;
using static Wild.ColliderRegistry;

namespace Wild
{
	internal class ColliderRegistry
	{
		public delegate void ColliderJobCallback(uint id, Exception error);

		private readonly Port.IWorkRunner workRunner;
		/// <summary>
		/// Keyed by Mesh reference. An entry stays after its bake has finished until its last
		/// listener is released, so a late listener gets the stored result at once.
		/// </summary>
		Dictionary<Mesh, ColliderJob> s_colliderJobs = new Dictionary<Mesh, ColliderJob>();

		public int Count => s_colliderJobs.Count;

		public ColliderRegistry(Port.IWorkRunner workRunner)
		{
			this.workRunner = workRunner;
		}

		public void BakeMeshCollider(Mesh mesh, uint id, ColliderJobCallback callback)
		{
			if (!s_colliderJobs.TryGetValue(mesh, out ColliderJob job))
				s_colliderJobs[mesh] = job = new ColliderJob(mesh);
			// AddListener returns true only on the Idle to Pending step. For example, ids 1 and 2
			// on the same mesh queue a single work item.
			if (job.AddListener(id, callback))
				workRunner.RunWork(new ColliderJobInput(job));
		}

		public void ReleaseMeshCollider(Mesh mesh, uint id, ColliderJobCallback callback)
		{
			if (!s_colliderJobs.TryGetValue(mesh, out ColliderJob job))
				return;
			// Returns true once the last listener has left and the job is Cancelled. A cancelled
			// job that is still queued skips the bake in Run, and Finish ignores it.
			if (job.RemoveListener(id, callback))
				s_colliderJobs.Remove(mesh);
		}

		class ColliderJobInput : Port.Worker.Input
		{
			ColliderJob job;

			public ColliderJobInput(ColliderJob job) : base(new Port.Worker.Input.ConstructArgs())
			{
				this.job = job;
			}

			public override Port.Worker.Running Run(Port.Worker.Input.RunArgs args)
			{
				Exception error = null;
				try
				{
					job.Run();
				}
				catch (Exception e)
				{
					error = e;
				}
				args.output.Push(new ColliderJobOutput(job, error));
				return Port.Worker.Running.no;
			}
		}

		class ColliderJobOutput : Port.Worker.Output
		{
			private ColliderJob job;
			private Exception err;

			public ColliderJobOutput(ColliderJob job, Exception err)
			{
				this.job = job;
				this.err = err;
			}

			public override void Run(Port.Api api)
			{
				job.Finish(error: err);
			}
		}


		class ColliderJob
		{
			enum State
			{
				Idle,

				Error,
				Cancelled,

				Pending,
				Finished,
			}

			private State state = State.Idle;
			private Exception exception;
			private int meshInstanceId;
			private HashSet<(ColliderJobCallback, uint)> targets;

			public ColliderJob(Mesh mesh)
			{
				this.meshInstanceId = mesh.GetInstanceID();
			}

			bool Cancelled => state == State.Cancelled;
			bool Finished => state == State.Finished || state == State.Error;

			public bool AddListener(uint id, ColliderJobCallback callback)
			{
				if (targets == null)
				{
					targets = new HashSet<(ColliderJobCallback, uint)>();
				}

				targets.Add((callback, id));
				if (Finished)
				{
					// A listener added to a finished or failed job is answered immediately with
					// the stored exception, which is null on success, and no new work is queued.
					callback(id, exception);
				}
				else if (state == State.Idle)
				{
					state = State.Pending;
					return true;
				}
				return false;
			}

			public bool RemoveListener(uint id, ColliderJobCallback callback)
			{
				if (targets == null)
				{
					return false;
				}

				if (targets.Remove((callback, id)))
				{
					if (targets.Count == 0)
					{
						state = State.Cancelled;
					}
				}
				return state == State.Cancelled;
			}

			public void Finish(Exception error = null)
			{
				if (state == State.Pending)
				{
					state = error == null ? State.Finished : State.Error;
					this.exception = error;
					foreach (var (callback, id) in targets)
					{
						callback(id, error);
					}
				}
			}

			public void Run()
			{
				if (Cancelled)
					return;
				// The physics engine must assimilate updated vertex positions
				Physics.BakeMesh(this.meshInstanceId, false);
			}
		}
	}
}
