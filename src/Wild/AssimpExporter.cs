using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Wild
{
/**
    Used to export Unity scenes into Assimp.
*/
public class AssimpExporter
{
    /*
        PRIVATE FIELDS
    */
    private readonly string	textureExtension = ".png";

    private string			outputPath;
    private string			outputDirectory;
    private string			relativeTexturePath;
    private bool			bakeColorToTexture;
    /// <summary>
    /// Negative alpha marks "no paint color"; ExportMaterials then falls back to the material's own
    /// color.
    /// </summary>
    private Color			paintColor = new Color(-1f, -1f, -1f, -1f);

    private AssimpScene		aiScene;
    private AssimpNode		aiSceneRoot;
    private AssimpMesh[]	aiSceneMeshes;
    private AssimpMaterial[]	aiSceneMaterials;

    /// <summary>
    /// Key is (mesh, submesh index, painted material), so a shared mesh drawn with the same
    /// material and paint maps to one aiMesh. Values are handed out as Count, so indices stay dense
    /// from 0.
    /// </summary>
    private Dictionary<Tuple<Mesh, int, PaintedMaterial>, int>	aiMeshMap = new Dictionary<Tuple<Mesh, int, PaintedMaterial>, int>();	// maps unity mesh onto aiMesh index
    private Dictionary<PaintedMaterial, int>				aiMaterialMap = new Dictionary<PaintedMaterial, int>();		// maps unity material onto aiMaterial index
    private Dictionary<Transform, IntPtr>				aiNodeMap = new Dictionary<Transform, IntPtr>();		// maps unity transform onto aiNode
    private Dictionary<BakedTexture, aiTextureInfo>			aiBakedTextureMap = new Dictionary<BakedTexture, aiTextureInfo>();	// maps unity texture onto baked texture info
    private Dictionary<Tuple<Texture2D, bool>, aiTextureInfo>		aiTextureMap = new Dictionary<Tuple<Texture2D, bool>, aiTextureInfo>();	// maps unity texture onto texture info
    private Dictionary<Tuple<Texture2D, Texture2D, float>, Tuple<Texture2D, Texture2D>> metallicToSpecularOps = new Dictionary<Tuple<Texture2D, Texture2D, float>, Tuple<Texture2D, Texture2D>>();

    /**
        Custom struct to key materials on meshes.
    */
    struct PaintedMaterial {
	public Material material;
	public Color color;

	public PaintedMaterial (Material material, Color color) {
		this.material = material;
		this.color = color;
	}

	/// <summary>
	/// An unset paint color (alpha &lt; 0) is left out of the hash, so unpainted uses of a material
	/// hash alike.
	/// </summary>
	public override int GetHashCode () {
		int hash = material.GetHashCode();
		if (color.a >= 0f) {
			hash ^= color.GetHashCode();
		}
		return hash;
	}
    }

    /**
        Custom struct to key baked textures on materials.
    */
    struct BakedTexture {
	public Texture2D texture;
	public Color color;

	public BakedTexture (Texture2D texture) {
		this.texture = texture;
		this.color = new Color(1f, 1f, 1f, 1f);
	}

	public BakedTexture (Texture2D texture, Color color) {
		this.texture = texture;
		this.color = color;
	}
    }

    /**
        Custom class with information on how to export the texture on which it's keyed.
    */
    class aiTextureInfo {
	public enum ExportState {
		None,
		Encoded,
		Exported,
	}

	public bool sRGB;
	public string filename;
	public ExportState state;
	public byte[] data;
    }

    class AssimpInteropException : Exception {
	public AssimpInteropException (string message) : base(message) {}
    }

    class AssimpNodeAllocationException : Exception {
	public AssimpNodeAllocationException (string message) : base(message) {}
    }

    interface IAssimpNodeAllocator {
	IntPtr[] AllocNodes (int count);
	IntPtr AllocNode ();
    }

    class AssimpNodeSimpleAllocator : IAssimpNodeAllocator {
	public IntPtr[] AllocNodes (int count) {
		IntPtr[] nodes = new IntPtr[count];
		int i = 0;
		for (; i < count; i++) {
			nodes[i] = AssimpExportInterop.aiNodeAlloc();
			if (nodes[i] == IntPtr.Zero) {
				break;
			}
		}
		if (i != count) {
			while (i > 0) {
				AssimpExportInterop.aiNodeFree(nodes[i--]);
			}
			throw new AssimpNodeAllocationException("Unable to alloc aiNode");
		}
		return nodes;
	}

	public IntPtr AllocNode () {
		IntPtr node = AssimpExportInterop.aiNodeAlloc();
		if (node == IntPtr.Zero) {
			throw new AssimpNodeAllocationException("Unable to alloc aiNode");
		}
		return node;
	}
    }

    /*
        PRIVATE METHODS
    */

    /**
    * Empties internal collections preparing for a new export.
    */
    protected void Clear()
    {
        // These maps carry indices and file names between steps. Clear them before reusing the
        // exporter for another export.
        aiNodeMap.Clear();
        aiMeshMap.Clear();
        aiMaterialMap.Clear();
        aiBakedTextureMap.Clear();
        aiTextureMap.Clear();
        metallicToSpecularOps.Clear();
    }

    /**
        Populate the Assimp model's meshes, setting up the material as well.
    */
    void PopulateNodeMeshes(Transform transform, AssimpNode node)
    {
	var meshRenderer = transform.gameObject.GetComponent<MeshRenderer>();
	var meshFilter = transform.gameObject.GetComponent<MeshFilter>();

	if (meshRenderer && meshFilter && meshFilter.sharedMesh) {
		var mesh = meshFilter.sharedMesh;
		var materials = meshRenderer.sharedMaterials;

		// either number of material slots or number of submeshes, whichever is least
		int count = Math.Min(mesh.subMeshCount, materials.Length);
		var matIndices = new List<int>(count);
		for (int i = 0; i < count; i++) {
			var material = materials[i];
			var paintedMaterial = new PaintedMaterial(material, paintColor);
			// Empty material slots are skipped, so the node may list fewer mesh indices than
			// count.
			if (material) {
				var pair = new Tuple<Mesh, int, PaintedMaterial>(mesh, i, paintedMaterial);
				int meshIndex;
				if (!aiMeshMap.TryGetValue(pair, out meshIndex)) {
					meshIndex = aiMeshMap.Count;
					aiMeshMap[pair] = meshIndex;
				}
				matIndices.Add(meshIndex);
			}
		}
		node.SetMeshIndices(matIndices.ToArray());
	}
    }

    /**
        Populate an Assimp node with a Unity transform, and all of its children transforms recursively.
    */
    void PopulateNode(Transform transform, AssimpNode node)
    {
	// An ExportInfo paint color applies to this transform and its subtree only. It is restored on
	// the way out so siblings keep the parent's color.
	Color prevPaintColor = paintColor;

	node.SetName(transform.name);

	int childCount = transform.childCount;
	// nodes[i] is paired with GetChild(i) in the loop below.
	var nodes = nodeAllocator.AllocNodes(transform.childCount);

        var exportInfo = transform.gameObject.GetComponent<ExportInfo>();
        if (exportInfo)
        {
            paintColor = exportInfo.paintColor;
        }

        node.SetTransform(UnityToAssimpMatrix(Matrix4x4.TRS(transform.localPosition, transform.localRotation, transform.localScale)));
	node.AddChildren(nodes);

	// Runs after paintColor is updated, so this node's own meshes use its ExportInfo color.
	PopulateNodeMeshes(transform, node);

	// iterate over children
	for (int i = 0; i < childCount; i++) {
		PopulateNode(transform.GetChild(i), (AssimpNode)nodes[i]);
	}

	paintColor = prevPaintColor;
    }

    /**
        Populate an Assimp model with a Unity transform, and all of its children transforms recursively.
    */
    void PopulateNodes (Transform root)
    {
	var sceneRoot = (AssimpNode)nodeAllocator.AllocNode();

	aiScene.SetRoot(sceneRoot);

	PopulateNode(root, sceneRoot);

	aiSceneRoot = sceneRoot;
    }

    /// <summary>
    /// Must run after LoadHierarchy, because the array size comes from aiMeshMap.Count.
    /// </summary>
    void AllocateAssimpMeshes ()
    {
	int count = aiMeshMap.Count;
	var meshes = new AssimpMesh[count];

	int i = 0;
	for (i = 0; i < count; i++) {
		IntPtr mesh = AssimpExportInterop.aiMeshAlloc();
		if (mesh == IntPtr.Zero) {
			break;
		}
		meshes[i] = (AssimpMesh)mesh;
	}
	Exception except = null;
	if (i != count) {
		except = new OutOfMemoryException("Unable to allocate aiMesh");
	}
	// SetMeshes is attempted only when every allocation succeeded.
	if (except == null && !aiScene.SetMeshes(meshes)) {
		except = new AssimpInteropException("aiScene.SetMeshes failed");
	}
	if (except != null) {
		while (i > 0) {
			meshes[i--].Dispose();
		}
		throw except;
	} else {
		aiSceneMeshes = meshes;
	}
    }

    /// <summary>
    /// Needs aiSceneMeshes allocated first. Each distinct painted material gets one dense index,
    /// shared by all meshes that use it.
    /// </summary>
    void PopulateMeshMaterials()
    {
	foreach (var kv in aiMeshMap) {
		var materialPair = kv.Key.Item3;
		int matIndex;
		if (!aiMaterialMap.TryGetValue(materialPair, out matIndex)) {
			matIndex = aiMaterialMap.Count;
			aiMaterialMap[materialPair] = matIndex;
		}
		aiSceneMeshes[kv.Value].SetMaterialIndex(matIndex);
	}
    }

    /// <summary>
    /// Sized by aiMaterialMap.Count, so PopulateMeshMaterials must have run.
    /// </summary>
    void AllocateAssimpMaterials ()
    {
	int count = aiMaterialMap.Count;
	var materials = new AssimpMaterial[count];

	int i = 0;
	for (; i < count; i++) {
		IntPtr mat = AssimpExportInterop.aiMaterialAlloc();
		if (mat == IntPtr.Zero) {
			break;
		}
		materials[i] = (AssimpMaterial)mat;
	}
	Exception except = null;
	if (i != count) {
		except = new OutOfMemoryException("Unable to allocate aiMesh");
	}
	if (except == null && !aiScene.SetMaterials(materials)) {
		except = new AssimpInteropException("Error setting aiMaterials");
	}
	if (except != null) {
		while (i > 0) {
			materials[i--].Dispose();
		}
		throw except;
	} else {
		aiSceneMaterials = materials;
	}
    }

    string GetBaseTextureName (Texture2D texture, string nameHint)
    {
	if (!string.IsNullOrEmpty(texture.name)) {
		nameHint = texture.name;
	}
	// The instance ID keeps same-named textures apart. Example: "rock" with ID -1234 becomes
	// "rock_FFFFFB2E".
	nameHint = string.Concat(nameHint, "_", String.Format("{0:X}", texture.GetInstanceID()));
	return nameHint;
    }

    string GetBakedTextureName (BakedTexture bakedTexture, string nameHint)
    {
	aiTextureInfo textureInfo;
	if (!aiBakedTextureMap.TryGetValue(bakedTexture, out textureInfo)) {
		// The tint's hash goes into the file name, so one texture baked with two tints gives two
		// files.
		int hash = bakedTexture.color.GetHashCode();
		textureInfo = new aiTextureInfo();
		string filename = string.Concat(relativeTexturePath, GetBaseTextureName(bakedTexture.texture, nameHint), "_", String.Format("{0:X}", hash), textureExtension);

		// Baked textures carry color, so they are always treated as sRGB.
		textureInfo.sRGB = true;
		textureInfo.filename = filename;
		textureInfo.state = aiTextureInfo.ExportState.None;

		aiBakedTextureMap[bakedTexture] = textureInfo;
	}
	return textureInfo.filename;
    }

    string GetExportedTextureName (Texture2D texture, bool sRGB, string nameHint)
    {
	// Keyed on the sRGB flag too, because EncodeTextures passes it on when making a readable copy.
	var cacheKey = new Tuple<Texture2D, bool>(texture, sRGB);
	aiTextureInfo textureInfo;
	if (!aiTextureMap.TryGetValue(cacheKey, out textureInfo)) {
		if (!string.IsNullOrEmpty(texture.name)) {
			nameHint = texture.name;
		}
		textureInfo = new aiTextureInfo();
		string filename = string.Concat(relativeTexturePath, nameHint, "_", String.Format("{0:X}", texture.GetInstanceID()), textureExtension);

		textureInfo.sRGB = sRGB;
		textureInfo.filename = filename;
		textureInfo.state = aiTextureInfo.ExportState.None;
		textureInfo.data = null;

		aiTextureMap[cacheKey] = textureInfo;
	}
	return textureInfo.filename;
    }

    void ExportMaterials ()
    {
	foreach (var kv in aiMaterialMap) {
		var paintedMaterial = kv.Key;
		var mat = paintedMaterial.material;
		var paintColor = paintedMaterial.color;
		var tintColor = (paintColor.a >= 0f) ? paintColor : mat.color;
		int matIndex = kv.Value;

		// update material with computed infos
		var aiMat = aiSceneMaterials[matIndex];

		// add name, and bake in the material color into the name
		// so that it is distinct on re-import.
		var name = string.Concat(mat.name, "_", String.Format("{0:X}", tintColor.GetHashCode()));
		aiMat.AddProperty(name, AssimpExportInterop.aiMatKeyName);

		// When baking, the tint is meant to be in the texture, so no diffuse color is written.
		if (!bakeColorToTexture) {
			// set material color
			aiMat.AddProperty((aiColor3D)tintColor, AssimpExportInterop.aiMatKeyColorDiffuse);
		}

		// default model
		// use the legacy default, it's most like the Unity model
		aiMat.AddProperty((int)aiShadingMode.aiShadingMode_Gouraud, AssimpExportInterop.aiMatKeyShadingModel);

		// default shininess out
		// these are unlikely to be used, and these are the defaults, but include them for completeness
		aiMat.AddProperty(0.0f, AssimpExportInterop.aiMatKeyShininess);
		aiMat.AddProperty(0.0f, AssimpExportInterop.aiMatKeyShininessStrength);

		// albedo
		Texture2D tex = mat.mainTexture as Texture2D;
		if (tex) {
			string imageFile;
			if (bakeColorToTexture) {
				var bakedTexture = new BakedTexture(tex, tintColor);
				imageFile = GetBakedTextureName(bakedTexture, "diffuse");
			} else {
				// Albedo is color data and is exported as sRGB.
				imageFile = GetExportedTextureName(tex, true, "diffuse");
			}

			aiMat.AddProperty(imageFile, AssimpExportInterop.aiMatKeyTextureDiffuse0);
		}

		// normal map
		Texture2D bumpMap = mat.GetTexture("_BumpMap") as Texture2D;
		if (bumpMap) {
			// Normal maps hold vector data, so they are exported as linear, not sRGB.
			string imageFile = GetExportedTextureName(bumpMap, false, "normal");
			aiMat.AddProperty(imageFile, AssimpExportInterop.aiMatKeyTextureNormal0);
			// normal map strength
			aiMat.AddProperty(mat.GetFloat("_BumpScale"), AssimpExportInterop.aiMatKeyBumpScaling);
		}
	}
    }

    void ExportMesh (AssimpMesh aiMesh, Mesh mesh, int submesh, int materialIndex)
    {
	//populate aiMesh
	if (mesh.GetTopology(submesh) != MeshTopology.Triangles) {
		return;
	}
	if (!aiMesh.SetPrimitives(3, mesh.GetIndices(submesh))) {
		throw new AssimpInteropException("AssimpMesh.SetPrimitives failed");
	}

	// vertex data
	if (!aiMesh.SetVertices(mesh.vertices, mesh.normals, mesh.uv, null)) {
		throw new AssimpInteropException("AssimpMesh.SetVertices failed");
	}
    }

    void EncodeTextures ()
    {
	foreach (var kv in aiTextureMap) {
		var texture = kv.Key.Item1;
		var texInfo = kv.Value;
		// EncodeToPNG throws on textures that are not CPU-readable. Those fall through to a
		// readable copy below.
		try {
			texInfo.data = texture.EncodeToPNG();
		} catch (Exception) {
			// ignored
		}

		if (texInfo.data == null) {
			texInfo.data = TextureOps.CopyToReadable(texture, !texInfo.sRGB).EncodeToPNG();
		}
		texInfo.state = aiTextureInfo.ExportState.Encoded;
	}
    }

    void WriteTextures ()
    {
	// This runs off the Unity main thread, so it only does file IO on data already encoded.
	foreach (var kv in aiTextureMap) {
		var texInfo = kv.Value;
		// Filenames are relative to the model's directory. FileMode.Create overwrites existing
		// files.
		using (var fileStream = new FileStream(outputDirectory + Path.DirectorySeparatorChar + texInfo.filename, FileMode.Create)) {
			fileStream.Write(texInfo.data, 0, texInfo.data.Length);
		}

		texInfo.state = aiTextureInfo.ExportState.Exported;
	}
    }

    void ExportMeshes ()
    {
	foreach (var kv in aiMeshMap) {
		ExportMesh(aiSceneMeshes[kv.Value], kv.Key.Item1, kv.Key.Item2, aiMaterialMap[kv.Key.Item3]);
	}
    }

    /*
        PUBLIC METHODS
    */

    IAssimpNodeAllocator nodeAllocator;

    /**
        Loads the specified transform hierarchy into the Assimp scene, but does not export it.
    */
    public void LoadHierarchy(Transform root)
    {
	// allocate the scene
	aiScene = (AssimpScene)AssimpExportInterop.aiSceneAlloc();
	if (aiScene == IntPtr.Zero) {
		throw new AssimpInteropException("Could not allocate aiScene");
	}

	// allocate scene metadata
	var metadata = (AssimpMetadata)AssimpExportInterop.aiMetadataAlloc(1);
	metadata.Set(0, "AuthoringTool", "Contoso Studio ( " + Version.userVersion + " )");

	// populate aiNodes
	nodeAllocator = new AssimpNodeSimpleAllocator();
	PopulateNodes(root);

	// set metadata on root node
	if (aiSceneRoot != IntPtr.Zero) {
		aiSceneRoot.SetMetadata(metadata);
	}
    }

    /**
        Exports the specified transform hierarchy into the Assimp file at the filename.
    */
    public void Export (Transform root, string formatId, string filename)
    {
	// allocate
	try {
		// vars
		outputPath = filename;
		outputDirectory = Path.GetDirectoryName(filename);
		var baseName = Path.GetFileNameWithoutExtension(filename);
		// Example: "out/car.fbx" puts textures under "out/car_data/textures/", and materials store
		// the relative "car_data/textures/..." path.
		var dataDir = baseName + "_data" + Path.DirectorySeparatorChar;
		var fullDataDir = outputDirectory + Path.DirectorySeparatorChar + dataDir;
		if (!Directory.Exists(fullDataDir))
		{
			Directory.CreateDirectory(fullDataDir);
		}
		relativeTexturePath = dataDir + "textures" + Path.DirectorySeparatorChar;
		var texRelToFilePath = outputDirectory + Path.DirectorySeparatorChar + relativeTexturePath;
		if (!Directory.Exists(texRelToFilePath))
		{
			Directory.CreateDirectory(texRelToFilePath);
		}


		// queue on unity main thread, and wait :o there is simply no better solution to this, had to do it

		var mreStep1 = new AutoResetEvent(false);
			// Unity objects may only be touched on the main thread. Steps that read them are
			// marshalled there and waited on, while Assimp allocation and file writes stay on this
			// thread.
			UnityThread.ExecuteOnMainThreadAndWait(mreStep1, () =>
			{
				// import the Unity scene graph
				LoadHierarchy(root);
			});

		// allocate meshes for the previous imported Unity scene graph
		AllocateAssimpMeshes();

		// allocate materials for the prreviously imported Unity scene graph
		UnityThread.ExecuteOnMainThreadAndWait(mreStep1, PopulateMeshMaterials);
		AllocateAssimpMaterials();
		UnityThread.ExecuteOnMainThreadAndWait(mreStep1, ExportMaterials);

		// export the meshes queue on unity main thread
		UnityThread.ExecuteOnMainThreadAndWait(mreStep1, ExportMeshes);

		// queue encode on unity main thread, and wait
		UnityThread.ExecuteOnMainThreadAndWait(mreStep1, EncodeTextures);

		// actually write the textures to disk
		WriteTextures();

		// process flags
		uint flags =
			(int)aiPostProcessSteps.aiProcess_FlipWindingOrder |
			(int)aiPostProcessSteps.aiProcess_MakeLeftHanded;

		// export
		if (AssimpExportInterop.aiExportScene(aiScene, formatId, filename, flags) != 0) {
			Debug.LogError("Error exporting scene");
		}

	// cleanup
	} finally {
		// The scene is disposed even when an earlier step throws.
		if (aiScene != IntPtr.Zero) {
			aiScene.Dispose();
		}
	}
    }

    /// <summary>
    /// Both types index as m[row][column], so this is a straight copy with no transpose.
    /// Translation stays in m03, m13 and m23.
    /// </summary>
    public static aiMatrix4x4 UnityToAssimpMatrix (Matrix4x4 um)
    {
	aiMatrix4x4 am = new aiMatrix4x4();
	am.m00 = um.m00; am.m01 = um.m01; am.m02 = um.m02; am.m03 = um.m03;
	am.m10 = um.m10; am.m11 = um.m11; am.m12 = um.m12; am.m13 = um.m13;
	am.m20 = um.m20; am.m21 = um.m21; am.m22 = um.m22; am.m23 = um.m23;
	am.m30 = um.m30; am.m31 = um.m31; am.m32 = um.m32; am.m33 = um.m33;
	return am;
    }

}
}
