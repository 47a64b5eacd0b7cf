/*
 * LoadRoot runs first: it records the URIs of the other files and sets the count of pending files.
 * Each Load method parses one file, then counts down in FileLoaded. The call that brings the count
 * to zero sizes the node array and asks for BakeMeshes, or finishes at once if there are no
 * fragments. BakeMesh is then called for each fragment index, and the bake that brings
 * pendingBakes to zero runs Finish, which parents the nodes under a model node. Textures arrive
 * separately through LoadImage and are set on the materials that GetMaterial has built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace Wild.Assets
{
	/// <summary>
	/// Gathers the files of an SVF model as they arrive (on worker threads), reads them with PellaLix's readers
	/// and bakes one node per fragment; it is the status's registry for the SVF's materials.
	/// </summary>
	public class SVFCoordinator : IGameObjectMockRegistry
	{
		/// <summary>
		/// Tells the caller what to schedule next: None while files or bakes are still pending,
		/// BakeMeshes once every file is in, and Finish once the model is assembled.
		/// </summary>
		[Flags]
		public enum WorkFlags
		{
			None = 0,
			BakeMeshes = 1,
			Finish = 2,
		}

		public readonly GameObjectStatus status;

		readonly string name;
		readonly Port.Trail? trail;
		readonly Report report = new Report();

		public string geometryMetadataURI { get; private set; }
		public string fragmentListURI { get; private set; }
		public string materialsURI { get; private set; }
		/// <summary>
		/// Each entry pairs a pack number with its URI. The number is parsed from the file name up
		/// to its first dot, so a URI ending in "3.pf" gives (3, uri).
		/// </summary>
		public readonly List<(int, string)> geometryPackURIs = new List<(int, string)>();
		public List<string> textureURIs { get; private set; }

		UnityEngine.Vector3 worldUp = UnityEngine.Vector3.up;
		/// <summary>
		/// Files still expected. FileLoaded decrements it under lock(this), so exactly one caller
		/// sees it reach zero.
		/// </summary>
		int pendingFiles;
		/// <summary>
		/// Fragments still to bake. It is decremented with Interlocked, so exactly one concurrent
		/// bake sees it reach zero.
		/// </summary>
		int pendingBakes;

		List<pellalix.Geometry> geometries;
		List<pellalix.Fragment> fragments;
		Dictionary<int, pellalix.Material> materials;
		/// <summary>
		/// Geometry packs are stored from several loader threads and read by bakes, so every access
		/// locks the dictionary.
		/// </summary>
		readonly Dictionary<int, pellalix.Mesh[]> packs = new Dictionary<int, pellalix.Mesh[]>();
		string[] layers;
		UnityGameObject[] nodes;

		/// <summary>
		/// GetMaterial fills this with one material per id, and Dispose destroys them.
		/// </summary>
		readonly Dictionary<int, UnityEngine.Material> engineMaterials = new Dictionary<int, UnityEngine.Material>();
		readonly Dictionary<string, UnityEngine.Texture> textures = new Dictionary<string, UnityEngine.Texture>();

		public SVFCoordinator(GameObjectStatus status, string name, string guid, Port.Trail? trail)
		{
			this.status = status;
			this.name = name;
			this.trail = trail;
			this.status.AddReport(this.report);
			this.status.mockRegistry = this;
		}

		/// <summary>
		/// Counts every fragment, including invisible ones that get no node, and is valid only
		/// after the fragment list has loaded.
		/// </summary>
		public int bakedMeshCount => fragments.Count;

		/// <summary>
		/// Read the root .svf (a zip of manifest.json and metadata.json): where the other files are, which way is up
		/// </summary>
		public void LoadRoot(string localPath)
		{
			// The zip is read from an in-memory copy opened with leaveOpen, so the same stream
			// survives the archive's disposal and can be rewound for the metadata read below.
			var svf = new MemoryStream(File.ReadAllBytes(localPath));
			using (var archive = new ZipArchive(svf, ZipArchiveMode.Read, true))
			{
				using (var reader = new StreamReader(archive.GetEntry("manifest.json").Open()))
				{
					JObject manifest = JObject.Parse(reader.ReadToEnd());
					foreach (JObject asset in (JArray)manifest["assets"])
					{
						string type = (string)asset["type"];
						string uri = (string)asset["URI"];
						if (type == "Autodesk.CloudPlatform.FragmentList")
						{
							fragmentListURI = uri;
						}
						else if (type == "Autodesk.CloudPlatform.GeometryMetadataList")
						{
							geometryMetadataURI = uri;
						}
						else if (type == "ProteinMaterials" && materialsURI == null)
						{
							materialsURI = uri;
						}
						else if (type == "Autodesk.CloudPlatform.PackFile")
						{
							geometryPackURIs.Add((int.Parse(Path.GetFileName(uri).Split('.')[0]), uri));
						}
					}
				}
			}
			// Reading the zip has moved the position, so the stream is rewound and ExtractMetadata
			// starts at the beginning of the archive bytes.
			svf.Seek(0, SeekOrigin.Begin);
			// Finish later rotates the model so that this direction maps to Unity's up.
			worldUp = Wild.Unity.Numerics.Convert(pellalix.Metadata.ExtractMetadata(svf)["WorldUpVector"]);

			// geometry metadata, fragment list, materials, the packs and the layers
			pendingFiles = 4 + geometryPackURIs.Count;
		}

		/// <summary>
		/// Each loader parses on the calling thread and then reports to FileLoaded; the flags it
		/// returns tell the caller whether baking should start.
		/// </summary>
		public WorkFlags LoadGeometryMetadata(string localPath)
		{
			geometries = new pellalix.GeometryReader(localPath).ParseGeometry();
			return FileLoaded();
		}

		public WorkFlags LoadFragmentList(string localPath)
		{
			fragments = new pellalix.FragmentReader(localPath).ParseFragments();
			return FileLoaded();
		}

		public WorkFlags LoadMaterials(string localPath)
		{
			materials = pellalix.MaterialReader.ParseMaterials(localPath);
			// Collects the distinct base-texture paths so that Complete can compare them with the
			// loaded textures. textureURIs stays null when no material has a texture.
			foreach (var material in materials.Values)
			{
				if (material.BaseTexture != null && !string.IsNullOrEmpty(material.BaseTexture.Path))
				{
					if (textureURIs == null)
					{
						textureURIs = new List<string>();
					}
					if (!textureURIs.Contains(material.BaseTexture.Path))
					{
						textureURIs.Add(material.BaseTexture.Path);
					}
				}
			}
			return FileLoaded();
		}

		public WorkFlags LoadGeometryPack(int packIndex, string localPath)
		{
			var meshes = new pellalix.MeshReader(localPath).ParseMeshes();
			lock (packs)
			{
				packs[packIndex] = meshes;
			}
			return FileLoaded();
		}

		/// <summary>
		/// A null filename still counts as an arrived file, so a model with no layers file can
		/// still finish, with layers left null.
		/// </summary>
		public WorkFlags LoadLayers(string filename)
		{
			if (filename != null)
			{
				layers = JArray.Parse(File.ReadAllText(filename)).ToObject<string[]>();
			}
			return FileLoaded();
		}

		WorkFlags FileLoaded()
		{
			lock (this)
			{
				if (--pendingFiles > 0)
				{
					return WorkFlags.None;
				}
			}
			// This runs outside the lock, only for the caller whose decrement reached zero, and it
			// relies on fragments having been loaded by then.
			nodes = new UnityGameObject[fragments.Count];
			pendingBakes = fragments.Count;
			// With no fragments there is nothing to bake, so the model is assembled immediately.
			return pendingBakes > 0 ? WorkFlags.BakeMeshes : Finish();
		}

		/// <summary>
		/// Make the node of fragment meshIdx: its transform and its mesh
		/// </summary>
		public WorkFlags BakeMesh(int meshIdx)
		{
			pellalix.Fragment fragment = fragments[meshIdx];
			// An invisible fragment leaves its slot null but still counts down pendingBakes, so it
			// does not hold up the finish.
			if (fragment.visible)
			{
				var node = new UnityGameObject(fragment.DbId.ToString());
				// The matrix is split into a position from its fourth column, a rotation and
				// lossyScale. lossyScale cannot express skew.
				UnityEngine.Matrix4x4 m = fragment.transform.GetMatrix();
				node.transform.localPosition = m.GetColumn(3);
				node.transform.localRotation = m.rotation;
				node.transform.localScale = m.lossyScale;

				pellalix.Geometry geometry = geometries[fragment.geometryId];
				pellalix.Mesh[] pack;
				lock (packs)
				{
					packs.TryGetValue(geometry.packId, out pack);
				}
				// A missing pack, or an entity index past the end of the pack, gives no mesh. The
				// node is kept without a mesh and the gap is logged.
				pellalix.Mesh mesh = pack != null && geometry.entityId < pack.Length ? pack[geometry.entityId] : null;
				if (mesh != null)
				{
					node.mockMesh = NewMesh(mesh, fragment.materialId);
					status.IncrementRawVertexCount(mesh.vcount);
					status.IncrementRawTriangleCount(mesh.tcount);
				}
				else
				{
					LogMessage("No mesh " + geometry.entityId + " in " + geometry.packName + " for fragment " + meshIdx);
				}
				nodes[meshIdx] = node;
			}

			// Only the bake that brings the count to zero assembles the model; every other bake
			// returns None.
			if (System.Threading.Interlocked.Decrement(ref pendingBakes) > 0)
			{
				return WorkFlags.None;
			}
			return Finish();
		}

		UnityMesh NewMesh(pellalix.Mesh mesh, int materialId)
		{
			// Positions come as flat xyz floats: vertex i uses entries 3i, 3i+1 and 3i+2. Normals
			// below use the same layout, and UVs use 2i and 2i+1.
			var vertices = new UnityEngine.Vector3[mesh.vcount];
			for (int i = 0; i < mesh.vcount; i++)
			{
				vertices[i] = new UnityEngine.Vector3(mesh.vertices[3 * i], mesh.vertices[3 * i + 1], mesh.vertices[3 * i + 2]);
			}
			var result = new UnityMesh { vertices = vertices };
			// A mesh with more than 65535 vertices gets 32-bit indices; for example, 70000
			// vertices use UInt32.
			if (mesh.vcount > 65535)
			{
				result.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			}
			if (mesh.GetMeshChannels().HasFlag(MeshChannels.Normal))
			{
				var normals = new UnityEngine.Vector3[mesh.vcount];
				for (int i = 0; i < mesh.vcount; i++)
				{
					normals[i] = new UnityEngine.Vector3(mesh.normals[3 * i], mesh.normals[3 * i + 1], mesh.normals[3 * i + 2]);
				}
				result.normals = normals;
			}
			// Only the first UV set is read.
			if (mesh.GetMeshChannels().HasFlag(MeshChannels.UV0))
			{
				float[] uvs = mesh.uvs[0].uvs;
				var uv = new UnityEngine.Vector2[mesh.vcount];
				for (int i = 0; i < mesh.vcount; i++)
				{
					uv[i] = new UnityEngine.Vector2(uvs[2 * i], uvs[2 * i + 1]);
				}
				result.uv = uv;
			}
			result.triangles = mesh.indices;
			// The mesh stores only the material id, and GetMaterial builds the engine material for
			// that id.
			result.AddMaterial(materialId);
			return result;
		}

		// All nodes under one node named for the model, turned so that the model's up is up
		WorkFlags Finish()
		{
			var model = new UnityGameObject(name);
			model.transform.localRotation = UnityEngine.Quaternion.FromToRotation(worldUp, UnityEngine.Vector3.up);
			foreach (var node in nodes)
			{
				if (node != null)
				{
					node.transform.SetParent(model.transform, false);
				}
			}
			// The model goes under the status's root. The layers and trail are copied into locals,
			// and each instance made from the root gets an AssetMetadata carrying them.
			var root = status.GetData();
			model.transform.SetParent(root.transform, false);
			string[] layerNames = layers;
			Port.Trail? metadataTrail = trail;
			root.OnInstance += (obj) =>
			{
				var assetData = obj.AddComponent<AssetMetadata>();
				assetData.layerNames = layerNames;
				assetData.metadataTrail = metadataTrail;
			};
			return WorkFlags.Finish;
		}

		/// <summary>
		/// Load a texture file of the materials (main thread)
		/// </summary>
		public void LoadImage(string uri, string localPath)
		{
			// The status keeps the listener handle. OnTexture ignores every call until the texture
			// has finished in the Ok state.
			var handle = Wildspace.fileRegistry.AddTextureListener(localPath, (TextureStatus s) => OnTexture(uri, s));
			status.AddTextureRef(handle);
		}

		void OnTexture(string uri, TextureStatus s)
		{
			if (!s.finished || s.state != Status.State.Ok)
			{
				return;
			}
			// The texture is stored for materials that GetMaterial makes later, and it is also set
			// on each existing material whose base texture path matches this uri.
			textures[uri] = s.texture;
			foreach (var kv in engineMaterials)
			{
				if (materials.TryGetValue(kv.Key, out var material) && material.BaseTexture != null && material.BaseTexture.Path == uri)
				{
					kv.Value.mainTexture = s.texture;
				}
			}
		}

		public void LogMessage(string msg)
		{
			lock (this.report)
			{
				this.report.LogMessage(msg);
			}
		}

		#region IGameObjectMockRegistry
		/// <summary>
		/// Materials are cached per id, so a repeat call returns the first material. An id not in
		/// the materials file, or a call made before that file has loaded, gives a plain Standard
		/// material, which is cached too.
		/// </summary>
		public UnityEngine.Material GetMaterial(int id, bool enableVertexColors)
		{
			if (engineMaterials.TryGetValue(id, out var result))
			{
				return result;
			}
			result = new UnityEngine.Material(UnityEngine.Shader.Find("Standard"));
			if (materials != null && materials.TryGetValue(id, out var material))
			{
				result.name = id.ToString();
				result.color = new UnityEngine.Color(material.Color.X, material.Color.Y, material.Color.Z,
					material.Transparent ? 1.0f - material.Transparency : material.Color.W);
				if (material.BaseTexture != null)
				{
					result.mainTextureScale = new UnityEngine.Vector2(material.BaseTexture.ScaleX, material.BaseTexture.ScaleY);
					if (textures.TryGetValue(material.BaseTexture.Path, out var texture))
					{
						result.mainTexture = texture;
					}
				}
			}
			engineMaterials[id] = result;
			return result;
		}

		/// <summary>
		/// True once at least as many textures have loaded as distinct paths were found; with no
		/// textured materials it is true at once.
		/// </summary>
		public bool Complete => textures.Count >= (textureURIs == null ? 0 : textureURIs.Count);

		public IEnumerable<UnityEngine.Material> GetMaterials()
		{
			return engineMaterials.Values;
		}

		public UnityEngine.Material this[Mock.Unity.Material mockMaterial] => null;

		public UnityEngine.Mesh this[UnityMesh mockMesh] => mockMesh.EngineMesh(false, true);

		/// <summary>
		/// Destroys only the materials built by GetMaterial; textures are not destroyed here.
		/// </summary>
		public void Dispose()
		{
			foreach (var material in engineMaterials.Values)
			{
				UnityEngine.Object.Destroy(material);
			}
			engineMaterials.Clear();
		}
		#endregion
	}
}
