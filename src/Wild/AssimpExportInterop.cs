/*
 * Lets managed code build an Assimp scene in unmanaged memory, one object at a time, and hand it
 * to export. Each wrapper struct holds a single native pointer, which comes from an Alloc entry
 * point such as aiSceneAlloc, aiNodeAlloc or aiMeshAlloc. Its setters forward to extern functions
 * in AssimpExportInterop and pass that pointer first. Nodes, meshes, materials and metadata are
 * built on their own and then attached to the scene by pointer or by pointer array. aiExportScene
 * takes the finished scene pointer together with a format id and a file name. Material values are
 * packed into byte arrays and tagged with an aiPropertyTypeInfo before one binary-property entry
 * point adds them.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using TriLib;

namespace Wild
{
/// <summary>
/// Sequential layout keeps r, g and b in that order as three packed floats, 12 bytes with no alpha
/// channel.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct aiColor3D
{
    public aiColor3D(float r, float g, float b)
    {
        this.r = r;
        this.b = b;
        this.g = g;
    }

    public float r;
    public float g;
    public float b;

    /// <summary>
    /// Unity's three-argument Color constructor sets alpha to 1, so converting a Color to aiColor3D
    /// and back loses its original alpha.
    /// </summary>
    public static explicit operator Color(aiColor3D aiColor3D)
    {
        return new Color(aiColor3D.r, aiColor3D.g, aiColor3D.b);
    }

    public static explicit operator aiColor3D(Color color)
    {
        return new aiColor3D(color.r, color.g, color.b);
    }
}

public struct AssimpScene
{
    public IntPtr ptr { get; private set; }

    public AssimpScene(IntPtr scenePtr)
    {
        ptr = scenePtr;
    }

    /// <summary>
    /// Wrapping does no allocation or check. A zero pointer gives a scene whose setters still pass
    /// IntPtr.Zero to native code; only Dispose skips it.
    /// </summary>
    public static explicit operator AssimpScene(IntPtr ptr)
    {
        return new AssimpScene(ptr);
    }

    public static implicit operator IntPtr(AssimpScene scene)
    {
        return scene.ptr;
    }

    public void SetRoot(AssimpNode node)
    {
        AssimpExportInterop.aiSceneSetRoot(this.ptr, node.ptr);
    }

    public void SetMetadata(AssimpMetadata metadata)
    {
        AssimpExportInterop.aiSceneSetMetadata(this.ptr, metadata.ptr);
    }

    /// <summary>
    /// The array length becomes the native count. An AssimpMesh stores nothing but its pointer, so
    /// both overloads send the same list of addresses. Position in this array is the mesh index
    /// that AssimpNode.SetMeshIndices refers to.
    /// </summary>
    public bool SetMeshes(AssimpMesh[] meshes)
    {
        return AssimpExportInterop.aiSceneSetMeshes(this.ptr, meshes.Length, meshes);
    }

    public bool SetMeshes(IntPtr[] meshes)
    {
        return AssimpExportInterop.aiSceneSetMeshes(this.ptr, meshes.Length, meshes);
    }

    /// <summary>
    /// The order of this array fixes the material indices that AssimpMesh.SetMaterialIndex refers
    /// to.
    /// </summary>
    public bool SetMaterials(AssimpMaterial[] materials)
    {
        return AssimpExportInterop.aiSceneSetMaterials(this.ptr, materials.Length, materials);
    }

    public bool SetMaterials(IntPtr[] materials)
    {
        return AssimpExportInterop.aiSceneSetMaterials(this.ptr, materials.Length, materials);
    }

    public void FlipHandednessZ()
    {
        AssimpExportInterop.aiScene_FlipHandednessZ(this.ptr);
    }

    /// <summary>
    /// These are structs, so Dispose zeroes ptr only on the copy it is called on. Any other copy
    /// still holds the freed address.
    /// </summary>
    public void Dispose()
    {
        if (ptr != IntPtr.Zero)
        {
            AssimpExportInterop.aiSceneFree(ptr);
            ptr = IntPtr.Zero;
        }    
    }
}

public struct AssimpNode: IDisposable
{
    public IntPtr ptr { get; private set; }

    public AssimpNode(IntPtr nodePtr)
    {
        ptr = nodePtr;
    }

    public void SetName(string name)
    {
        AssimpExportInterop.aiNodeSetName(this.ptr, name);
    }

    public void SetMetadata(AssimpMetadata metadata)
    {
        AssimpExportInterop.aiNodeSetMetadata(this.ptr, metadata.ptr);
    }

    /// <summary>
    /// Reads the name back through TriLib's import-side interop rather than through
    /// AssimpExportInterop, using the same pointer.
    /// </summary>
    public string GetName()
    {
        return TriLib.AssimpInterop.aiNode_GetName(ptr);
    }

    /// <summary>
    /// The array length is passed as the child count, so an empty array sends zero children.
    /// </summary>
    public void AddChildren(IntPtr[] children)
    {
        AssimpExportInterop.aiNodeAddChildren(this.ptr, children.Length, children);
    }

    /// <summary>
    /// Each value indexes the scene's mesh array as ordered by AssimpScene.SetMeshes.
    /// </summary>
    public void SetMeshIndices(int[] meshIndices)
    {
        AssimpExportInterop.aiNodeSetMeshIndices(this.ptr, meshIndices.Length, meshIndices);
    }

    public void SetTransform(aiMatrix4x4 transform)
    {
        AssimpExportInterop.aiNodeSetTransform(this.ptr, transform);
    }

    public static explicit operator AssimpNode(IntPtr ptr)
    {
        return new AssimpNode(ptr);
    }

    public static implicit operator IntPtr(AssimpNode node)
    {
        return node.ptr;
    } 

    public void Dispose()
    {
        if (ptr != IntPtr.Zero)
        {
            AssimpExportInterop.aiNodeFree(ptr);
            ptr = IntPtr.Zero;
        } 
    }
}

public struct AssimpMesh: IDisposable
{
    public IntPtr ptr { get; private set; }

    public AssimpMesh(IntPtr meshPtr)
    {
        ptr = meshPtr;
    }

    /// <summary>
    /// Unlike the scene and node wrappers, mesh wrapping from IntPtr is implicit, so a raw pointer
    /// such as the result of aiMeshAlloc can be assigned straight to an AssimpMesh.
    /// </summary>
    public static implicit operator AssimpMesh(IntPtr ptr)
    {
        return new AssimpMesh(ptr);
    }

    public static implicit operator IntPtr(AssimpMesh mesh)
    {
        return mesh.ptr;
    }

    public void SetMaterialIndex(int index)
    {
        AssimpExportInterop.aiMeshSetMaterialIndex(this.ptr, index);
    }

    /// <summary>
    /// Example: 9 indices with indicesPerPrim 3 sends 3 primitives, while 10 indices returns false
    /// without calling native code. An indicesPerPrim of 0 throws DivideByZeroException at the
    /// remainder check.
    /// </summary>
    public Boolean SetPrimitives(int indicesPerPrim, int[] indices)
    {
        if (indices.Length % indicesPerPrim != 0)
        {
            // number of indices isn't valid for these prims
            return false;
        }

        return AssimpExportInterop.aiMeshSetPrimitives(this.ptr, indices.Length / indicesPerPrim, indicesPerPrim, indices);
    }

    /// <summary>
    /// Treats null and zero-length arrays alike, so a caller can leave out an optional vertex
    /// channel either way.
    /// </summary>
    public static T[] NullIfEmpty<T>(T[] a)
    {
        if (a == null || a.Length == 0)
            return null;
        return a;
    }

    /// <summary>
    /// The positions array sets the vertex count. Each optional channel must be null, empty or
    /// exactly that long, or false is returned before anything is pinned. Example: 4 positions, 4
    /// normals and an empty colors array pass, with colors turned to null; 3 texcoords would fail.
    /// </summary>
    public Boolean SetVertices(Vector3[] positions, Vector3[] normals,
            Vector2[] texcoords, Color[] colors)
    {
        int count = positions.Length;

        normals = NullIfEmpty(normals);
        texcoords = NullIfEmpty(texcoords);
        colors = NullIfEmpty(colors);

        if (normals != null && normals.Length != count)
        {
            // normals didn't match vertices
            return false;
        }

        if (texcoords != null && texcoords.Length != count)
        {
            // texcoords didn't match vertices
            return false;
        }

        if (colors != null && colors.Length != count)
        {
            // colors didn't match vertices
            return false;
        }

        // Pinning stops the garbage collector from moving the arrays while native code reads them
        // through raw addresses. Vector3, Vector2 and Color are packed float structs, so each
        // array is a plain run of floats. These addresses stop being valid once the handles are
        // freed below.
        GCHandle positionsHandle = GCHandle.Alloc(positions, GCHandleType.Pinned);
        GCHandle normalsHandle = GCHandle.Alloc(normals, GCHandleType.Pinned);
        GCHandle texcoordsHandle = GCHandle.Alloc(texcoords, GCHandleType.Pinned);
        GCHandle colorsHandle = GCHandle.Alloc(colors, GCHandleType.Pinned);

        Boolean ret = AssimpExportInterop.aiMeshSetVertices(this.ptr,
            positions.Length, positionsHandle.AddrOfPinnedObject(),
            normalsHandle.AddrOfPinnedObject(), texcoordsHandle.AddrOfPinnedObject(),
            colorsHandle.AddrOfPinnedObject());

        colorsHandle.Free();
        texcoordsHandle.Free();
        normalsHandle.Free();
        positionsHandle.Free();

        return ret;
    }

    public void Dispose()
    {
        if (ptr != IntPtr.Zero)
        {
            AssimpExportInterop.aiMeshFree(ptr);
            ptr = IntPtr.Zero;
        }
    }
}

public struct AssimpMaterial: IDisposable
{
    public IntPtr ptr { get; private set; }

    public AssimpMaterial(IntPtr materialPtr)
    {
        ptr = materialPtr;
    }

    public static implicit operator AssimpMaterial(IntPtr ptr)
    {
        return new AssimpMaterial(ptr);
    }

    public static implicit operator IntPtr(AssimpMaterial material)
    {
        return material.ptr;
    }

    /// <summary>
    /// The overload is chosen by the C# type of val, and that choice sets the type tag: a literal 1
    /// is stored as an integer and 1f as a float.
    /// </summary>
    public bool AddProperty(string val, aiPropertyKey key)
    {
        return AssimpExportInterop.aiMaterialAddProperty(this.ptr, val, key);
    }

    public bool AddProperty(aiColor3D val, aiPropertyKey key)
    {
        return AssimpExportInterop.aiMaterialAddProperty(this.ptr, val, key);
    }

    public bool AddProperty(int val, aiPropertyKey key)
    {
        return AssimpExportInterop.aiMaterialAddProperty(this.ptr, val, key);
    }

    public bool AddProperty(float val, aiPropertyKey key)
    {
        return AssimpExportInterop.aiMaterialAddProperty(this.ptr, val, key);
    }

    public void Dispose()
    {
        if (ptr != IntPtr.Zero)
        {
            AssimpExportInterop.aiMaterialFree(ptr);
            ptr = IntPtr.Zero;
        }    
    }
}

public struct AssimpMetadata: IDisposable
{
    public IntPtr ptr { get; private set; }

    public AssimpMetadata(IntPtr metadataPtr)
    {
        ptr = metadataPtr;
    }

    public static implicit operator AssimpMetadata(IntPtr ptr)
    {
        return new AssimpMetadata(ptr);
    }

    public static implicit operator IntPtr(AssimpMetadata material)
    {
        return material.ptr;
    }

    public void Dispose()
    {
        if (ptr != IntPtr.Zero)
        {
            AssimpExportInterop.aiMetadataFree(ptr);
            ptr = IntPtr.Zero;
        }
    }

    public bool Add(string key, string value)
    {
        return AssimpExportInterop.aiMetadataAddString(this.ptr, key, value);
    }

    /// <summary>
    /// Writes at an explicit slot index, for metadata allocated with a fixed propCount through
    /// aiMetadataAlloc. Add is a separate native call that takes no index.
    /// </summary>
    public bool Set(uint index, string key, string value)
    {
        return AssimpExportInterop.aiMetadataSetString(this.ptr, index, key, value);
    }
}

/// <summary>
/// The key sent with every material property. The type and index are 0 for every key defined here
/// except texture keys built by aiMatKeyTexture.
/// </summary>
public struct aiPropertyKey
{
    public aiPropertyKey(string key, int type, int index)
    {
        this.key = key;
        this.type = type;
        this.index = index;
    }

    public string key;
    public int type;
    public int index;
}

public static class AssimpExportInterop
{
    /// <summary>
    /// Both names hold the same string, so helper functions and core Assimp functions all resolve
    /// from one native library named assimp.
    /// </summary>
    private const string DllPath = "assimp";
    private const string WSAssimpHelper = "assimp";

    /// <summary>
    /// Type tags passed with each binary material property. The helpers below use only Float,
    /// String and Integer.
    /// </summary>
    public enum aiPropertyTypeInfo
    {
        aiPTI_Float   = 0x1,
		aiPTI_Double  = 0x2,
		aiPTI_String  = 0x3,
		aiPTI_Integer = 0x4,
		aiPTI_Buffer  = 0x5
    }

    /// <summary>
    /// This is set by a native call when the class is first touched, before the static constructor
    /// body runs, so the library must be loadable at that point. A load failure there surfaces as a
    /// TypeInitializationException.
    /// </summary>
    public static readonly Int32 aiNodeBytes = aiNodeSize();

    [DllImport(DllPath)]
    public static extern IntPtr aiGetLegalString ();

    [DllImport(DllPath)]
    public static extern int aiGetVersionMajor ();

    [DllImport(DllPath)]
    public static extern int aiGetVersionMinor ();

    [DllImport(DllPath)]
    public static extern int aiExportScene(IntPtr scenePtr, string formatId, string filename, uint preprocessing);

    [DllImport(DllPath)]
    public static extern void WildAssimpHelperVersion(out uint major, out uint minor);

    [DllImport(WSAssimpHelper)]
    public static extern IntPtr aiSceneAlloc();

    [DllImport(WSAssimpHelper)]
    public static extern void aiSceneFree(IntPtr scene);

    [DllImport(WSAssimpHelper)]
    public static extern void aiSceneSetRoot(IntPtr scene, IntPtr node);

    [DllImport(WSAssimpHelper)]
    public static extern void aiSceneSetMetadata(IntPtr scene, IntPtr metadata);

    [DllImport(WSAssimpHelper)]
    public static extern Boolean aiSceneSetMeshes(IntPtr scene, int numMeshes, IntPtr[] meshes);

    [DllImport(WSAssimpHelper)]
    public static extern Boolean aiSceneSetMeshes(IntPtr scene, int numMeshes, AssimpMesh[] meshes);

    [DllImport(WSAssimpHelper)]
    public static extern Boolean aiSceneSetMaterials(IntPtr scene, int numMaterials, IntPtr[] materials);

    [DllImport(WSAssimpHelper)]
    public static extern Boolean aiSceneSetMaterials(IntPtr scene, int numMaterials, AssimpMaterial[] materials);

    [DllImport(WSAssimpHelper)]
    public static extern IntPtr aiNodeAlloc();

    /// <summary>
    /// Binds the managed name aiNodeFree to the exported symbol aiNodefree, so renaming either side
    /// means keeping EntryPoint in step.
    /// </summary>
    [DllImport(WSAssimpHelper, EntryPoint = "aiNodefree")]
    public static extern void aiNodeFree(IntPtr node);

    [DllImport(WSAssimpHelper)]
    public static extern int aiNodeSize();

    /// <summary>
    /// LPUTF8Str marshals the name as null-terminated UTF-8, so non-ASCII node names keep their
    /// characters.
    /// </summary>
    [DllImport(WSAssimpHelper)]
    public static extern void aiNodeSetName(IntPtr node, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(WSAssimpHelper)]
    public static extern void aiNodeSetMetadata(IntPtr node, IntPtr metadata);

    [DllImport(WSAssimpHelper)]
    public static extern void aiNodeAddChildren(IntPtr parent, int numChildren, IntPtr[] children);

    [DllImport(WSAssimpHelper)]
    public static extern Boolean aiNodeSetMeshIndices(IntPtr node, int numIndices, int[] meshIndices);

    [DllImport(WSAssimpHelper)]
    public static extern void aiNodeSetTransform(IntPtr node, aiMatrix4x4 transform);

    [DllImport(WSAssimpHelper)]
    public static extern IntPtr aiMeshAlloc();

    [DllImport(WSAssimpHelper)]
    public static extern void aiMeshFree(IntPtr meshPtr);

    [DllImport(WSAssimpHelper)]
    public static extern int aiMeshSize();

    [DllImport(WSAssimpHelper)]
    public static extern Boolean aiMeshSetPrimitives(IntPtr mesh, int primCount, int indicesPerPrim,
                                                      int[] indices);
    [DllImport(WSAssimpHelper)]
    public static extern Boolean aiMeshSetVertices(IntPtr mesh, int vertexCount, IntPtr positions,
                                                    IntPtr normals, IntPtr texcoords,
                                                    IntPtr colors);

    [DllImport(WSAssimpHelper)]
    public static extern void aiMeshSetMaterialIndex(IntPtr mesh, int materialIndex);

    [DllImport(WSAssimpHelper)]
    public static extern IntPtr aiMaterialAlloc();

    [DllImport(WSAssimpHelper)]
    public static extern void aiMaterialFree(IntPtr material);

    /// <summary>
    /// Raw entry point that takes an explicit byte size. The wrapper further down fills size from
    /// data.Length and unpacks the key.
    /// </summary>
    [DllImport(WSAssimpHelper)]
    public static extern Boolean aiMaterialAddBinaryProperty(IntPtr material, byte[] data, int size,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key, int type, int index, aiPropertyTypeInfo typeInfo);

    [DllImport(WSAssimpHelper)]
    public static extern IntPtr aiMetadataAlloc(uint propCount);

    [DllImport(WSAssimpHelper)]
    public static extern IntPtr aiMetadataFree(IntPtr metadata);

    [DllImport(WSAssimpHelper)]
    public static extern Boolean aiMetadataAddString(IntPtr metadata,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string val);

    [DllImport(WSAssimpHelper)]
    public static extern Boolean aiMetadataSetString(IntPtr metadata, uint index,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string val);

    [DllImport(WSAssimpHelper)]
    public static extern void aiScene_FlipHandednessZ(IntPtr scene);

    /// <summary>
    /// Static field initializers run in text order, so the texture keys below call aiMatKeyTexture
    /// during type initialization, before the static constructor.
    /// </summary>
    public static readonly aiPropertyKey aiMatKeyName = new aiPropertyKey("?mat.name", 0, 0);
    public static readonly aiPropertyKey aiMatKeyTwoSided = new aiPropertyKey("$mat.twosided", 0, 0);
    public static readonly aiPropertyKey aiMatKeyColorDiffuse = new aiPropertyKey("$clr.diffuse", 0, 0);
    public static readonly aiPropertyKey aiMatKeyShadingModel = new aiPropertyKey("$mat.shadingm", 0, 0);
    public static readonly aiPropertyKey aiMatKeyShininess = new aiPropertyKey("$mat.shininess", 0, 0);
    public static readonly aiPropertyKey aiMatKeyShininessStrength = new aiPropertyKey("$mat.shinpercent", 0, 0);
    public static readonly aiPropertyKey aiMatKeyBumpScaling = new aiPropertyKey("$mat.bumpscaling", 0, 0);
    public static readonly aiPropertyKey aiMatKeyTextureDiffuse0 = aiMatKeyTexture(aiTextureType.aiTextureType_DIFFUSE, 0);
    public static readonly aiPropertyKey aiMatKeyTextureSpecular0 = aiMatKeyTexture(aiTextureType.aiTextureType_SPECULAR, 0);
    public static readonly aiPropertyKey aiMatKeyTextureNormal0 = aiMatKeyTexture(aiTextureType.aiTextureType_NORMALS, 0);
    public static readonly aiPropertyKey aiMatKeyTextureEmissive0 = aiMatKeyTexture(aiTextureType.aiTextureType_EMISSIVE, 0);

    /// <summary>
    /// Runs once, after all static field initializers, on first use of the class. It only logs the
    /// helper version to the Unity console and does not compare it against any expected value.
    /// </summary>
    static AssimpExportInterop()
    {
        uint helperMajor;
        uint helperMinor;

        WildAssimpHelperVersion(out helperMajor, out helperMinor);
        UnityEngine.Debug.Log("Wild Assimp Helper Version " + helperMajor + "." + helperMinor);
    }

    /// <summary>
    /// Every texture slot shares one key string and is told apart by type and index. For example,
    /// aiMatKeyTexture(aiTextureType_DIFFUSE, 0) gives type (int)aiTextureType_DIFFUSE and index 0.
    /// </summary>
    public static aiPropertyKey aiMatKeyTexture(aiTextureType type, int index)
    {
        return new aiPropertyKey("$tex.file", (int)type, index);
    }

    public static bool aiMaterialAddBinaryProperty(IntPtr material, byte[] data, aiPropertyKey key, aiPropertyTypeInfo typeInfo)
    {
        return aiMaterialAddBinaryProperty(material, data, data.Length, key.key, key.type, key.index, typeInfo);
    }

    /// <summary>
    /// Layout is a 4-byte length in machine byte order, then the UTF-8 bytes, then one zero byte
    /// that the length does not count. Example: "ab" gives length 2 and 4 + 2 + 1 = 7 bytes.
    /// </summary>
    public static bool aiMaterialAddProperty(IntPtr material, string val, aiPropertyKey key)
    {
        var strBytes = Encoding.UTF8.GetBytes(val);
        var data = BitConverter.GetBytes(strBytes.Length).Concat(strBytes).Append((byte)0x00).ToArray();

        return aiMaterialAddBinaryProperty(material, data, key, aiPropertyTypeInfo.aiPTI_String);
    }

    /// <summary>
    /// Packs r, g and b as three 4-byte floats, 12 bytes in all, tagged as Float.
    /// </summary>
    public static bool aiMaterialAddProperty(IntPtr material, aiColor3D color, aiPropertyKey key)
    {
        var data = BitConverter.GetBytes(color.r)
                    .Concat(BitConverter.GetBytes(color.g))
                    .Concat(BitConverter.GetBytes(color.b))
                    .ToArray();
        
        return aiMaterialAddBinaryProperty(material, data, key, aiPropertyTypeInfo.aiPTI_Float);
    }

    /// <summary>
    /// Sends the 4 bytes of the int in machine byte order, tagged as Integer.
    /// </summary>
    public static bool aiMaterialAddProperty(IntPtr material, int val, aiPropertyKey key)
    {
        var data = BitConverter.GetBytes(val);
        return aiMaterialAddBinaryProperty(material, data, key, aiPropertyTypeInfo.aiPTI_Integer);
    }

    /// <summary>
    /// Sends the 4 bytes of the float, tagged as Float, like each component of the color overload.
    /// </summary>
    public static bool aiMaterialAddProperty(IntPtr material, float val, aiPropertyKey key)
    {
        var data = BitConverter.GetBytes(val);
        return aiMaterialAddBinaryProperty(material, data, key, aiPropertyTypeInfo.aiPTI_Float);
    }
}
}
