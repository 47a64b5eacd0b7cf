using Sketchup.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Profiler = UnityEngine.Profiling.Profiler;
using Shader = UnityEngine.Shader;
using Object = Wild.Mock.Unity.Object;

namespace Sketchup.Unity
{
    using Unity = Wild.Mock.Unity;

    public class Converter : IDisposable
    {
        #region Static Fields / constants

        static readonly Color32 magenta = new Color32(0xFF, 0x00, 0xFF, 0xFF);

        static readonly Color32[] errorTextureData = new Color32[]
        {
            magenta,magenta,
            magenta,magenta,
        };

        static Unity.Material defaultMaterial;
        static Unity.Material DefaultMaterial
        {
            get
            {
                if (!defaultMaterial)
                {

                    defaultMaterial = new Unity.Material(Unity.Shader.Find("GLTF/PbrMetallicRoughness"));
                    defaultMaterial.name = "SketchupDefaultMaterial";
                }

                return defaultMaterial;
            }
        }

        static Unity.Material defaultMaterialDoubleSided;
        static Unity.Material DefaultMaterialDoubleSided
        {
            get
            {
                if (!defaultMaterialDoubleSided)
                {

                    defaultMaterialDoubleSided = new Unity.Material(Unity.Shader.Find("GLTF/PbrMetallicRoughness"));
                    defaultMaterialDoubleSided.name = "SketchupDefaultMaterial.DoubleSided";
                    defaultMaterialDoubleSided.SetInt("_Cull", /*UnityEngine.Rendering.CullMode.Off*/ 0);
                    defaultMaterialDoubleSided.EnableKeyword("_DOUBLE_SIDED");
                }

                return defaultMaterialDoubleSided;
            }
        }

        static Converter currentConverter;

        #endregion


        #region Types



        public struct Float3
        {
            public float x, y, z;

            public Float3(float x, float y, float z)
            {
                this.x = x;
                this.y = y;
                this.z = z;
            }

            public static Float3 operator *(Float3 float3, float scale)
            {
                return new Float3(float3.x * scale, float3.y * scale, float3.z * scale);
            }
            
            public static explicit operator Float3(UnityEngine.Vector3 v)
            {
                return new Float3(v.x, v.y, v.z);
            }
        }

        public struct Float2
        {
            public float x, y;

            public Float2(float x, float y)
            {
                this.x = x;
                this.y = y;
            }
            
            public static explicit operator Float2(UnityEngine.Vector2 v)
            {
                return new Float2(v.x, v.y);
            }
        }
        [Flags]
        public enum ConvertOptions
        {
            None = 0,
            LoadScene = 1 << 0,
            LoadTopLevelComponents = 1 << 1,
            LoadTopLevelInstancedComponents = 1 << 2,
        }
        public enum FaceSide
        {
            Front = 0,
            Back = 1,
            Both = 2
        };

        interface IVertex
        {
            void InitFromHelper(MeshHelper meshHelper, int index, FaceSide side);
        }

        public struct VertexPosNorm : IVertex
        {
            public Float3 position;
            public Float3 normal;

            public void InitFromHelper(MeshHelper meshHelper, int index, FaceSide side)
            {
                var pos = meshHelper.Vertices[index];
                var norm = meshHelper.Normals[index];

                position = new Float3(-(float)pos.x, (float)pos.z, -(float)pos.y);
                normal = new Converter.Float3(-(float)norm.x, (float)norm.z, -(float)norm.y);
                if (side == FaceSide.Back)
                    normal *= -1;
            }
        }

        public struct VertexPosNormUV : IVertex
        {
            public Float3 position;
            public Float3 normal;
            public Float2 uv;

            public void InitFromHelper(MeshHelper meshHelper, int index, FaceSide side)
            {
                var pos = meshHelper.Vertices[index];
                var norm = meshHelper.Normals[index];
                var texCoord = side == FaceSide.Back ? meshHelper.BackSTQCoords[index] : meshHelper.FrontSTQCoords[index];

                position = new Float3(-(float)pos.x, (float)pos.z, -(float)pos.y);
                normal = new Converter.Float3(-(float)norm.x, (float)norm.z, -(float)norm.y);
                if (side == FaceSide.Back)
                    normal *= -1;
                uv = new Float2((float)(texCoord.x / texCoord.z), (float)(texCoord.y / texCoord.z));
            }
        }

        // Helper type to access the vertex data for one of the two sides as a list of vertices.
        struct MeshHelperAccessor<V> : IReadOnlyList<V> where V : struct, IVertex
        {
            MeshHelper helper;
            FaceSide side;

            public MeshHelperAccessor(MeshHelper helper, FaceSide side)
            {
                this.helper = helper;
                this.side = side;
            }

            public int Count
            {
                get
                {
                    return helper.Vertices.Length;
                }
            }

            public V this[int index]
            {
                get
                {
                    var v = new V();
                    v.InitFromHelper(helper, index, side);
                    return v;
                }
            }

            public IEnumerator<V> GetEnumerator()
            {
                int count = Count;
                for (int i = 0; i < count; i++)
                {
                    yield return this[i];
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        class FacesBuilder
        {
            public Wild.MeshBuilder<VertexPosNorm, (MaterialRef, bool)> posNormMesh = new Wild.MeshBuilder<VertexPosNorm, (MaterialRef, bool)>();
            public Wild.MeshBuilder<VertexPosNormUV, (MaterialRef, bool)> posNormUVMesh = new Wild.MeshBuilder<VertexPosNormUV, (MaterialRef, bool)>();
            public Wild.MeshBuilder<VertexPosNormUV, (MaterialRef, bool)> defaultMesh = new Wild.MeshBuilder<VertexPosNormUV, (MaterialRef, bool)>();
            public Wild.MeshBuilder<VertexPosNormUV, SupplementedKey<string, ImageRef>> imagesMesh;

            void AddMesh(MeshHelper meshHelper)
            {
                var frontMaterial = meshHelper.face.FrontMaterial;
                var backMaterial = meshHelper.face.BackMaterial;
                if (frontMaterial.IsValid() && backMaterial.IsValid())
                {
                    if (frontMaterial == backMaterial)
                    {
                        bool colorMaterial = frontMaterial.GetType() == SUMaterialType.Colored;

                        if (colorMaterial)
                        {
                            posNormMesh.AddFacesReverse(new MeshHelperAccessor<VertexPosNorm>(meshHelper, FaceSide.Both), meshHelper.TriangleIndices, (frontMaterial, true));
                        }
                        else
                        {
                            if (FrontAndBackUVsMatch(meshHelper.face))
                            {
                                posNormUVMesh.AddFacesReverse(new MeshHelperAccessor<VertexPosNormUV>(meshHelper, FaceSide.Both), meshHelper.TriangleIndices, (frontMaterial, true));
                            }
                            else
                            {
                                posNormUVMesh.AddFacesReverse(new MeshHelperAccessor<VertexPosNormUV>(meshHelper, FaceSide.Front), meshHelper.TriangleIndices, (frontMaterial, false));
                                posNormUVMesh.AddFaces(new MeshHelperAccessor<VertexPosNormUV>(meshHelper, FaceSide.Back), meshHelper.TriangleIndices, (backMaterial, false));
                            }
                        }
                    }
                    else
                    {
                        if (frontMaterial.GetType() == SUMaterialType.Colored)
                        {
                            posNormMesh.AddFacesReverse(new MeshHelperAccessor<VertexPosNorm>(meshHelper, FaceSide.Front), meshHelper.TriangleIndices, (frontMaterial, false));
                        }
                        else
                        {
                            posNormUVMesh.AddFacesReverse(new MeshHelperAccessor<VertexPosNormUV>(meshHelper, FaceSide.Front), meshHelper.TriangleIndices, (frontMaterial, false));
                        }

                        if (backMaterial.GetType() == SUMaterialType.Colored)
                        {
                            posNormMesh.AddFaces(new MeshHelperAccessor<VertexPosNorm>(meshHelper, FaceSide.Back), meshHelper.TriangleIndices, (backMaterial, false));
                        }
                        else
                        {
                            posNormUVMesh.AddFaces(new MeshHelperAccessor<VertexPosNormUV>(meshHelper, FaceSide.Back), meshHelper.TriangleIndices, (backMaterial, false));
                        }
                    }
                }
                else if (frontMaterial.IsValid())
                {
                    if (frontMaterial.GetType() == SUMaterialType.Colored)
                    {
                        posNormMesh.AddFacesReverse(new MeshHelperAccessor<VertexPosNorm>(meshHelper, FaceSide.Front), meshHelper.TriangleIndices, (frontMaterial, false));
                    }
                    else
                    {
                        posNormUVMesh.AddFacesReverse(new MeshHelperAccessor<VertexPosNormUV>(meshHelper, FaceSide.Front), meshHelper.TriangleIndices, (frontMaterial, false));
                    }

                    defaultMesh.AddFaces(new MeshHelperAccessor<VertexPosNormUV>(meshHelper, FaceSide.Back), meshHelper.TriangleIndices, (MaterialRef.invalid, false));
                }
                else if (backMaterial.IsValid())
                {
                    defaultMesh.AddFacesReverse(new MeshHelperAccessor<VertexPosNormUV>(meshHelper, FaceSide.Front), meshHelper.TriangleIndices, (MaterialRef.invalid, false));

                    if (backMaterial.GetType() == SUMaterialType.Colored)
                    {
                        posNormMesh.AddFaces(new MeshHelperAccessor<VertexPosNorm>(meshHelper, FaceSide.Back), meshHelper.TriangleIndices, (backMaterial, false));
                    }
                    else
                    {
                        posNormUVMesh.AddFaces(new MeshHelperAccessor<VertexPosNormUV>(meshHelper, FaceSide.Back), meshHelper.TriangleIndices, (backMaterial, false));
                    }
                }
                else
                {
                    defaultMesh.AddFacesReverse(new MeshHelperAccessor<VertexPosNormUV>(meshHelper, FaceSide.Both), meshHelper.TriangleIndices, (MaterialRef.invalid, true));
                }
            }

            public void AddFace(FaceRef face)
            {
                using (var meshHelper = new MeshHelper(face))
                {
                    AddMesh(meshHelper);
                }
            }
            
            public void AddImage(ImageRef image)
            {
                if (imagesMesh == null)
                {
                    imagesMesh = new Wild.MeshBuilder<VertexPosNormUV, SupplementedKey<string, ImageRef>>();
                }
                var transformationMatrix = image.GetTransformation().ToMatrix4x4SkpToWild();
                Vector3 imageScale = transformationMatrix.lossyScale;
                var imageDimensions = image.GetDimensions();
                Vector2 hardScale = new Vector2((float)imageDimensions.width / imageScale.x, (float)imageDimensions.height / imageScale.z);
                Float3 normal = (Converter.Float3)transformationMatrix.MultiplyVector(Vector3.up);

                const float altScreensZFightingOffset = 0.005f;
                VertexPosNormUV[] vertices = new VertexPosNormUV[4]{ 
                    new VertexPosNormUV ()
                    {
                        position = (Converter.Float3)transformationMatrix.MultiplyPoint3x4(new Vector3(0, altScreensZFightingOffset, 0 )),
                        normal = normal,
                        uv = new Float2(0,0)
                    }, 
                    new VertexPosNormUV()
                    {
                        position = (Converter.Float3)transformationMatrix.MultiplyPoint3x4(new Vector3(0, altScreensZFightingOffset, -hardScale.y)),
                        normal = normal,
                        uv = new Float2(0,1)
                    }, 
                    new VertexPosNormUV()
                    {
                        position = (Converter.Float3)transformationMatrix.MultiplyPoint3x4(new Vector3(-hardScale.x, altScreensZFightingOffset, -hardScale.y)),
                        normal = normal,
                        uv = new Float2(1,1)
                    }, 
                    new VertexPosNormUV()
                    {
                        position = (Converter.Float3)transformationMatrix.MultiplyPoint3x4(new Vector3(-hardScale.x, altScreensZFightingOffset, 0)),
                        normal = normal,
                        uv = new Float2(1,0)
                    }};
                int[] indices = new int[6] { 0, 1, 2, 0, 2, 3 };
                imagesMesh.AddFaces(vertices, indices, new SupplementedKey<string, ImageRef>(image.GetFileName(), image));
            }
        }

        struct LayeredFacesBuilder
        {
            LayerRegistry layerRegistry;

            public Dictionary<int, FacesBuilder> layerIdxMap;

            public LayeredFacesBuilder(LayerRegistry layerRegistry)
            {
                this.layerRegistry = layerRegistry;
                layerIdxMap = new Dictionary<int, FacesBuilder>();
            }

            public void Build(Entities entities)
            {
                foreach (var face in entities.Faces)
                {
                    var element = (DrawingElementRef)face;
                    if (element.GetHidden())
                        continue;

                    var layer = element.GetLayer();
                    if (layer != layerRegistry.defaultLayer && !layer.GetVisibility())
                        continue;

                    int layerIdx = layerRegistry.RegisterLayer(layer);

                    if (!layerIdxMap.TryGetValue(layerIdx, out var facesBuilder))
                    {
                        layerIdxMap[layerIdx] = facesBuilder = new FacesBuilder();
                    }

                    facesBuilder.AddFace(face);
                }
                
                foreach (var image in entities.Images)
                {
                    var element = (DrawingElementRef)image;
                    if (element.GetHidden())
                        continue;
                    var layer = element.GetLayer();
                    if (layer != layerRegistry.defaultLayer && !layer.GetVisibility())
                        continue;

                    int layerIdx = layerRegistry.RegisterLayer(layer);

                    if (!layerIdxMap.TryGetValue(layerIdx, out var facesBuilder))
                    {
                        layerIdxMap[layerIdx] = facesBuilder = new FacesBuilder();
                    }

                    facesBuilder.AddImage(image);
                }
            }
        }

        #endregion

        #region Fields

        // The native model
        Model model;

        // The imported Unity objects
        public Wild.Assets.UnityGameObject modelObject { get; protected set; }

        // The status log
        List<string> warningLog = new List<string>();
        List<(string, Exception)> errorLog = new List<(string, Exception)>();

        public ICollection<string> warnings => warningLog;
        public ICollection<(string message, Exception exception)> errors => errorLog;

        // Shader to use for all materials
        Unity.Shader materialShader = Unity.Shader.Find("GLTF/PbrMetallicRoughness");

        ConvertOptions convertOptions;

        // Cancel flag
        Func<bool> cancelRequestedFunc;
        bool cancelRequested => cancelRequestedFunc != null && cancelRequestedFunc();

        // default ancestor for component definitions, which are otherwise direct descendants of the scene root
        Wild.Assets.Transform componentDefinitionParent;

        // Cached materials.  This is necessary in order to correctly render child objects,
        // which don't carry their own material info on their mesh vertices.
        Dictionary<(MaterialRef,bool), Unity.Material> materialMap = new Dictionary<(MaterialRef,bool), Unity.Material>();

        Dictionary<string, Unity.Material> imageFilenameToMaterial = new Dictionary<string, Unity.Material>();

        // cached list of distinct textures
        Dictionary<TextureRef, Unity.Texture2D> textureMap;
        Dictionary<SupplementedKey<string, ImageRef>, Unity.Texture2D> imageTextureMap;
        Unity.Texture2D ErrorTexture
        {
            get
            {
                if (!errorTexture)
                {
                    errorTexture = new Unity.Texture2D(2,2,TextureFormat.RGBA32, /*mipChain=*/false, false);
                    errorTexture.SetPixels32(0,0,2,2,errorTextureData);
                    errorTexture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                }
                return errorTexture;
            }
        }
        Unity.Texture2D errorTexture;
        struct LayerRegistry
        {
            Sketchup.Interop.LayerRef ps;
            public Sketchup.Interop.LayerRef defaultLayer { get { return ps; } private set{ ps = value; } }

            public Dictionary<Sketchup.Interop.LayerRef, int> layerMap;
            public List<string> layerNames;
            public List<Sketchup.Interop.LayerRef> layerList;

            public int RegisterLayer(Sketchup.Interop.LayerRef layer)
            {
                if (!layerMap.TryGetValue(layer, out int layerIdx))
                {
                    layerIdx = layerMap.Count;
                    layerMap[layer] = layerIdx;

                    layerList.Add(layer);
                    using (Sketchup.Interop.StringRef layerName = layer.GetName())
                    {
                        layerNames.Add((string)layerName);
                    }

                    if (layerIdx == 0)
                    {
                        defaultLayer = layer;
                    }
                }
                return layerIdx;
            }

            public int state
            {
                get
                {
                    return layerList.Count;
                }
                set
                {
                    int keepLen = value;
                    int n = layerList.Count;
                    while (n > keepLen)
                    {
                        n--;
                        layerMap.Remove(layerList[n]);
                    }
                    layerNames.RemoveRange(n, layerList.Count - n);
                    layerList.RemoveRange(n, layerList.Count - n);
                }
            }

            public SketchupLayerInfo[] CompileLayerInfo(LayerRef[] srcRefs)
            {
                var n = layerList.Count;
                var c = new SketchupLayerInfo[n];
                for (int i = 0; i < n; i++)
                {
                    c[i].name = layerNames[i];
                    c[i].srcIndex = Array.IndexOf(srcRefs, layerList[i]);
                }
                return c;
            }
        }
        LayerRegistry layerRegistry = new LayerRegistry
        {
            layerMap = new Dictionary<Sketchup.Interop.LayerRef, int>(),
            layerNames = new List<string>(),
            layerList = new List<Sketchup.Interop.LayerRef>()
        };
        int currentLayerIndex;
        Sketchup.Interop.LayerRef defaultLayer;




        // Cached ComponentDefinition-to-SketchupComponentDefinition map.
        // When the same ComponentDefinition is instanced multiple times, we only create one
        // SketchupComponentDefinition and have all instances reference it.
        Dictionary<ComponentDefinition, Unity.Sketchup.SketchupComponentDefinition> componentDefinitionMap = new Dictionary<ComponentDefinition, Unity.Sketchup.SketchupComponentDefinition>();

        List<Unity.Sketchup.SketchupComponentDefinition> componentDefinitionsList = new List<Unity.Sketchup.SketchupComponentDefinition>();
        List<Unity.Sketchup.SketchupComponentDefinition> groupDefinitionsList = new List<Unity.Sketchup.SketchupComponentDefinition>();
        List<Unity.Sketchup.SketchupFaces> facesList = new List<Unity.Sketchup.SketchupFaces>();

        MultiMap<Entities, MultiMap<MaterialRef, List<Wild.Assets.UnityGameObject>, Wild.Assets.UnityGameObject>, KeyValuePair<MaterialRef, Wild.Assets.UnityGameObject>> facesInstanceMap = new MultiMap<Entities, MultiMap<MaterialRef, List<Wild.Assets.UnityGameObject>, Wild.Assets.UnityGameObject>, KeyValuePair<MaterialRef, Wild.Assets.UnityGameObject>>();

        #endregion

        #region Profiling Hooks


        [System.Diagnostics.Conditional("SKETCHUP_CONVERTER_PROFILING")]
        void PopTimer()
        {
#if SKETCHUP_CONVERTER_PROFILING
            Profiler.EndSample();
#endif
        }
        [System.Diagnostics.Conditional("SKETCHUP_CONVERTER_PROFILING")]
        void PushTextureTimer()
        {
#if SKETCHUP_CONVERTER_PROFILING
            Profiler.BeginSample("Su2Unity.PushTextureTimer");
#endif
        }
        [System.Diagnostics.Conditional("SKETCHUP_CONVERTER_PROFILING")]
        void PushGeometryTimer()
        {
#if SKETCHUP_CONVERTER_PROFILING
            Profiler.BeginSample("Su2Unity.PushGeometryTimer");
#endif
        }
        [System.Diagnostics.Conditional("SKETCHUP_CONVERTER_PROFILING")]
        void PushSceneTimer()
        {
#if SKETCHUP_CONVERTER_PROFILING
            Profiler.BeginSample("Su2Unity.PushSceneTimer");
#endif
        }
        [System.Diagnostics.Conditional("SKETCHUP_CONVERTER_PROFILING")]
        void DumpTimers()
        {
        }

        #endregion

        #region Constructors

        Converter(Model model, ConvertOptions options)
        {
            this.model = model;
            convertOptions = options;
        }

        #endregion

        #region Helper methods

        static bool FrontAndBackUVsMatch(FaceRef face)
        {
            using( var uvHelper = face.GetUVHelper(true, true, TextureWriterRef.invalid))
            {
                var normal = face.GetNormal();
                var vertices = face.GetVertices(2);
                if (vertices.Length != 2)
                {
                    Debug.LogWarning("Face with < 2 vertices");
                    return false;
                }
                var a = vertices[0].GetPosition();
                var b = vertices[1].GetPosition();

                var v1 = (b - a).Normalized();
                var v2 = SUVector3D.Cross(v1, normal);
                b = a + v1;
                var c = a + v2;

                return SUUVQ.Approximately(uvHelper.GetFrontUVQ(a), uvHelper.GetBackUVQ(a), 1.0 / 1024) &&
                        SUUVQ.Approximately(uvHelper.GetFrontUVQ(b), uvHelper.GetBackUVQ(b), 1.0 / 1024) &&
                        SUUVQ.Approximately(uvHelper.GetFrontUVQ(c), uvHelper.GetBackUVQ(c), 1.0 / 1024);
            }
        }


        const TextureFormat textureFormat = UnityEngine.TextureFormat.RGBA32;
        const bool textureMipMap = true;
        const bool linearTexture = false;

        Unity.Texture2D ConvertTexture(TextureRef textureRef)
        {
            if (textureMap == null)
                textureMap = new Dictionary<Sketchup.Interop.TextureRef, Unity.Texture2D>();

            var filename = textureRef.GetFileName();

            if (!textureMap.TryGetValue(textureRef, out var result))
            {
                textureMap[textureRef] = result =
                    new Unity.Texture2D(2, 2, textureFormat, textureMipMap, linearTexture);
            }

            return result;
        }

        Unity.Texture2D ConvertImageTexture(ImageRef imageRef)
        {
            if (imageTextureMap == null)
                imageTextureMap = new Dictionary<SupplementedKey<string, ImageRef>, Unity.Texture2D>();

            var filename = imageRef.GetFileName();
            var key = new SupplementedKey<string, ImageRef>(filename, imageRef);
            if (!imageTextureMap.TryGetValue(key, out var result))
            {
                imageTextureMap[key] = result =
                    new Unity.Texture2D(2, 2, textureFormat, textureMipMap, linearTexture);
            }

            return result;
        }

        Unity.Material ImageMaterial(ImageRef image)
        {
            var filename = image.GetFileName();
            
            if (!imageFilenameToMaterial.TryGetValue(filename, out var material))
            {
                imageFilenameToMaterial[filename] = material = new Unity.Material(materialShader);
                material.SetInt("_Cull", /*UnityEngine.Rendering.CullMode.Off*/ 0);
                material.EnableKeyword("_DOUBLE_SIDED");
                material.mainTexture = ConvertImageTexture(image);
            }

            return material;
        }

        void LoadTexture(ImageRepRef imageRepRef, Unity.Texture2D engineTex, string filename = "(unnamed)")
        {
            if(engineTex == ErrorTexture)
            {
                return;
            }

            try
            {
                using (new ImageRep(imageRepRef))
                {
                    var imageDimensionResult = imageRepRef.GetImageDimensions();
                    var width = imageDimensionResult.width;
                    var height = imageDimensionResult.height;

                    if (width > 0 && height > 0)
                    {
                        engineTex.Resize(width, height);

                        var pixels = imageRepRef.GetDataAsColors<Color32>();
                        var flippedPixels = new Color32[pixels.Length];
                        for (int y = 0; y < height; y++)
                        {
                            Array.Copy(pixels, width * (height - 1 - y), flippedPixels, y * width, width);
                        }

                        engineTex.SetPixels32Mock(flippedPixels);
                        engineTex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                    }
                    else
                    {
                        warningLog.Add($"Texture {filename} has invalid dimensions : {width} x {height}.");
                    }
                }
            }
            catch (Exception e)
            {
                errorLog.Add(("An error occured while loading image " + filename, e));
                engineTex.Resize(2, 2);
                engineTex.SetPixels32Mock(errorTextureData);
                engineTex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            }
        }

        void LoadTexture(TextureRef textureRef, Unity.Texture2D engineTex)
        {
            LoadTexture(textureRef.GetColorizedImageRep(), engineTex, textureRef.GetFileName());
        }

        void LoadImage(ImageRef imageRef, Unity.Texture2D engineTex)
        {
            LoadTexture(imageRef.GetImageRep(), engineTex, imageRef.GetFileName());
        }
        
        void LoadAllTextures(ProgressStep step)
        {
            int loadedCount = 0, totalCount = 0;
            if (textureMap != null)
                totalCount += textureMap.Count;
            if (imageTextureMap != null)
                totalCount += imageTextureMap.Count;

            if (textureMap != null)
            {
                foreach (var it in textureMap)
                {
                    if (cancelRequested)
                        break;

                    LoadTexture(it.Key, it.Value);
                    loadedCount += 1;
                    step.SetProgress((float)loadedCount / totalCount);
                }
            }

            if (imageTextureMap != null)
            {
                foreach (var it in imageTextureMap)
                {
                    if (cancelRequested)
                        return;

                    LoadImage(it.Key.supplement, it.Value);
                    loadedCount += 1;
                    step.SetProgress((float)loadedCount / totalCount);
                }
            }
        }

        Unity.Material ConvertMaterial(MaterialRef skpMatRef, bool doubleSided)
        {
            if (!skpMatRef.IsValid())
            {
                if (!doubleSided)
                    return DefaultMaterial;
                else
                    return DefaultMaterialDoubleSided;
            }

            Unity.Material impMat;
            var key = (skpMatRef, doubleSided);
            if (!materialMap.TryGetValue(key, out impMat))
            {
                Material material = new Material(skpMatRef);

                impMat = new Unity.Material(materialShader);
                impMat.name = material.Name + (doubleSided ? ".DoubleSided" : "");

                switch (skpMatRef.GetType())
                {
                    case SUMaterialType.Colored:
                        impMat.color = skpMatRef.GetColor().ToUnityColor();
                        break;
                    case SUMaterialType.Textured:
                    case SUMaterialType.ColorizedTexture:
                        impMat.mainTexture = ConvertTexture(skpMatRef.GetTexture());
                        break;
                }

                Wild.Gltf.GLTFBlendMode blendMode = skpMatRef.IsDrawnTransparent() ? Wild.Gltf.GLTFBlendMode.Blend : Wild.Gltf.GLTFBlendMode.Opaque;
                if (doubleSided)
                {
                    impMat.SetInt("_Cull", /*UnityEngine.Rendering.CullMode.Off*/ 0);
                    impMat.EnableKeyword("_DOUBLE_SIDED");
                }
                else
                {
                    impMat.SetInt("_Cull", /*UnityEngine.Rendering.CullMode.Back*/ 2);
                    impMat.DisableKeyword("_DOUBLE_SIDED");
                }
                Wild.Gltf.Mock.PBRShaders.SetupMaterialWithBlendMode(impMat, blendMode);
                materialMap[key] = impMat;
            }

            return impMat;
        }

        (Wild.Assets.UnityMesh mesh, Unity.Material[] material) ConvertToUnityMesh(VertexPosNorm[] vertices, Wild.MeshBuilderSubmesh<(MaterialRef, bool)>[] subMeshes)
        {
            var engineVertices = Array.ConvertAll(vertices, v =>
            {
                return new Vector3(v.position.x, v.position.y, v.position.z);
            });

            var engineNormals = Array.ConvertAll(vertices, v =>
            {
                return new Vector3(v.normal.x, v.normal.y, v.normal.z);
            });

            var engineMaterials = new Unity.Material[subMeshes.Length];

            var mesh = new Wild.Assets.UnityMesh();
            mesh.name = $"{mesh.GetInstanceID():X8}";
            mesh.subMeshCount = subMeshes.Length;
            mesh.vertices = engineVertices;
            mesh.normals = engineNormals;

            for (int i = 0; i < subMeshes.Length; i++)
            {
                mesh.SetTriangles(subMeshes[i].indices, i, i + 1 == subMeshes.Length, subMeshes[i].baseVertex);

                engineMaterials[i] = ConvertMaterial(subMeshes[i].material.Item1, subMeshes[i].material.Item2);
            }

            return (mesh, engineMaterials);
        }

        (Wild.Assets.UnityMesh mesh, Unity.Material[] material) ConvertToUnityMesh(VertexPosNormUV[] vertices, Wild.MeshBuilderSubmesh<(MaterialRef, bool)>[] subMeshes, MaterialRef overrideMaterial, bool defaultMesh = false)
        {
            bool useOverride = defaultMesh && overrideMaterial.IsValid();

            bool scaleTextureCoords = useOverride && overrideMaterial.GetType() != SUMaterialType.Colored;
            float s_scale = 1, t_scale = 1;

            if (scaleTextureCoords)
            {
                var texture = overrideMaterial.GetTexture();
                var dims = texture.GetDimensions();
                s_scale = (float)dims.Item3;
                t_scale = (float)dims.Item4;
            }

            var engineVertices = Array.ConvertAll(vertices, v =>
            {
                return new Vector3(v.position.x, v.position.y, v.position.z);
            });

            var engineNormals = Array.ConvertAll(vertices, v =>
            {
                return new Vector3(v.normal.x, v.normal.y, v.normal.z);
            });

            Vector2[] engineUVs = (!defaultMesh || scaleTextureCoords) ? Array.ConvertAll(vertices, v =>
            {
                return new Vector2(s_scale * v.uv.x, t_scale * v.uv.y);
            }) : null;

            var engineMaterials = new Unity.Material[subMeshes.Length];

            var mesh = new Wild.Assets.UnityMesh();
            mesh.name = $"{mesh.GetInstanceID():X8}";
            mesh.subMeshCount = subMeshes.Length;
            mesh.vertices = engineVertices;
            mesh.normals = engineNormals;

            if (engineUVs != null)
                mesh.uv = engineUVs;

            for (int i = 0; i < subMeshes.Length; i++)
            {
                mesh.SetTriangles(subMeshes[i].indices, i, i + 1 == subMeshes.Length, subMeshes[i].baseVertex);

                engineMaterials[i] = ConvertMaterial(useOverride ? overrideMaterial : subMeshes[i].material.Item1, subMeshes[i].material.Item2);
            }

            return (mesh, engineMaterials);
        }

        (Wild.Assets.UnityMesh mesh, Unity.Material[] material) ConvertImagesToUnityMesh(VertexPosNormUV[] vertices, Wild.MeshBuilderSubmesh<SupplementedKey<string, ImageRef>>[] subMeshes)
        {
            var engineVertices = Array.ConvertAll(vertices, v =>
            {
                return new Vector3(v.position.x, v.position.y, v.position.z);
            });

            var engineNormals = Array.ConvertAll(vertices, v =>
            {
                return new Vector3(v.normal.x, v.normal.y, v.normal.z);
            });

            Vector2[] engineUVs = Array.ConvertAll(vertices, v =>
            {
                return new Vector2(v.uv.x, v.uv.y);
            });

            var engineMaterials = new Unity.Material[subMeshes.Length];

            var mesh = new Wild.Assets.UnityMesh();
            mesh.name = $"{mesh.GetInstanceID():X8}";
            mesh.subMeshCount = subMeshes.Length;
            mesh.vertices = engineVertices;
            mesh.normals = engineNormals;

            if (engineUVs != null)
                mesh.uv = engineUVs;

            for (int i = 0; i < subMeshes.Length; i++)
            {
                mesh.SetTriangles(subMeshes[i].indices, i, i + 1 == subMeshes.Length, subMeshes[i].baseVertex);

                engineMaterials[i] = ImageMaterial(subMeshes[i].material.supplement);
            }

            return (mesh, engineMaterials);
        }

        public static void AddMeshComponents(Wild.Assets.UnityGameObject obj, Wild.Assets.UnityMesh mesh, Wild.Mock.Unity.Material[] materials)
        {
            var meshFilter = obj.AddComponent<Wild.Mock.Unity.MeshFilter>();
            meshFilter.sharedMesh = mesh;

            var meshRenderer = obj.AddComponent<Wild.Mock.Unity.MeshRenderer>();
            meshRenderer.sharedMaterials = materials;
        }

        public static Wild.Assets.UnityGameObject NewSubObjectIfNeeded(Wild.Assets.UnityGameObject parent, Wild.Assets.UnityGameObject target, int index)
        {
			if (!target)
			{
				target = new Wild.Assets.UnityGameObject($"{parent.name}[{index}]");
				target.transform.SetParent(parent.transform, false);
			}
            return target;
        }

        public Wild.Assets.UnityGameObject CreateGeometry(Entities entities, Wild.Assets.Transform parent, MaterialRef overrideMaterial)
        {
            var faces = entities.Faces;
            var images = entities.Images;

            if (faces.Length == 0 && images.Length == 0)
                return null;

            var facesObject = new Wild.Assets.UnityGameObject("Geom");
            facesObject.transform.SetParent(parent, false);

            facesInstanceMap.AddItem(entities, new KeyValuePair<MaterialRef, Wild.Assets.UnityGameObject>(overrideMaterial, facesObject));

            return facesObject;
        }

        void AttachFacesInternal(Wild.Assets.UnityGameObject facesObject, IEnumerable<(Wild.Assets.UnityMesh mesh, Unity.Material[] material)> meshData)
        {
            Wild.Assets.UnityGameObject next = facesObject;
            int index = 0;
            foreach(var mesh in meshData)
            {
                AddMeshComponents(NewSubObjectIfNeeded(facesObject, next, index++), mesh.mesh, mesh.material);
                next = null;
            }
        }

        Unity.Sketchup.SketchupFaces AttachFaces(Wild.Assets.UnityGameObject facesObject, IEnumerable<(Wild.Assets.UnityMesh mesh, Unity.Material[] material)> meshData, Unity.Sketchup.SketchupFaces source)
        {
			var sketchupFaces = facesObject.AddComponent<Unity.Sketchup.SketchupFaces>();
			sketchupFaces.source = source ? source : sketchupFaces;

            AttachFacesInternal(facesObject, meshData);

            return sketchupFaces;
        }

        // If a node has become empty between the addition of parents (especially faces) remove all pieces along the branch.
        void PruneDeadBranches(Wild.Assets.Transform transform)
        {
            Wild.Assets.Transform nextTransform;
            for (; transform && transform.childCount == 0; transform = nextTransform)
            {
                nextTransform = transform.parent;
                if(nextTransform)
                {
                    // Detatch from parent to avoid children.Remove while enumerating.
                    transform.SetParent(null, false);
                    var compDef = transform.GetComponent<Unity.Sketchup.SketchupComponentDefinition>();
                    if (compDef)
                    {
                        componentDefinitionsList.Remove(compDef);
                        Debug.LogWarning($"ComponentDefinition {compDef.name} appears to be empty.  It will not be imported.");
                    }
                    Object.DestroyImmediate(transform.gameObject);
                }
            }
        }

        void ConvertFacesLayered(Entities entities, MultiMap<MaterialRef, List<Wild.Assets.UnityGameObject>, Wild.Assets.UnityGameObject> materialOverrideInstances)
        {
            var builder = new LayeredFacesBuilder(layerRegistry);
            builder.Build(entities);
            
            bool hasMeshData = false;

            
            bool firstLayer = true;
            foreach(var kvp in builder.layerIdxMap)
            {
                var layerIdx = kvp.Key;
                var facesBuilder = kvp.Value;

                var posNormMeshData = System.Array.ConvertAll(facesBuilder.posNormMesh.Build(), subMeshes =>
                {
                    return ConvertToUnityMesh(subMeshes.Item1, subMeshes.Item2);
                });

                var posNormUVMeshData = System.Array.ConvertAll(facesBuilder.posNormUVMesh.Build(), subMeshes =>
                {
                    return ConvertToUnityMesh(subMeshes.Item1, subMeshes.Item2, MaterialRef.invalid);
                });

                var defaultMeshData = facesBuilder.defaultMesh.Build();
                var imagesMeshData = facesBuilder.imagesMesh != null ? System.Array.ConvertAll(facesBuilder.imagesMesh.Build(), subMeshes =>
                {
                    return ConvertImagesToUnityMesh(subMeshes.Item1, subMeshes.Item2);
                }) : null;

                hasMeshData  |= posNormMeshData.Length > 0 || posNormUVMeshData.Length > 0 || defaultMeshData.Length > 0 || imagesMeshData != null;
                
                foreach(var overrideKvp in materialOverrideInstances.KeyValues)
                {
                    var overrideMaterial = overrideKvp.Key;

                    var defaultMeshDataOverride = System.Array.ConvertAll(defaultMeshData, subMeshes =>
                    {
                        return ConvertToUnityMesh(subMeshes.Item1, subMeshes.Item2, overrideMaterial, /*default mesh*/true);
                    });

                    var finalMeshData = posNormMeshData.Concat(posNormUVMeshData).Concat(defaultMeshDataOverride);
                    if(imagesMeshData != null)
                        finalMeshData = finalMeshData.Concat(imagesMeshData);

                    var facesObjectList = overrideKvp.Value;
                    
                    if (firstLayer)
                    {
                        Unity.Sketchup.SketchupFaces sketchupFaces = null;
                        foreach (var facesObject in facesObjectList)
                        {
                            var faceComponent = facesObject.AddComponent<Unity.Sketchup.SketchupFaces>();
                            facesList.Add(faceComponent);
                            sketchupFaces = sketchupFaces ? sketchupFaces : faceComponent;
                            faceComponent.source = sketchupFaces;
                        }
                    }

                    // now we reterate the per-layer bit, accorind to instances
                    var layerName = layerRegistry.layerNames[layerIdx];
                    foreach (var facesObject in facesObjectList)
                    {
                        var subObj = new Wild.Assets.UnityGameObject(layerName);
                        subObj.transform.SetParent(facesObject.transform, false);

                        var layerData = subObj.AddComponent<Unity.NodeData>();
                        layerData.layerIndex = layerIdx;

                        AttachFacesInternal(subObj, finalMeshData);
                    }
                }
                
                firstLayer = false;
            }

            // cleanup for glb
            if (!hasMeshData)
            {
                foreach (var kvp in materialOverrideInstances.KeyValues)
                {
                    foreach (var facesObject in kvp.Value)
                    {
                        PruneDeadBranches(facesObject?.transform);
                    }
                }
            }
        }

        void ConvertAllFaces(ProgressStep step)
        {
            int facesInstanceCount = this.facesInstanceMap.Count; 
            int facesInstanceWorkedCount = 0;
            foreach (var kvp in this.facesInstanceMap.KeyValues)
            {
                if (cancelRequested)
                    return;

                ConvertFacesLayered(kvp.Key, kvp.Value);
                facesInstanceWorkedCount += 1;
                step.SetProgress((float)facesInstanceWorkedCount / facesInstanceCount);
            }
        }
        #endregion

        #region Public methods
        public Wild.Assets.UnityGameObject Convert(Entities entities, MaterialRef overrideMaterial)
        {
            var obj = new Wild.Assets.UnityGameObject("Entities");

            bool hasContent = CreateGeometry(entities, obj.transform, overrideMaterial) != null;

            // special case for individual default layer entity instances
            foreach(var instance in entities.Instances)
            {
                var instanceLayer = instance.Layer;
                if (instanceLayer == defaultLayer || instanceLayer.GetVisibility())
                {
                    if (!instance.Hidden)
                    {
                        var initance = CreateInstance(instance, obj.transform, overrideMaterial);
                        hasContent |= initance != null;
                    }
                }
            }
            foreach (var instance in entities.Groups)
            {
                var instanceLayer = instance.Layer;
                if (instanceLayer == defaultLayer || instanceLayer.GetVisibility())
                {
                    if (!instance.Hidden)
                    {
                        var initance = CreateInstance(instance, obj.transform, overrideMaterial);
                        hasContent |= initance != null;
                    }
                }
            }

            if (!hasContent)
            {
                Object.DestroyImmediate(obj);
                obj = null;
            }

            return obj;
        }

        Unity.Sketchup.SketchupComponentDefinition CreateComponentDefinition(ComponentDefinition definition, bool isGroup)
        {
            Unity.Sketchup.SketchupComponentDefinition defnComponent = null;

            currentLayerIndex = -1;
            Wild.Assets.UnityGameObject defnObject = Convert(definition.Entities, MaterialRef.invalid);

            if (defnObject)
            {
                defnObject.transform.SetParent(componentDefinitionParent, false);
                defnObject.name = definition.Name;
                
                defnComponent = defnObject.AddComponent<Unity.Sketchup.SketchupComponentDefinition>();
                defnComponent.isGroup = isGroup;
                // links
                defnComponent.definitionId = definition.TempID();
                
                (isGroup ? groupDefinitionsList : componentDefinitionsList).Add(defnComponent);
                
            }

            return defnComponent;
        }

        Unity.Sketchup.SketchupComponentDefinition GetComponentDefinition(ComponentDefinition definition, bool isGroup)
        {
            Unity.Sketchup.SketchupComponentDefinition defnComponent;
            if (!componentDefinitionMap.TryGetValue(definition, out defnComponent))
            {
                defnComponent = CreateComponentDefinition(definition, isGroup);
                componentDefinitionMap[definition] = defnComponent;
            }

            return defnComponent;
        }

        Wild.Assets.UnityGameObject CreateInstance(ComponentInstance componentInstance, Wild.Assets.Transform parent, MaterialRef overrideMaterial)
        {
            Wild.Assets.UnityGameObject engineObject = null;

            bool isGroup = componentInstance is Group;
            var instanceOverrideMaterial = componentInstance.Material;

            if (instanceOverrideMaterial.IsValid())
                overrideMaterial = instanceOverrideMaterial;

            var saveLayerState = layerRegistry.state;
            var parentLayer = currentLayerIndex;
            var thisLayerIndex = layerRegistry.RegisterLayer(componentInstance.Layer);
            currentLayerIndex = thisLayerIndex;

            engineObject = Convert(componentInstance.Definition.Entities, overrideMaterial);
            if (!engineObject)
            {
                currentLayerIndex = parentLayer;
                layerRegistry.state = saveLayerState;
                
                return null;
            }

            bool layersDiffer = thisLayerIndex != parentLayer;
            bool currentLayerIsTopLevelOrAllVisible = thisLayerIndex > 0 || thisLayerIndex >= 0;
            bool parentIsTopLevel = parentLayer < 0;
            if (layersDiffer)
            {
                var addNodeData = thisLayerIndex > 0 || currentLayerIsTopLevelOrAllVisible && parentIsTopLevel;
                if ( addNodeData )
                {
                    var nodeData = engineObject.AddComponent<Unity.NodeData>();
                    nodeData.layerIndex = thisLayerIndex;
                }

                currentLayerIndex = parentLayer;
            }

            var engineComponent = engineObject.AddComponent<Unity.Sketchup.SketchupComponentInstance>();

            engineComponent.material = overrideMaterial.IsValid() ? ConvertMaterial(overrideMaterial, false) : null;
            engineComponent.isGroup = isGroup;
            // links
            engineComponent.definitionId = componentInstance.Definition.TempID();
            componentDefinitionMap.TryGetValue(componentInstance.Definition, out var definition);
            engineComponent.definition = definition;
            
            // Assemble game object
            engineObject.name = componentInstance.Name;
            if (String.IsNullOrEmpty(engineObject.name))
                engineObject.name = $"<{componentInstance.Definition.Name}>";

            var screenTransform = componentInstance.Transform;
            var transform = screenTransform.ToMatrix4x4SkpToWild();
            engineObject.transform.LocalFromMatrix(transform);
            
            engineObject.transform.SetParent(parent, false);

            return engineObject;
        }

        HashSet<ComponentDefinition> visitedComponentDefinitions = new HashSet<ComponentDefinition>();
        HashSet<ComponentDefinition> instancedInternalComponents = new HashSet<ComponentDefinition>();
        HashSet<ComponentDefinition> visibleComponentDefinitions = new HashSet<ComponentDefinition>();
        public void MarkTopLevelComponents(Entities entities, bool inExternal, bool parentHidden)
        {
            foreach(var instance in entities.Instances)
            {
                var definition = instance.Definition;

                if (!inExternal)
                    instancedInternalComponents.Add(definition);

                var layer = instance.Layer;
                bool isDefaultLayer = layer == defaultLayer;
                bool isHidden = parentHidden || instance.Hidden || (!isDefaultLayer && !layer.GetVisibility());
                if (!isHidden)
                    visibleComponentDefinitions.Add(definition);

                visitedComponentDefinitions.Add(definition);

                MarkTopLevelComponents(definition.Entities, inExternal || !definition.IsInternal, isHidden);
            }

            foreach (var instance in entities.Groups)
            {
                var definition = instance.Definition;

                if (!inExternal)
                    instancedInternalComponents.Add(definition);

                var layer = instance.Layer;
                bool isDefaultLayer = layer == defaultLayer;
                bool isHidden = parentHidden || instance.Hidden || (!isDefaultLayer && !layer.GetVisibility());
                if (!isHidden)
                    visibleComponentDefinitions.Add(definition);

                visitedComponentDefinitions.Add(definition);

                MarkTopLevelComponents(definition.Entities, inExternal || !definition.IsInternal, isHidden);
            }
        }

        void Abort()
        {
            if (modelObject)
            {
                Object.Destroy(modelObject);
                modelObject = null;
            }

            foreach (var it in materialMap)
                Object.Destroy(it.Value);
            materialMap.Clear();

            if (textureMap != null)
            {
                foreach (var it in textureMap)
                    Object.Destroy(it.Value);
                textureMap.Clear();
            }
        }

        public void LoadModel(Action<float> onProgress = null, Func<bool> cancelRequestedFunc = null, string defaultName = "Sketchup Model")
        {
            modelObject = new Wild.Assets.UnityGameObject("");
            componentDefinitionParent = modelObject.transform;
            this.cancelRequestedFunc = cancelRequestedFunc;

            var sketchupModel = modelObject.AddComponent<Unity.Sketchup.SketchupModel>();

            bool hasComponents = (convertOptions & (ConvertOptions.LoadTopLevelComponents | ConvertOptions.LoadTopLevelInstancedComponents)) != 0;
            bool hasScene = (convertOptions & ConvertOptions.LoadScene) != 0;

            var step = new ProgressStep(onProgress);

            var compDefnStep = hasComponents ? step.AddSubstep(0.1f) : null;
            var sceneStep = hasScene ? step.AddSubstep(0.1f) : null;
            var facesStep = step.AddSubstep(1f);
            var texturesStep = step.AddSubstep(1f);

            defaultLayer = model.DefaultLayer;
            layerRegistry.RegisterLayer(defaultLayer);

            if((convertOptions & (ConvertOptions.LoadTopLevelComponents | ConvertOptions.LoadTopLevelInstancedComponents)) != 0)
            {

                MarkTopLevelComponents(model.Entities, false, false);

                foreach (var kvp in model.ComponentDefinitions)
                {
                    if (cancelRequested)
                        break;

                    bool wasVisited = visitedComponentDefinitions.Contains(kvp);
                    bool wasVisible = visibleComponentDefinitions.Contains(kvp);
                    bool isInternal = instancedInternalComponents.Contains(kvp);

                    bool shouldVisit = !wasVisited || isInternal;
                    bool shouldLoad = ((convertOptions & ConvertOptions.LoadTopLevelInstancedComponents) == 0) || wasVisible;

                    if (shouldVisit && shouldLoad)
                    {
                        GetComponentDefinition(kvp, isGroup: false);
                    }
                }
                compDefnStep.SetProgress(1);
            }

            if (!cancelRequested && (convertOptions & ConvertOptions.LoadScene) != 0)
            {
                currentLayerIndex = -1;
                sketchupModel.sceneObject = Convert(model.Entities, MaterialRef.invalid);
                if (sketchupModel.sceneObject)
                {
                    sketchupModel.sceneObject.name = "Scene";
                    sketchupModel.sceneObject.transform.SetParent(modelObject.transform, false);
                }
                sceneStep.SetProgress(1);
            }

            if (!cancelRequested)
                ConvertAllFaces(facesStep);
            if (!cancelRequested)
                LoadAllTextures(texturesStep);

            if (cancelRequested)
            {
                Abort();
                return;
            }

            {

                sketchupModel.name = model.Name;
                sketchupModel.faces = facesList;
                sketchupModel.componentDefinitions = componentDefinitionsList;
                sketchupModel.groupDefinitions = groupDefinitionsList;
                sketchupModel.layerNames = layerRegistry.layerNames.ToArray();
                sketchupModel.layerInfo = layerRegistry.CompileLayerInfo(model.Layers);

                modelObject.name = model.Name;
                if (String.IsNullOrEmpty(modelObject.name))
                    modelObject.name = defaultName;
            }
        }

        public ICollection<Unity.Material> GetMaterials()
        {
            if(imageFilenameToMaterial.Count > 0)
            {
                return new HashSet<Unity.Material>(materialMap.Values.Concat(imageFilenameToMaterial.Values));
            }
            else
            {
                return materialMap.Values;
            }
        }

        public ICollection<Unity.Texture2D> GetTextures()
        {
            return textureMap != null ? textureMap.Values : (ICollection<Unity.Texture2D>)new Unity.Texture2D[0];
        }
        #endregion

        #region Static Methods / Main entry points

        public static Converter StartConvert(String filePath, ConvertOptions options)
        {
            if (currentConverter != null)
                throw new Exception("A sketchup import is already in progress");

            var model = new Model();

            var result = model.CreateFromFile(filePath);

            if (result != SUResult.SU_ERROR_NONE)
            {
                if (result == SUResult.SU_ERROR_MODEL_VERSION)
                {
                    model.Dispose();
                    throw new SUResultException(result, "This version of sketchup is not supported");
                }
                else
                {
                    model.Dispose();
                    throw new SUResultException(result, "Unexpected error during sketchup import");
                }
            }

            model.MergeCoplanarFaces();

            return (currentConverter = new Converter(model, options));
        }

        public static void EndConvert(Converter converter)
        {
            if (currentConverter != converter)
                throw new Exception("Invalid converter passed to EndConvert");
            converter.Dispose();
            SketchupHack.InvalidateRefs();
            currentConverter = null;
        }

        public static UnityEngine.GameObject ConvertModel(String filePath)
        {
            return new UnityEngine.GameObject("Sorry...");
        }

        public void Dispose()
        {
            if (model != null)
            {
                model.Dispose();
                model = null;
            }
        }
        #endregion
    }
}
