/*
 * Loads an SVF model as a chain of file requests that all feed one shared SVFCoordinator.
 * SVFLoader starts either with a manifest request, which picks the first SVF derivative matching
 * the requested 3D view, or directly with the root request for a plain path. Once the root file is
 * loaded, the root request queues requests for geometry metadata, the fragment list, materials,
 * every geometry pack and the layers file, with paths resolved against the root file's directory;
 * the materials request then queues one request per texture. Each coordinator load returns work
 * flags that queue mesh-baking jobs and/or emit the finished output, and failures end the load
 * with a finished output carrying the exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Port.Worker;
using Port.Work;

namespace Wild.Assets
{
	/// <summary>
	/// Base for each request whose downloaded file is handed to the coordinator; subclasses supply
	/// only OnFileOk, while status handling, error reporting and flag scheduling live here.
	/// </summary>
	public abstract class SVFFileRequestInput : ModelDerivativeFileRequest
	{
		/// <summary>
		/// Every request created from one root shares this instance, so each file's load result
		/// accumulates in the same coordinator, which decides when baking or finishing is due.
		/// </summary>
		protected SVFCoordinator coordinator;
		protected Port.Api api;

		public SVFFileRequestInput(Port.Api api, SVFCoordinator coordinator, Bim360Integration integration, string urn, string file, Input.ConstructArgs args)
		: base(integration, urn, file, args)
		{
			this.api = api;
			this.coordinator = coordinator;
		}

		/// <summary>
		/// Ends the whole load with this exception instead of a result.
		/// </summary>
		protected void SetError(Exception e)
		{
			AddOutput(new GameObjectFinishedOutput(this.coordinator.status, null, e));
		}

		/// <summary>
		/// Acts on the flags returned by a coordinator load; both may be set in one call.
		/// BakeMeshes queues one SVFBakeMeshInput per index from 0 to bakedMeshCount - 1 (a count
		/// of 3 queues 0, 1 and 2), each with fresh ConstructArgs rather than this request's
		/// cancelable setting. Finish emits a finished output with no error.
		/// </summary>
		protected void ScheduleSVFWork(SVFCoordinator.WorkFlags flags)
		{
			if (flags.HasFlag(SVFCoordinator.WorkFlags.BakeMeshes))
			{
				int count = this.coordinator.bakedMeshCount;
				for (int i = 0; i < count; ++i)
				{
					this.api.RunWork(new SVFBakeMeshInput(this.coordinator, i, new Input.ConstructArgs()));
				}
			}
			if (flags.HasFlag(SVFCoordinator.WorkFlags.Finish))
			{
				AddOutput(new GameObjectFinishedOutput(this.coordinator.status, null, null));
			}
		}

		/// <summary>
		/// A non-Ok status rethrows the stored exception, or a WildException naming the file when
		/// there is none; exceptions thrown inside OnFileOk land in the same catch, so every
		/// failure reaches SetError and none escapes to the worker.
		/// </summary>
		override public void OnFileStatus(Port.Work.FileRequestInput.FileRequestStatus status)
		{
			try
			{
				if (status == FileRequestInput.FileRequestStatus.Ok)
				{
					OnFileOk();
				}
				else
				{
					throw this.exception != null ? this.exception : new WildException("Request for " + this.file + " failed");
				}
			}
			catch (Exception e)
			{
				SetError(e);
			}
		}

		protected abstract void OnFileOk();

		/// <summary>
		/// Returns everything up to and including the last '/', falling back to '\\' only when
		/// there is no '/'. "a/b/0.svf" gives "a/b/"; "m\\x.svf" gives "m\\"; with no separator the
		/// index is -1, so Substring(0, 0) returns an empty string.
		/// </summary>
		protected static string GetFileOrURIDirectory(string file)
		{
			int lastSlashIdx = file.LastIndexOf('/');
			if (lastSlashIdx < 0)
			{
				lastSlashIdx = file.LastIndexOf('\\');
			}
			return file.Substring(0, lastSlashIdx + 1);
		}
	}

	public class SVFRootRequestInput : SVFFileRequestInput
	{
		private readonly string layerAssetid;
		private readonly string view3d;

		public SVFRootRequestInput(Port.Api api, SVFCoordinator coordinator, Bim360Integration integration, string layerAssetid, string urn, string view3d, string file, Input.ConstructArgs args)
		: base(api, coordinator, integration, urn, file, args)
		{
			this.layerAssetid = layerAssetid;
			this.view3d = view3d;
		}

		/// <summary>
		/// LoadRoot has to run first, because the metadata, fragment list, materials and geometry
		/// pack URIs read below come from the coordinator after the root file is parsed. All child
		/// requests share one args object carrying this request's cancelable setting.
		/// </summary>
		protected override void OnFileOk()
		{
			this.coordinator.LoadRoot(this.localPath);

			string fileDirectory = GetFileOrURIDirectory(file);

			Input.ConstructArgs args = new Input.ConstructArgs { cancelable = this.canceleable };
			string geomMetadataURI = fileDirectory + coordinator.geometryMetadataURI;
			api.RunWork(new SVFGeomMetaRequestInput(api, this.coordinator, this.integration, this.urn, geomMetadataURI, args));

			string fragListURI = fileDirectory + coordinator.fragmentListURI;
			api.RunWork(new SVFFragmentListRequestInput(api, this.coordinator, this.integration, this.urn, fragListURI, args));

			string materialsURI = fileDirectory + coordinator.materialsURI;
			api.RunWork(new SVFMaterialsRequestInput(api, this.coordinator, this.integration, this.urn, materialsURI, args));

			// One request per geometry pack; the pack index travels with it so the coordinator
			// knows which pack each downloaded file belongs to.
			foreach ((int geomPackIndex, string uri) in coordinator.geometryPackURIs)
			{
				string geomPackURI = fileDirectory + uri;
				api.RunWork(new SVFGeomPackRequestInput(geomPackIndex, api, this.coordinator, this.integration, this.urn, geomPackURI, args));
			}

			// The layers request is built from the layer asset id and view instead of a path under
			// the root directory.
			api.RunWork(new WildLayersFileRequestInput(api, this.coordinator, this.integration, layerAssetid, this.urn, this.view3d, args));
		}
	}

	public class SVFMaterialsRequestInput : SVFFileRequestInput
	{
		public SVFMaterialsRequestInput(Port.Api api, SVFCoordinator coordinator, Bim360Integration integration, string urn, string file, Input.ConstructArgs args)
		: base(api, coordinator, integration, urn, file, args)
		{
		}

		protected override void OnFileOk()
		{
			// Flags from the materials load are acted on before any texture is requested; textures
			// never drive these flags, and a null textureURIs list means no texture requests are
			// queued.
			ScheduleSVFWork(this.coordinator.LoadMaterials(this.localPath));

			if (this.coordinator.textureURIs != null)
			{
				string fileDirectory = GetFileOrURIDirectory(this.file);
				Input.ConstructArgs args = new Input.ConstructArgs { cancelable = canceleable };
				foreach (string uri in coordinator.textureURIs)
				{
					string texFile = fileDirectory + uri;

					// The relative URI is kept as the texture's key, while the directory-prefixed
					// path is what gets downloaded.
					this.api.RunWork(new SVFTextureRequestInput(uri, this.api, this.coordinator, this.integration, this.urn, texFile, args));
				}
			}
		}
	}

	public class SVFFragmentListRequestInput : SVFFileRequestInput
	{
		public SVFFragmentListRequestInput(Port.Api api, SVFCoordinator coordinator, Bim360Integration integration, string urn, string file, Input.ConstructArgs args)
		: base(api, coordinator, integration, urn, file, args)
		{
		}

		protected override void OnFileOk()
		{
			ScheduleSVFWork(this.coordinator.LoadFragmentList(this.localPath));
		}
	}

	public class SVFGeomMetaRequestInput : SVFFileRequestInput
	{
		public SVFGeomMetaRequestInput(Port.Api api, SVFCoordinator coordinator, Bim360Integration integration, string urn, string file, Input.ConstructArgs args)
		: base(api, coordinator, integration, urn, file, args)
		{
		}

		protected override void OnFileOk()
		{
			ScheduleSVFWork(this.coordinator.LoadGeometryMetadata(this.localPath));
		}
	}

	public class SVFGeomPackRequestInput : SVFFileRequestInput
	{
		private int packIndex;

		public SVFGeomPackRequestInput(int packIndex, Port.Api api, SVFCoordinator coordinator, Bim360Integration integration, string urn, string file, Input.ConstructArgs args)
		: base(api, coordinator, integration, urn, file, args)
		{
			this.packIndex = packIndex;
		}

		protected override void OnFileOk()
		{
			ScheduleSVFWork(this.coordinator.LoadGeometryPack(this.packIndex, this.localPath));
		}
	}

	/// <summary>
	/// Texture downloads skip the base error handling: a failed status does nothing, so a missing
	/// texture neither emits an error nor ends the load.
	/// </summary>
	public class SVFTextureRequestInput : SVFFileRequestInput
	{
		private string relativeTexUri;

		public SVFTextureRequestInput(string relativeTexUri, Port.Api api, SVFCoordinator coordinator, Bim360Integration integration, string urn, string file, Input.ConstructArgs args)
		: base(api, coordinator, integration, urn, file, args)
		{
			this.relativeTexUri = relativeTexUri;
		}

		override public void OnFileStatus(Port.Work.FileRequestInput.FileRequestStatus status)
		{
			if (status == FileRequestInput.FileRequestStatus.Ok)
			{
				OnFileOk();
			}
		}

		protected override void OnFileOk()
		{
			// The image is not loaded here; an output is queued whose Run calls LoadImage on the
			// coordinator.
			this.AddOutput(new SVFTextureRequestOutput(this.coordinator, this.relativeTexUri, this.localPath));
		}
	}

	public class SVFTextureRequestOutput : Port.Worker.Output
	{
		SVFCoordinator coordinator;
		string uri;
		string localPath;

		public SVFTextureRequestOutput(SVFCoordinator coordinator, string uri, string localPath)
		{
			this.coordinator = coordinator;
			this.uri = uri;
			this.localPath = localPath;
		}
		/// <summary>
		/// The image is registered under the relative URI as it appeared in the materials list.
		/// </summary>
		public override void Run(Port.Api api) { this.coordinator.LoadImage(this.uri, this.localPath); }
	}

	/// <summary>
	/// Reads a Model Derivative manifest JSON, collects its SVF nodes and starts the root request
	/// for the first one found.
	/// </summary>
	public class ModelDerivativeManifestRequestInput : ModelDerivativeFileRequest
	{
		public struct SVFEntry
		{
			public string svfURN;
			public string svfGUID;
		}

		GameObjectStatus status;
		Port.Api api;

		private readonly string layerAssetid;
		private readonly string view3d;

		/// <summary>
		/// Filled in depth-first document order by ProcessDerivativeNode; only the first entry is
		/// used.
		/// </summary>
		public List<SVFEntry> svfEntries = new List<SVFEntry>();

		public ModelDerivativeManifestRequestInput(GameObjectStatus status, Port.Api api, Bim360Integration integration, string layerAssetid, string urn, string view3d, string file, Input.ConstructArgs args)
		: base(integration, urn, file, args)
		{
			this.api = api;
			this.status = status;
			this.layerAssetid = layerAssetid;
			this.view3d = view3d;
		}

		/// <summary>
		/// A node's role is its parent's name when the parent's role is "3d"; top-level entries get
		/// a null role. An SVF node is kept when view3d is null or empty or equals that role: under
		/// a parent {role:"3d", name:"View A"} it is kept for view3d "View A" or an empty view.
		/// Because the role comes only from the immediate parent, an SVF node deeper down gets a
		/// null role and is kept only when no view is requested.
		/// </summary>
		void ProcessDerivativeNode(Newtonsoft.Json.Linq.JObject obj, Newtonsoft.Json.Linq.JObject parent)
		{
			// determine this subtree's role if there is one
			string role = null;
			if (parent != null)
			{
				string parentRole = (string)parent["role"];
				string parentName = (string)parent["name"];
				if (!String.IsNullOrEmpty(parentRole) && parentRole == "3d" && !String.IsNullOrEmpty(parentName))
				{
					role = parentName;
				}
			}

			// add if it is an application/autodesk-svf node and it matches the desired role
			if (obj.TryGetValue("mime", out var mime) && (string)mime == "application/autodesk-svf")
			{
				if (String.IsNullOrEmpty(this.view3d) || this.view3d == role)
				{
					this.svfEntries.Add(new SVFEntry { svfURN = (string)obj["urn"], svfGUID = (string)obj["guid"] });
				}
			}

			if (obj.TryGetValue("children", out var childrenToken))
			{
				// The casts expect children to be an array of objects; any other shape throws
				// here, and the exception is caught in OnFileStatus and reported as a failure.
				var array = (Newtonsoft.Json.Linq.JArray)childrenToken;
				for (int i = 0; i < array.Count; i++)
				{
					this.ProcessDerivativeNode((Newtonsoft.Json.Linq.JObject)array[i], obj);
				}
			}
		}

		override public void OnFileStatus(Port.Work.FileRequestInput.FileRequestStatus status)
		{
			try
			{
				if (status == FileRequestInput.FileRequestStatus.Ok)
				{
					Newtonsoft.Json.Linq.JObject root = null;
					// The whole downloaded manifest is read into memory as one JObject before any
					// derivative is inspected.
					using (System.IO.Stream stream = System.IO.File.Open(this.localPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
					{
						using (System.IO.TextReader treader = new System.IO.StreamReader(stream))
						{
							using (var jreader = new Newtonsoft.Json.JsonTextReader(treader))
							{
								root = Newtonsoft.Json.Linq.JObject.Load(jreader);
							}
						}
					}

					// Stays "Bim360" unless a derivative has outputType "svf"; each such entry
					// overwrites it, so the last one wins, and the value is passed to the
					// coordinator.
					string primaryFormat = "Bim360";
					// A manifest without "derivatives" yields null here, and the Count access
					// below throws into the catch.
					var derivatives = (Newtonsoft.Json.Linq.JArray)root["derivatives"];
					for (int i = 0; i < derivatives.Count; i++)
					{
						Newtonsoft.Json.Linq.JObject entry = (Newtonsoft.Json.Linq.JObject)derivatives[i];
						ProcessDerivativeNode(entry, null);

						if ((string)entry["outputType"] == "svf")
						{
							// take the name of the main entry
							primaryFormat = (string)entry["name"];
						}
					}

					// On this path only a report is added to the status; no finished output is
					// emitted.
					if (svfEntries.Count == 0)
					{
						Report noChoicesReport = new Report();
						noChoicesReport.LogMessage(String.Format("Manifest for {0} has no SVF files", this.urn != null ? this.urn : file));
						this.status.AddReport(noChoicesReport);
					}
					else
					{
						SVFEntry firstEntry = this.svfEntries[0];
						// The trail and the coordinator are keyed by the manifest URN and the
						// first entry's GUID, and that entry's URN becomes the root file to
						// request.
						Port.Trail trail = new Port.Trail(this.urn, firstEntry.svfGUID);
						SVFCoordinator coordinator = new SVFCoordinator(this.status, primaryFormat, firstEntry.svfGUID, trail);
						this.api.RunWork(new SVFRootRequestInput(this.api, coordinator, this.integration, this.layerAssetid, this.urn, this.view3d, this.svfEntries[0].svfURN, new Input.ConstructArgs { cancelable = this.canceleable }));
					}
				}
				else
				{
					throw this.exception != null ? this.exception : new WildException("Request for " + (this.urn != null ? this.urn + " manifest" : this.file) + " failed");
				}
			}
			catch (System.Exception e)
			{
				AddOutput(new GameObjectFinishedOutput(this.status, null, e));
			}
		}
	}

	/// <summary>
	/// Feeds the layers file to the coordinator; it derives from LayersFileRequest, so it carries
	/// its own copy of the flag scheduling used by the SVF requests.
	/// </summary>
	public class WildLayersFileRequestInput : LayersFileRequest
	{
		Port.Api api;
		SVFCoordinator coordinator;

		public WildLayersFileRequestInput(Port.Api api, SVFCoordinator coordinator, Bim360Integration integration, string assetid, string urn, string view3d, Input.ConstructArgs args)
		: base(integration, assetid, urn, view3d, args)
		{
			this.api = api;
			this.coordinator = coordinator;
		}

		protected void ScheduleSVFWork(SVFCoordinator.WorkFlags flags)
		{
			if (flags.HasFlag(SVFCoordinator.WorkFlags.BakeMeshes))
			{
				int count = this.coordinator.bakedMeshCount;
				for (int i = 0; i < count; ++i)
				{
					this.api.RunWork(new SVFBakeMeshInput(this.coordinator, i, new Input.ConstructArgs()));
				}
			}
			if (flags.HasFlag(SVFCoordinator.WorkFlags.Finish))
			{
				AddOutput(new GameObjectFinishedOutput(this.coordinator.status, null, null));
			}
		}

		/// <summary>
		/// LoadLayers runs whatever the status is: a failed download passes a null filename, so the
		/// coordinator continues without layers instead of the load failing.
		/// </summary>
		override public void OnFileStatus(Port.Work.FileRequestInput.FileRequestStatus status)
		{
			string filename = null;
			if (status == FileRequestInput.FileRequestStatus.Ok)
			{
				filename = this.localPath;
			}

			ScheduleSVFWork(this.coordinator.LoadLayers(filename));
		}
	}

	/// <summary>
	/// Bakes one mesh by index as a separate work item; the coordinator's returned flags decide
	/// whether this bake is the one that completes the load.
	/// </summary>
	public class SVFBakeMeshInput : Input
	{
		private SVFCoordinator coordinator;
		private int meshIdx;

		public SVFBakeMeshInput(SVFCoordinator coordinator, int meshIdx, Input.ConstructArgs args)
		: base(args)
		{
			this.coordinator = coordinator;
			this.meshIdx = meshIdx;
		}

		public override Running Run(Input.RunArgs args)
		{
			SVFCoordinator.WorkFlags flags = this.coordinator.BakeMesh(this.meshIdx);
			if (flags.HasFlag(SVFCoordinator.WorkFlags.Finish))
			{
				args.output.Push(new GameObjectFinishedOutput(this.coordinator.status, null, null));
			}
			// Reports Finished whatever the flags, since one bake is always a single step.
			return Running.Finished;
		}
	}

	/// <summary>
	/// Chooses how loading starts: through the model-derivative manifest when the status has a
	/// remote reference, otherwise straight from the root file at s.wref.
	/// </summary>
	public class SVFLoader : IGameObjectLoader
	{
		readonly Port.Api api;

		public SVFLoader(Port.Api api)
		{
			this.api = api;
		}

		public void LoadOn(GameObjectStatus s)
		{
			Input input = null;
			if (s.remoteRef != null)
			{
				Bim360Integration integration = new Bim360Integration(this.api, "bim360");
				// The requested 3D view is read from the remote reference's "wview" value and used
				// to filter manifest nodes.
				string view3d = s.remoteRef.GetString("wview");
				input = new ModelDerivativeManifestRequestInput(s, this.api, integration, s.layerAssetid, s.remoteRef.wref, view3d, null, new Input.ConstructArgs());
			}
			else
			{
				string view3d = String.Empty;
				// With no manifest, the coordinator gets s.wref where the manifest path passes the
				// primary format, null GUID and trail, and the request has no integration or URN;
				// the empty view3d is forwarded later to the layers request.
				input = new SVFRootRequestInput(this.api, new SVFCoordinator(s, s.wref, null, null), null, s.layerAssetid, null, view3d, s.wref, new Input.ConstructArgs());
			}
			this.api.RunWork(input);
		}
	}

}
