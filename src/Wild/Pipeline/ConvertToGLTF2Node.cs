/*
 * Exports each source prop of an import object to its own glTF file under a temporary folder. The
 * work runs as a coroutine that yields a frame whenever the configured time limit is passed. Run
 * reads the arguments and starts _Run. _Run exports the props one by one through a single shared
 * image mapper and context, and records each result root and file path on its prop. It attaches a
 * texture-size limits extension when hirestextures is set. The import object reaches the output
 * pin only if all props succeed while the node is active.
 */
using System;
using Wild.Assets.GltfExtensions;

namespace Wild.Pipeline {
  public class ConvertToGLTF2Node : ImporterPipelineNode {
    public enum InPins { IMPORT_OBJECT }
    public enum OutPins { IMPORT_OBJECT }

    /// <summary>
    /// A static constructor runs once, before the first instance is built or any static member is
    /// used, so these factories are registered before any export in this class can run.
    /// </summary>
    static ConvertToGLTF2Node() {
      // Extension registration for GLTFSchemaExtensions.ExtensionFactory (these register themselves upon their first use in C# code):
      Wild.Assets.GltfExtensions.Boundsi.Factory.Register();
      Wild.Assets.GltfExtensions.Color.Factory.Register();
      Wild.Assets.GltfExtensions.Limits.Factory.Register();
      GLTF.Schema.KHR_materials_unlitExtensionFactory.Register();
      GLTF.Schema.KHR_texture_transformExtensionFactory.Register();
    }

    public ConvertToGLTF2Node() {
      AddInPin(new GameObjectPin());
      AddOutPin(new GameObjectPin());
    }

    public override string friendlyName => "Save GLTF files";

    System.Collections.IEnumerator _Run(UnityEngine.GameObject obj, Limits limits) {
      var stopwatch = System.Diagnostics.Stopwatch.StartNew();
      var timeLimit = Importer.configCoroutineTimeLimit.Value;

      string gltfPath = null;
      ImportMetadata importMetadata = null;
      Exception err        = null;
      // Setup errors are captured here rather than rethrown because C# forbids a yield inside a
      // try block that has a catch clause. The error is checked right after, so Finish is reported
      // once and the coroutine ends.
      try {
        gltfPath = System.IO.Path.Combine(Importer.tempPath, "GLTF");
        string glbPath = System.IO.Path.Combine(Importer.tempPath, "GLB");
        // Both folders are deleted and recreated, so files from a previous run never mix with this
        // one.
        CreateDir(gltfPath);
        CreateDir(glbPath);

        importMetadata = obj.GetComponent<ImportMetadata>();
      }
      catch(Exception e) {
        err = e;
      }
      if(err != null) {
        Finish(new NodeResult(err));
        yield break;
      }
      var sourcePropList   = obj.GetSourceProps();
      int propIndex        = 0;
      int sourcePropCount  = sourcePropList.Count;
      
      GLTFImageExportMapper imageExportMapper = new GLTFImageExportMapper(importMetadata?.textureMetadataRegistry);
      UnityGLTF.GLTFSceneExporter.SharedContext gltfSharedContext = new UnityGLTF.GLTFSceneExporter.SharedContext() {
        imageExportMapper = imageExportMapper
      };

      foreach(PropMetadata sourceProp in sourcePropList) {
        try {
          if(!active)
            break;

          UnityEngine.Transform propRoot = sourceProp.modelRoot;

          var localPosition = propRoot.transform.localPosition;
          var localRotation = propRoot.transform.localRotation;
          var localScale    = propRoot.transform.localScale;

          // The root is exported from a neutral local transform: position zero when the prop has a
          // shim, and the negated shimT otherwise. The saved values are put back after the save.
          propRoot.localPosition = sourceProp.hasShim ? UnityEngine.Vector3.zero : -sourceProp.shimT;
          propRoot.localRotation = UnityEngine.Quaternion.identity;
          propRoot.localScale    = UnityEngine.Vector3.one;


          var importMeta  = propRoot.GetComponent<AssetMetadata>();
          var propExporter = new UnityGLTF.GLTFSceneExporter(new[] { propRoot }, new UnityGLTF.GLTFSceneExporter.RetrieveTexturePathDelegate(RetrieveTexturePath));

          propExporter.ExtensionWildBounds = true;
          propExporter.ExtensionWildColor = true;
          propExporter.ExtensionWildLayers = true;
          propExporter.ExtrasWildHasDocuments = this.hasDocuments;
          propExporter.AssetExtrasWildImportFilename   = importMeta?.importFilename;
          propExporter.AssetExtrasWildImportGUID       = importMeta?.importGUID;

          if(limits != null) {
            var exportRoot = propExporter.GetRoot();
            exportRoot.ImportExtension("BRILATO_limits");
            exportRoot.AddExtension("BRILATO_limits", limits);
          }

          // File names use the prop index, so the third successful prop is saved as
          // TempGLTFFile2.gltf; the path built below must match this naming.
          var gltfRoot = propExporter.SaveGLTFandBin(gltfPath, "TempGLTFFile" + propIndex, gltfSharedContext);
          imageExportMapper.Reset();
          var gltfFilePath = System.IO.Path.Combine(gltfPath, $"TempGLTFFile{propIndex}.gltf");

          sourceProp.gltfRoot  = gltfRoot;
          sourceProp.modelFile = gltfFilePath;

          // Restore the position, rotation, and scale of the prop
          propRoot.localPosition = localPosition;
          propRoot.localRotation = localRotation;
          propRoot.localScale    = localScale;

          // propIndex advances only here, after a successful save, so with 4 props the progress
          // goes 0.25, 0.5, 0.75, 1. With no props the loop body never runs, so no division
          // happens.
          progress.SetSegment(progressSegment, (double)(++propIndex) / (double)(sourcePropCount));
        }
        catch(Exception e) {
          err = e;
          break;
        }

        if(stopwatch.ElapsedMilliseconds > timeLimit) {
          yield return null;
          stopwatch.Restart();
        }
      }

      if(active && err == null) {
        outPins[0].data = obj;
      }

      // Results
      Finish(new NodeResult(err));
    }

    public override void Run(RunArgs args) {
      Begin();
      try {
        hasDocuments = !string.IsNullOrWhiteSpace(args.GetString("documents"));

        Limits limits = null;
        if(args.GetBool("hirestextures")) {
          limits = new Limits() { textureSize = "hi", };
        }

        PortSdk.Instance.StartCoroutine(_Run((UnityEngine.GameObject)this.inPins[0].data, limits));
      }
      catch(Exception e) {
        Finish(new NodeResult(e));
      }
    }

    public static string RetrieveTexturePath(UnityEngine.Texture texture) {
      // Names a texture by its instance ID as unsigned hexadecimal, so an ID of 255 becomes FF and
      // an ID of -2 becomes FFFFFFFE. Two textures get the same name only if they share an
      // instance ID.
      return string.Format("{0:X}", (uint)(texture.GetInstanceID()));
    }

    public static void CreateDir(string path) {
      if(System.IO.Directory.Exists(path))
        System.IO.Directory.Delete(path, true);

      System.IO.Directory.CreateDirectory(path);
    }

    bool hasDocuments = false;
  }
}
