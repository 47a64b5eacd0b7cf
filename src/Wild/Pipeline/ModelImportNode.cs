/*
 * A pipeline node that takes a file path from its only input pin, picks a loader from
 * Importer.GetFileType, and produces the imported GameObject on IMPORT_OBJECT and a status
 * listener on ASSET_STATUS. Generic models load synchronously through TriLib. SketchUp and glTF
 * files load through file-registry listeners; when there is no registry, glTF falls back to a
 * UnityGLTF coroutine. Images are built from a registry texture, and videos from a VideoPlayer
 * once it has prepared. Successful paths end in FinishImport, which publishes the object and
 * finishes the node, while failures call Finish with the exception. Cleanup actions added to the
 * run args destroy created objects or remove listeners only when they are invoked with a non-null
 * exception.
 */
using Jalvofen;
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Wild.Gltf.Unity;
using Port;
using Material = UnityEngine.Material;
using Transform = UnityEngine.Transform;
using Color = UnityEngine.Color;
using Wild.Assets;
using WildMath;
using Wild.Gltf;

namespace Wild.Pipeline
{
  public class ModelImportNode : ImporterPipelineNode
  {
    public enum InPins
    {
      FILEPATH_STRING,
    }

    public enum OutPins
    {
      IMPORT_OBJECT,
      ASSET_STATUS,
    }

    public override string friendlyName
    {
      get { return "Import Model"; }
    }

    /// <summary>
    /// Shared mesh: one triangle with all three vertices at the origin. It covers no area, but it
    /// gives a renderer something to carry a material.
    /// </summary>
    private static Mesh materialTriangleMesh;
    /// <summary>
    /// Kept so that asynchronous callbacks can reach the run's report and cleanupActions after Run
    /// has returned.
    /// </summary>
    private ImporterPipelineNode.RunArgs runArgs;
    /// <summary>
    /// Copied from Wildspace.fileRegistry in Run. LoadGLTF is the only path here that checks it for
    /// null.
    /// </summary>
    private FileRegistry fileRegistry;

    public static Mesh MaterialTriangleMesh
    {
      get
      {
        // Create the material triangle mesh if it doesn't exist
        if (!materialTriangleMesh)
        {
          materialTriangleMesh = new Mesh
          {
            name = "MaterialTriangle",
            vertices = new Vector3[] { Vector3.zero, Vector3.zero, Vector3.zero },
            triangles = new int[] { 0, 1, 2 },
            normals = new Vector3[] { Vector3.forward, Vector3.forward, Vector3.forward },
            uv = new Vector2[] { Vector2.zero, Vector2.zero, Vector2.zero }
          };
        }

        return materialTriangleMesh;
      }
    }

    /// <summary>
    /// Pin order must match the enums: input 0 is FILEPATH_STRING, output 0 is IMPORT_OBJECT and
    /// output 1 is ASSET_STATUS.
    /// </summary>
    public ModelImportNode()
    {
      AddInPin(new StringPin());
      AddOutPin(new GameObjectPin());
      AddOutPin(new ImporterPipelinePin<StatusListener>());
    }

    /// <summary>
    /// For the asynchronous loaders Run returns before the node finishes, and Finish is called
    /// later from a callback. Only exceptions thrown synchronously during dispatch are caught here.
    /// </summary>
    public override void Run(ImporterPipelineNode.RunArgs args)
    {
      Begin();

      try
      {
        runArgs = args;

        fileRegistry = Wildspace.fileRegistry;

        LoadModelFromFile((string)inPins[(int)InPins.FILEPATH_STRING].data);
      }
      catch (Exception e)
      {
        Finish(new ImporterPipelineNode.NodeResult(e));
      }
    }

    /// <summary>
    /// glTF completion. The title and texture metadata are read from the GltfMetadata on the loaded
    /// object before that object is destroyed and replaced by the one AnnotatedImporter returns.
    /// </summary>
    private void FinishGLTFLoad(GameObject loadedModel)
    {
      GltfMetadata gltfMetadata = loadedModel.GetComponent<GltfMetadata>();
      string assetName = null;

      ImportTextureMetadataRegistry textureMetadataRegistry = null;
      if (gltfMetadata)
      {
        // extras may be null, in which case assetName stays null.
        assetName = gltfMetadata.extras?.Value<string>("title");
        textureMetadataRegistry = gltfMetadata.importTextureMetadataRegistry;
      }

      // FinishLoad stamps the original object before it is handed to AnnotatedImporter.
      FinishLoad(loadedModel);

      // instead of setting the loadedModel directly,
      // we need to first re-parent to the annotation bucket
      GameObject model = AnnotatedImporter.ImportContent(loadedModel);

      // destroy the model and use only the asset bucket's child as the instance we'll actually use
      UnityEngine.Object.DestroyImmediate(loadedModel);
      loadedModel = model;

      // add some metadata to be used once exported
      ImportMetadata importMetadata = loadedModel.GetOrAddComponent<ImportMetadata>();
      // glTF content is tagged as metres.
      importMetadata.unitHint = Units.UnitTypes.M;
      importMetadata.assetName = assetName;
      importMetadata.textureMetadataRegistry = textureMetadataRegistry;

      FinishImport(loadedModel);
    }

    /// <summary>
    /// Publishes the loaded object as it is, with no re-parenting step.
    /// </summary>
    private void FinishGenericLoad(GameObject loadedModel)
    {
      FinishLoad(loadedModel);
      FinishImport(loadedModel);
    }

    /// <summary>
    /// Same pattern as the glTF path, but through SimpleSpaceImporter and with no extra import
    /// metadata.
    /// </summary>
    private void FinishSimpleLoad(GameObject loadedModel)
    {
      FinishLoad(loadedModel);

      // instead of setting the loadedModel directly,
      // we need to first re-parent to the annotation bucket
      GameObject model = SimpleSpaceImporter.ImportContent(loadedModel);

      // destroy the model and use only the asset bucket's child as the
      // instance we'll actually use
      UnityEngine.Object.DestroyImmediate(loadedModel);
      loadedModel = model;

      FinishImport(loadedModel);
    }

    /// <summary>
    /// Last step of every successful path. The cleanup destroys the object only when it is called
    /// with an exception, so on success the object survives as the pipeline's output.
    /// </summary>
    private void FinishImport(GameObject loadedModel)
    {
      // If something else fails, cleanup the loaded game object
      runArgs.cleanupActions.Add(
        delegate(Exception e)
        {
          if (e != null)
            UnityEngine.Object.DestroyImmediate(loadedModel);
        });

      outPins[(int)OutPins.IMPORT_OBJECT].data = loadedModel;
      Finish(new ImporterPipelineNode.NodeResult(null));
    }

    /// <summary>
    /// The GUID and filename are filled in only when empty, so values already on the object are
    /// kept. For example, the input path "models/chair.fbx" yields "chair.fbx".
    /// </summary>
    private void FinishLoad(GameObject loadedModel)
    {
      AssetMetadata metadata = loadedModel.GetOrAddComponent<AssetMetadata>();

      if (string.IsNullOrEmpty(metadata.importGUID))
        metadata.importGUID = Guid.NewGuid().ToString();

      if (string.IsNullOrEmpty(metadata.importFilename))
        metadata.importFilename = Path.GetFileName((string)inPins[(int)InPins.FILEPATH_STRING].data);
    }

    void LoadModelFromFile(string filePath)
    {
      Importer.FileType modelType = Importer.GetFileType(filePath);

      switch (modelType)
      {
        case Importer.FileType.MODEL:
          Load3DFile(filePath);
          break;
        case Importer.FileType.SKP:
          LoadSKPFile(filePath);
          break;
        case Importer.FileType.GLTF:
          LoadGLTF(filePath, FinishGLTFLoad, OnError);
          break;
        case Importer.FileType.IMAGE:
          Load2DFile(filePath);
          break;
        case Importer.FileType.VIDEO:
          LoadVideo(filePath);
          break;
        default:
          break;
      }
    }

    private void LoadVideo(string filePath)
    {
      CreateVideoModel(filePath);
    }

    private void Load3DFile(string filePath)
    {
      TriLib.AssetLoader loader = new TriLib.AssetLoader();

      TriLib.AssetLoaderOptions uziOptions = TriLib.AssetLoaderOptions.CreateInstance();
      uziOptions.DontLoadAnimations = true;
      uziOptions.DontLoadCameras = true;
      uziOptions.DontGenerateAvatar = true;
      uziOptions.UseCutoutMaterials = false;
      uziOptions.DontLoadLights = true;
      uziOptions.ApplyAlphaMaterials = false;

      // A file name ending in "_Z-UP" before its extension is rotated 90 degrees about X. For
      // example, "chair_Z-UP.obj" is rotated and "chair.obj" is not.
      if (Path.GetFileNameWithoutExtension(filePath).EndsWith("_Z-UP"))
        uziOptions.RotationAngles = new Vector3(90, 0, 0);
      else
        uziOptions.RotationAngles = new Vector3(0, 0, 0);
      uziOptions.UseStandardSpecularMaterial = true;
      // Triangulation is added to the existing post-process flags rather than replacing them.
      uziOptions.PostProcessSteps |= TriLib.AssimpPostProcessSteps.Triangulate;

      GameObject loadedModel = loader.LoadFromFile(filePath, uziOptions);
      // This loads synchronously, so the node has already finished by the time ASSET_STATUS is set
      // below.
      FinishSimpleLoad(loadedModel);

      // An invalid listener tells WaitForTexturesNode there is nothing to wait for.
      outPins[(int)OutPins.ASSET_STATUS].data = new GameObjectStatusListener(null, GameObjectStatus.InvalidListener);
    }

    /// <summary>
    /// Acts only once the status is finished. Reports are moved into the run report and then
    /// cleared, so they are not copied twice. Ok instantiates and passes the object on, Failed
    /// passes the error on, and any other state does nothing.
    /// </summary>
    void OnGLTFStatus(GameObjectStatus status, Action<GameObject> onComplete, Action<Exception> onError)
    {
      // Don't care until it's finished
      if (!status.finished)
        return;

      runArgs.report.ConcatenateMany(status.Reports);
      status.ClearReports();

      switch (status.state)
      {
        case GameObjectStatus.State.Ok:
          try
          {
            onComplete(status.ImmediateInstantiate(false));
          }
          catch (Exception e)
          {
            onError(e);
          }
          break;
        case GameObjectStatus.State.Failed:
          onError(status.error);
          break;
      }
    }

    /// <summary>
    /// With a registry, the glTF loads through a registry listener that forwards progress and
    /// status. An invalid handle throws, and Run's catch turns that into a failed node. Without a
    /// registry, the UnityGLTF coroutine runs on the controller and ASSET_STATUS gets an invalid
    /// listener.
    /// </summary>
    private void LoadGLTF(string filePath, Action<GameObject> onComplete, Action<Exception> onError)
    {
      if (fileRegistry != null)
      {
        GameObjectStatus.ListenerHandle listener = fileRegistry.AddGameObjectListener(
          filePath, true, (GameObjectStatus s) =>
          {
            s.AddProgressListener(OnProgress);
            OnGLTFStatus(s, onComplete, onError);
          });

        if (listener == GameObjectStatus.InvalidListener)
          throw new Exception("Couldn't Load GLTF File");

        // If the pipeline later fails, the registry listener is removed so that no further
        // callbacks reach this node.
        runArgs.cleanupActions.Add(
          delegate (Exception e)
          {
            if (e != null)
              fileRegistry.RemoveGameObjectListener(listener);
          });

        outPins[(int)OutPins.ASSET_STATUS].data = new GameObjectStatusListener(fileRegistry, listener);
      }
      else
      {
        WildspaceController.Instance.StartCoroutine(LoadGLTFCo(filePath, onComplete, onError));
        outPins[(int)OutPins.ASSET_STATUS].data = new GameObjectStatusListener(null, GameObjectStatus.InvalidListener);
      }
    }

    /// <summary>
    /// Progress is reported as segmentWeight times the loader's fraction; for example, 0.5 sets
    /// this segment to 5 of its 10.
    /// </summary>
    private const double segmentWeight = 10.0;
    public override void AllocateProgressSegments(Progress progress)
    {
      this.progress = progress;
      progressSegment = progress.AddSegment(segmentWeight);
    }

    /// <summary>
    /// Starts from the default options and adds BakeComplexComponents only when the config flag is
    /// set.
    /// </summary>
    private static SketchupImporter.Options GetSketchupImporterOptions()
    {
      SketchupImporter.Options options = SketchupImporter.Options.Default;

      if (Importer.configSkpBakeAllComponents.Value)
        options |= SketchupImporter.Options.BakeComplexComponents;

      return options;
    }

    private void OnSketchupStatus(GameObjectStatus status)
    {
      // Subscribe for progress updates.
      status.AddProgressListener(OnProgress);

      // Don't care until it's finished
      if (!status.finished)
        return;

      // Tracked outside the try so that the catch can destroy whichever objects were created
      // before an exception.
      GameObject srcGo = null, rootGo = null;

      try
      {
        runArgs.report.ConcatenateMany(status.Reports);
        status.ClearReports();

        switch (status.state)
        {
          case GameObjectStatus.State.Ok:
            // Create instance of the loaded asset
            srcGo = status.CreateInstance();

            FinishLoad(srcGo);

            // SketchUp specific import options are handled internally in the
            // SketchupImporter class, they cannot be passed from outside.
            // If you want to modify the behaviour, please modify the code of 
            // SketchupImporter itself.
            rootGo = SketchupImporter.ImportContent(
              srcGo, GetSketchupImporterOptions());
            // The source instance is only an input to ImportContent. Once it is destroyed, Unity's
            // null check makes the catch skip it.
            UnityEngine.Object.DestroyImmediate(srcGo);

            FinishImport(rootGo);
            break;
          case GameObjectStatus.State.Failed:
            Finish(new ImporterPipelineNode.NodeResult(status.error));
            break;
        }
      }
      catch (Exception e)
      {
        // Cleanup in case of exception
        if (srcGo)
          UnityEngine.Object.DestroyImmediate(srcGo);
        if (rootGo)
          UnityEngine.Object.DestroyImmediate(rootGo);

        Finish(new ImporterPipelineNode.NodeResult(e));
      }
    }

    /// <summary>
    /// Registers OnSketchupStatus with the registry, publishes the handle on ASSET_STATUS, and
    /// removes the listener if the pipeline fails.
    /// </summary>
    public void LoadSKPFile(string filePath)
    {
      GameObjectStatus.ListenerHandle listener =
        fileRegistry.AddGameObjectListener(filePath, false, OnSketchupStatus);

      outPins[(int)OutPins.ASSET_STATUS].data =
        new GameObjectStatusListener(fileRegistry, listener);

      runArgs.cleanupActions.Add(
        delegate (Exception e)
        {
          if (e != null)
            fileRegistry.RemoveGameObjectListener(listener);
        });
    }

    /// <summary>
    /// The FileLoader is rooted at the file's directory, so resources referenced relative to the
    /// glTF file resolve next to it. A null LastLoadedScene after loading is reported as an error.
    /// </summary>
    static IEnumerator LoadGLTFCo(string filePath, Action<GameObject> onComplete, Action<Exception> onError)
    {
      UnityGLTF.Loader.ILoader loader = new UnityGLTF.Loader.FileLoader(URIHelper.GetDirectoryName(filePath));
      UnityGLTF.GLTFSceneImporter importer = new UnityGLTF.GLTFSceneImporter(filePath, loader);
      yield return importer.LoadScene();

      GameObject loadedModel = importer.LastLoadedScene;

      if (loadedModel == null)
      {
        onError(new Exception("Couldn't Load GLTF File"));
        yield break;
      }

      onComplete(loadedModel);
    }

    void OnError(Exception e)
    {
      Finish(new ImporterPipelineNode.NodeResult(e));
    }

    /// <summary>
    /// The progress field may be null when no segment was allocated, and then updates are dropped.
    /// </summary>
    void OnProgress(float value)
    {
      if (progress != null)
        progress.SetSegment(progressSegment, segmentWeight * value);
    }

    /// <summary>
    /// Builds two quads that share one material under a holder, with the front quad turned 180
    /// degrees about Y so the image shows from both sides. For 1920x1080, sizeRatio is about 1.778,
    /// so each quad's Y scale is 0.5625. Pixels are recorded as square (1:1).
    /// </summary>
    private void CreateImageModel(string filePath, Texture2D image)
    {
      GameObject imageHolder = new GameObject("ImageHolder");

      // Save image information
      ImportMetadata metadata = imageHolder.AddComponent<ImportMetadata>();
      metadata.width = image.width;
      metadata.height = image.height;
      metadata.pixelAspectNumerator = 1;
      metadata.pixelAspectDenominator = 1;

      float sizeRatio = (float)image.width / image.height;

      Material material = CreateMaterial(image);
      material.name = Path.GetFileNameWithoutExtension(filePath);

      GameObject frontImage = new GameObject("FrontImage");
      SetupImage(material, sizeRatio, frontImage, imageHolder.transform);
      frontImage.transform.localEulerAngles = new Vector3(0, 180, 0);

      GameObject backImage = new GameObject("BackImage");
      SetupImage(material, sizeRatio, backImage, imageHolder.transform);

      FinishImport(imageHolder);
    }

    /// <summary>
    /// The pixel aspect ratio is folded into sizeRatio. For example, 720x480 with a 32:27 pixel
    /// aspect gives 23040/12960, about 1.778.
    /// </summary>
    void OnVideoPrepared(GameObject videoHolder, UnityEngine.Video.VideoPlayer player)
    {
      int width = (int)player.width;
      int height = (int)player.height;

      UnityEngine.Debug.Log(string.Format("Video Prepared : {0} x {1}", player.width, player.height));

      float sizeRatio = (float)(player.width * player.pixelAspectRatioNumerator) / (float)(player.height * player.pixelAspectRatioDenominator);

      // Save image information
      ImportMetadata metadata = videoHolder.AddComponent<ImportMetadata>();
      metadata.width = width;
      metadata.height = height;
      metadata.pixelAspectNumerator = (int)player.pixelAspectRatioNumerator;
      metadata.pixelAspectDenominator = (int)player.pixelAspectRatioDenominator;

      // The video frame comes through the emission map on a black base colour.
      Material material = new Material(Shader.Find("GLTF/PbrMetallicRoughness"));
      material.name = "VideoTest";
      material.EnableKeyword("_EMISSION");
      material.SetTexture("_EmissionMap", player.texture);
      material.SetColor("_EmissionColor", Color.white);
      material.SetColor("_Color", Color.black);

      // check for WebM extensions
      string extension = Path.GetExtension(player.url.Substring("file://".Length));
      if (string.Compare(extension, ".webm", StringComparison.OrdinalIgnoreCase) == 0 ||
          string.Compare(extension, ".vp8", StringComparison.OrdinalIgnoreCase) == 0)
      {
        // Only WebM and VP8 sources get blend mode and the video as main texture.
        PBRShaders.SetupMaterialWithBlendMode(material, GLTFBlendMode.Blend);
        material.mainTexture = player.texture;
      }

      GameObject frontImage = new GameObject("FrontImage");
      SetupImage(material, sizeRatio, frontImage, videoHolder.transform);
      frontImage.transform.localEulerAngles = new Vector3(0, 180, 0);

      GameObject backImage = new GameObject("BackImage");
      SetupImage(material, sizeRatio, backImage, videoHolder.transform);

      player.Play();

      // ASSET_STATUS holds an invalid texture listener, so there is nothing for later nodes to
      // wait on.
      outPins[(int)OutPins.ASSET_STATUS].data =
        new TextureStatusListener(null, TextureStatus.InvalidListener);

      FinishImport(videoHolder);
    }

    /// <summary>
    /// A "Cannot read file." error is replaced with a friendlier message plus a codec hint chosen
    /// by extension. For example, ".MP4" is lowercased and adds "mp4". Any other message is passed
    /// through unchanged.
    /// </summary>
    void OnVideoError(UnityEngine.Video.VideoPlayer player, string message)
    {
      if (message.Contains("Cannot read file."))
      {
        // this message only makes sense if the codec wasn't supported
        message = "Unable to import video.";

        string extension = Path.GetExtension(player.url).ToLower();
        switch (extension)
        {
          case ".mp4":
          case ".m4v":
            message = message + "  Ensure that this " + extension.Substring(1) + " file contains H.264 video.";
            break;
          case ".webm":
          case ".vp8":
            message = message + "  Ensure that this " + extension.Substring(1) + " file constains VP8 video.";
            break;
          default:
            break;
        }
      }

      Finish(new ImporterPipelineNode.NodeResult(new WildException(message)));
    }

    /// <summary>
    /// The holder is registered for Destroy before anything else, so a later failure removes it.
    /// APIOnly mode renders into player.texture, with no audio and looping. The result arrives
    /// through prepareCompleted, which calls OnVideoPrepared, or through errorReceived, which calls
    /// OnVideoError.
    /// </summary>
    private void CreateVideoModel(string filePath)
    {
      GameObject imageHolder = new GameObject("VideoHolder");
      runArgs.cleanupActions.Add(
        delegate (Exception e)
        {
          if (e != null)
            UnityEngine.Object.Destroy(imageHolder);
        });
      UnityEngine.Video.VideoPlayer player = imageHolder.AddComponent<UnityEngine.Video.VideoPlayer>();
      player.source = UnityEngine.Video.VideoSource.Url;
      player.renderMode = UnityEngine.Video.VideoRenderMode.APIOnly;
      player.audioOutputMode = UnityEngine.Video.VideoAudioOutputMode.None;
      player.isLooping = true;
      player.url = "file://" + filePath;
      player.errorReceived += OnVideoError;

      UnityEngine.Video.VideoPlayer.EventHandler preparedHandler = null;
      preparedHandler = (v) =>
      {
        // The handler unsubscribes itself, so OnVideoPrepared runs only for the first preparation.
        v.prepareCompleted -= preparedHandler;
        OnVideoPrepared(imageHolder, v);
      };
      player.prepareCompleted += preparedHandler;

      player.Prepare();
    }

    /// <summary>
    /// The inner catch wraps any failure, including one thrown by CreateImageModel, in a
    /// PipelineException that names the file. The outer catch turns that into a failed node.
    /// </summary>
    private void OnLoad2DTextureStatus(string filepath, TextureStatus status)
    {
      // Don't care until it's finished
      if (!status.finished)
        return;

      try
      {
        try
        {
          switch (status.state)
          {
            case TextureStatus.State.Ok:
              CreateImageModel(filepath, status.texture);
              break;
            case TextureStatus.State.Failed:
              throw status.error;
            default:
              throw new System.ArgumentOutOfRangeException(
                "Unhandled asset state " + status.state);
          }
        }
        catch (Exception inner)
        {
          throw new PipelineException("Unable to load " + filepath, inner);
        }
      }
      catch (Exception e)
      {
        Finish(new ImporterPipelineNode.NodeResult(e));
      }
    }

    private void Load2DFile(string filePath)
    {
      // Get and attach image
      var textureParams = new TextureParams
      {
        mipmap = true,
        filter = FilterMode.Bilinear,
        readable = true
      };

      // The filePath is captured so the callback can name the file in errors and in the material.
      TextureStatus.ListenerHandle listener = fileRegistry.AddTextureListener(filePath,
        delegate (TextureStatus s)
        {
          OnLoad2DTextureStatus(filePath, s);
        },
        textureParams
        );

      runArgs.cleanupActions.Add(
        delegate (Exception e)
        {
          if (e != null)
            fileRegistry.RemoveTextureListener(listener);
        });

      outPins[(int)OutPins.ASSET_STATUS].data = new TextureStatusListener(fileRegistry, listener);
    }

    /// <summary>
    /// Copies the image into the bottom-left of a texture whose size comes from RoundToNextPOT,
    /// then clears the padding. If 300x200 maps to 512x256, rows 200 to 255 are cleared across all
    /// 512 columns, and columns 300 to 511 are cleared for rows 0 to 199.
    /// </summary>
    Texture2D CreatePowerOfTwoImage(Texture2D originalImage)
    {
      int width = Jalvofen.JalvofenHelper.RoundToNextPOT(originalImage.width);
      int height = Jalvofen.JalvofenHelper.RoundToNextPOT(originalImage.height);
      Texture2D newTexture = new Texture2D(width, height, originalImage.format, false);
      newTexture.SetPixels(0, 0, originalImage.width, originalImage.height, originalImage.GetPixels());

      int widthDifference = width - originalImage.width;
      int heightDifference = height - originalImage.height;
      if (heightDifference > 0)
      {
        Color[] pixels = new Color[width * heightDifference];
        for (int i = 0; i < pixels.Length; ++i)
        {
          pixels[i] = Color.clear;
        }
        newTexture.SetPixels(0, originalImage.height, width, heightDifference, pixels);
      }
      if (widthDifference > 0)
      {
        Color[] pixels = new Color[originalImage.height * widthDifference];
        for (int i = 0; i < pixels.Length; ++i)
        {
          pixels[i] = Color.clear;
        }
        newTexture.SetPixels(originalImage.width, 0, widthDifference, originalImage.height, pixels);
      }

      // Apply uploads the pixel changes to the GPU copy of the texture.
      newTexture.Apply();

      return newTexture;
    }

    /// <summary>
    /// Crops the bottom-left region given by textureScale, rounding down. For example, 512x256 with
    /// scale (0.5859375, 0.78125) gives 300x200.
    /// </summary>
    static Texture2D RevertPowerOfTwoImage(Texture2D powImage, Vector2 textureScale)
    {
      int newWidth = Mathf.FloorToInt(powImage.width * textureScale.x);
      int newHeight = Mathf.FloorToInt(powImage.height * textureScale.y);

      Texture2D newTexture = new Texture2D(newWidth, newHeight);
      newTexture.SetPixels(0, 0, newWidth, newHeight, powImage.GetPixels(0, 0, newWidth, newHeight));
      newTexture.Apply();

      return newTexture;
    }

    /// <summary>
    /// Picks Blend mode when the image has alpha and Opaque otherwise. A failing alpha check is
    /// logged and rethrown to the caller.
    /// </summary>
    private Material CreateMaterial(Texture2D image)
    {
      // Create the appropriate material
      Material newMaterial = new Material(Shader.Find("GLTF/PbrMetallicRoughness"));

      newMaterial.mainTexture = image;
      bool isOpaque = true;
      try
      {
        if (image.HasAlpha())
          isOpaque = false;
      }
      catch (Exception e)
      {
        UnityEngine.Debug.LogWarning(
          "ModelImportNode: Main Texture could not be parsed for alpha values: " + e.Message);
        throw e;
      }

      PBRShaders.SetupMaterialWithBlendMode(
        newMaterial, isOpaque ? GLTFBlendMode.Opaque : GLTFBlendMode.Blend);

      return newMaterial;
    }

    /// <summary>
    /// Parents the object without keeping its world position and scales Y by 1/sizeRatio, so the
    /// quad's height-to-width ratio follows the image.
    /// </summary>
    private void SetupImage(Material mat, float sizeRatio, GameObject gameObject, Transform parent)
    {
      gameObject.transform.SetParent(parent, false);
      gameObject.transform.localPosition = Vector3.zero;
      gameObject.transform.localScale = new Vector3(1, 1 / sizeRatio, 1);
      MeshFilter meshFilter = gameObject.AddComponent<MeshFilter>();
      MeshRenderer meshRenderer = gameObject.AddComponent<MeshRenderer>();

      meshFilter.mesh = PrimitiveHelper.GetPrimitiveMesh(PrimitiveType.Quad);
      meshRenderer.sharedMaterial = mat;
    }

    /// <summary>
    /// Sets mainTextureScale on the passed material itself, then wraps the material in an object
    /// that uses the shared triangle mesh.
    /// </summary>
    public static GameObject MaterialObjectFromMaterial(Material material, Vector2 textureScale)
    {
      material.mainTextureScale = textureScale;

      GameObject parent = new GameObject("MaterialObject");

      MeshFilter meshFilter = parent.AddComponent<MeshFilter>();
      MeshRenderer meshRenderer = parent.AddComponent<MeshRenderer>();

      meshFilter.sharedMesh = MaterialTriangleMesh;
      meshRenderer.sharedMaterial = material;

      return parent;
    }

    /// <summary>
    /// A material with no name gets "Material." plus its instance ID as the object name.
    /// </summary>
    public static GameObject CreateMaterialObject(Material material)
    {
      string materialName = material.name;
      if (string.IsNullOrEmpty(materialName))
      {
        materialName = "Material." + material.GetInstanceID();
      }
      GameObject parent = new GameObject(materialName);

      MeshFilter meshFilter = parent.AddComponent<MeshFilter>();
      MeshRenderer meshRenderer = parent.AddComponent<MeshRenderer>();

      meshFilter.sharedMesh = MaterialTriangleMesh;
      meshRenderer.sharedMaterial = material;

      return parent;
    }
  }
}
