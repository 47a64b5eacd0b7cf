/*
 * Loads a SketchUp file in two stages. SkpSceneWork downloads s.wref on the download thread,
 * converts it and loads the model while reporting progress into three segments, and gathers
 * converter warnings and errors into a report. It then hands the converter to SkpSceneWorkOutput,
 * whose Run adds the report, builds materials through a MockRegistry and sets the model as the
 * status data, or marks the status canceled or failed. A failure in the first stage is stored on
 * status.error so the output can report it.
 */
using System;
using UnityEngine;
using Port.Worker;
using Port.Work;
using Sketchup.Unity;
using Wild.Mock.Unity;

namespace Wild.Assets
{
	public class SkpLoader : IGameObjectLoader
	{
		readonly Port.Api api;

		public SkpLoader(Port.Api api)
		{
			this.api = api;
		}

		public void LoadOn(GameObjectStatus s)
		{
			this.api.RunWork(new SkpSceneWork(this.api, s));
		}

	}

	public class SkpSceneWork : DownloadFile
	{
		GameObjectStatus status;
		Report report = new Report();

		public SkpSceneWork(Port.Api api, GameObjectStatus s)
		: base(api, s.wref, null, null, Thread.Download)
		{
			this.status = s;
		}

		void OnProgress(int segmentId, float progress)
		{
			this.status.progress.SetSegment(segmentId, progress);
		}

		protected override void OnDownloadOk(string filename)
		{
			try
			{
				// use same file for now.  In future we may need a different file
				// depending on the platform
				int convertSegment = this.status.progress.AddSegment(1);
				int loadModelSegment = this.status.progress.AddSegment(1);
				int textureProgressSegment = this.status.progress.AddSegment(1);

				var skpConverter = Converter.StartConvert(filename, Converter.ConvertOptions.LoadScene | Converter.ConvertOptions.LoadTopLevelInstancedComponents);
				this.status.progress.EndSegment(convertSegment);
				skpConverter.LoadModel(
					(float progress) =>
				{
					this.OnProgress(loadModelSegment, progress);
				},
				() =>
				{
					// The converter polls this callback, so a cancel request made during loading
					// can stop it.
					return this.status.cancelRequested;
				},
				"Sketchup Model"
				);
				this.status.progress.EndSegment(loadModelSegment);
				foreach (string warning in skpConverter.warnings)
				{
					this.report.LogMessage(warning.ToString());
				}
				foreach ((string message, Exception e) in skpConverter.errors)
				{
					this.report.LogMessage(message);
					this.report.LogException(e);
				}
				AddOutput(new SkpSceneWorkOutput(skpConverter, this.status, textureProgressSegment, report));
			}
			catch (Exception e)
			{
				// The error is stored on the status, and the output is still queued, with no
				// converter and segment -1, so that Run reports the failure.
				this.status.error = e;
				AddOutput(new SkpSceneWorkOutput(null, this.status, -1, this.report));
			}
		}
	}

	public class SkpSceneWorkOutput : Port.Worker.Output
	{
		private Converter skpConverter;
		private GameObjectStatus status;
		private Report report;
		private int textureProgressSegment;

		public SkpSceneWorkOutput(Converter skpConverter, GameObjectStatus status, int textureProgressSegment, Report report)
		{
			this.skpConverter = skpConverter;
			this.status = status;
			this.textureProgressSegment = textureProgressSegment;
			this.report = report;
		}

		public override void Run(Port.Api api)
		{
			try
			{
				this.status.AddReport(this.report);

				if (this.status.error == null)
				{
					if (!this.status.cancelRequested)
					{
						// The texture segment is not ended here: it advances with
						// OnTextureProgress and is ended when the registry raises OnFinished.
						MockRegistry mockRegistry = new MockRegistry(Wildspace.fileRegistry, this.status.wref);

						mockRegistry.OnTextureProgress += (f) =>
						{
							this.status.progress.SetSegment(this.textureProgressSegment, f);
						};

						mockRegistry.OnFinished += () =>
						{
							this.status.EndProgressSegment(api, this.textureProgressSegment);
						};

						this.status.mockRegistry = mockRegistry;

						foreach (Wild.Mock.Unity.Material material in this.skpConverter.GetMaterials())
						{
							material.Construct(mockRegistry);
						}

						this.status.SetData(this.skpConverter.modelObject);
						this.status.SetOk();
					}
					else
					{
						// A cancel requested after loading still drops the result here, before
						// materials are built or data is set.
						this.status.SetCanceled();
					}
				}
				else
				{
					this.status.SetError(this.status.error);
				}
			}
			catch (Exception e)
			{
				this.status.SetError(e);
			}
			// The converter is ended after success, cancellation or error whenever one exists; it
			// is null only when the first stage failed.
			if (skpConverter != null)
			{
				Converter.EndConvert(this.skpConverter);
			}
		}
	}

}
