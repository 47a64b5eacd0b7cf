using System;
using System.IO;
using System.Net.Http;
using Port.Worker;

namespace Port.Work
{
	// Fetches one file on a worker thread, then hands its status (and localPath) to OnFileStatus
	public abstract class FileRequestInput : Input
	{
		public enum FileRequestStatus
		{
			Ok, Failed
		}

		protected readonly string file;
		protected string localPath;
		protected Exception exception;

		Async.Shuttle<Output> outputQueue;

		protected FileRequestInput(string file, Input.ConstructArgs args)
		: base(args)
		{
			this.file = file;
			this.channels = Thread.Download;
		}

		protected abstract string Fetch(Input.RunArgs args);

		public abstract void OnFileStatus(FileRequestStatus status);

		/// <summary>
		/// Fetch never escapes: a failure sets exception and reports Failed. OnFileStatus runs
		/// exactly once, and the task always finishes.
		/// </summary>
		public override Running Run(Input.RunArgs args)
		{
			outputQueue = args.output;
			FileRequestStatus status = FileRequestStatus.Ok;
			try
			{
				if (canceled)
				{
					throw new Rest.CanceledException();
				}
				localPath = Fetch(args);
			}
			catch (Exception e)
			{
				exception = e;
				status = FileRequestStatus.Failed;
			}
			OnFileStatus(status);
			outputQueue = null;
			return Running.Finished;
		}

		/// <summary>
		/// Outputs are accepted only while Run is active; outside it they are dropped.
		/// </summary>
		protected void AddOutput(Output output)
		{
			if (output == null || outputQueue == null)
				return;
			outputQueue.PushSafe(output);
		}

		// A local file as it is, else the server's asset of that id
		protected static string FetchAsset(string assetid)
		{
			if (File.Exists(assetid))
			{
				return assetid;
			}
			string dst = TempFile(assetid);
			HttpLogic.DownloadAsset(assetid, null, dst);
			return dst;
		}

		/// <summary>
		/// A unique name that keeps the extension: "b.json" gives "&lt;guid&gt;.json".
		/// </summary>
		protected static string TempFile(string name)
		{
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + Path.GetExtension(name));
		}

		internal static void Download(HttpRequestMessage msg, string dst)
		{
			// Blocks until the response arrives. A non-success status throws with the numeric
			// code, for example "failed: 404", before dst is created.
			HttpResponseMessage result = HttpLogic.GetClient().SendAsync(msg).Result;
			if (!result.IsSuccessStatusCode)
			{
				throw new Exception("Request for " + msg.RequestUri + " failed: " + (int)result.StatusCode);
			}
			using (var outstream = result.Content.ReadAsStreamAsync().Result)
			{
				using (var writestream = File.Open(dst, FileMode.Create))
				{
					outstream.CopyTo(writestream);
				}
			}
		}
	}

	// A file of a Model Derivative: its manifest (file null), a derivative of it, or a file beside the derivative.
	// Without an integration, file is a local file or an asset of the server.
	public abstract class ModelDerivativeFileRequest : FileRequestInput
	{
		protected readonly Bim360Integration integration;
		protected readonly string urn;

		protected ModelDerivativeFileRequest(Bim360Integration integration, string urn, string file, Input.ConstructArgs args)
		: base(file, args)
		{
			this.integration = integration;
			this.urn = urn;
		}

		protected override string Fetch(Input.RunArgs args)
		{
			if (integration == null)
			{
				return FetchAsset(file);
			}
			// With file null the manifest is fetched, so its temp file gets a ".json" extension.
			string dst = TempFile(file ?? "manifest.json");
			integration.Download(urn, file, dst, args);
			return dst;
		}
	}

	// The layers of a model: the server's asset assetid (none: the request fails)
	public abstract class LayersFileRequest : FileRequestInput
	{
		/// <summary>
		/// integration, urn and view3d are not used; only assetid matters.
		/// </summary>
		protected LayersFileRequest(Bim360Integration integration, string assetid, string urn, string view3d, Input.ConstructArgs args)
		: base(assetid, args)
		{
		}

		protected override string Fetch(Input.RunArgs args)
		{
			if (string.IsNullOrEmpty(file))
			{
				throw new Exception("No layers file");
			}
			return FetchAsset(file);
		}
	}
}
