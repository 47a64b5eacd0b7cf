/*
 * Wires the node graph for importing one file. Pin 0 runs from the start node through
 * IrisPipeNode, model import, skinned-mesh baking, mesh combining, material conversion, bounds,
 * origin centering, colliders and verification to the end node. Start pin 1 also feeds pin 1 of
 * the end, centering and collider nodes. ModelImportNode's ASSET_STATUS output goes through
 * WaitForTexturesNode into end pin 2. The start args carry the file path, and the end args carry
 * the resulting object, file type, status listener and report.
 */
using UnityEngine;
using Wild.Gltf;

namespace Wild.Pipeline
{
  public class PipelineImportFile : Pipeline
  {
    public class PipelineImportStartArgs : PipelineRunner.StartArgs
    {
      public readonly string filePath;

      public PipelineImportStartArgs(string filePath)
      {
        this.filePath = filePath;
      }

      public override string ToString()
      {
        return "FilePath: " + filePath;
      }
    }

    public class PipelineImportEndArgs : PipelineRunner.EndArgs
    {
      public readonly GameObject gameObject;
      public readonly Importer.FileType fileType;
      public readonly Wild.Assets.StatusListener listener;
      public readonly Wild.Assets.Report report;

      public PipelineImportEndArgs(
        bool successful,
        GameObject gameObject,
        Importer.FileType fileType,
        Wild.Assets.StatusListener listener,
        Wild.Assets.Report report)
        : base(successful)
      {
        this.gameObject = gameObject;
        this.fileType = fileType;
        this.listener = listener;
        this.report = report;
      }
    }

    public override string friendlyName
    {
      get { return "Model Import Pipeline"; }
    }

    public PipelineImportFile()
    {
      UnityEngine.Debug.Log("Creating Pipeline: " + friendlyName);

      startNode = new ImportStartNode();
      endNode = new ImportEndNode();

      IrisPipeNode irisPipeNode = new IrisPipeNode();
      ModelImportNode modelImportNode = new ModelImportNode();
      BakeSkinnedMeshesNode bakeSkinnedMeshesNode = new BakeSkinnedMeshesNode();
      CombineMeshNode combineMeshNode = new CombineMeshNode();
      ConvertMaterialsNode convertMaterialsNode = new ConvertMaterialsNode();
      CreateBoundsNode createBoundsNode = new CreateBoundsNode();
      CenterOriginNode centerOriginNode = new CenterOriginNode();
      CreateMeshColliders createMeshColliders = new CreateMeshColliders();
      WaitForTexturesNode waitForTexturesNode = new WaitForTexturesNode();
      VerifyImportNode verifyImportNode = new VerifyImportNode();

      // ConnectTo takes the target node, then the source output pin, then the target input pin;
      // for example, the call that links model import to WaitForTexturesNode uses output 1
      // (ASSET_STATUS) and input 0.
      startNode.ConnectTo(endNode, 1, 1);
      startNode.ConnectTo(centerOriginNode, 1, 1);
      startNode.ConnectTo(createMeshColliders, 1, 1);

      startNode
        .ConnectTo(irisPipeNode, 0, 0)
        .ConnectTo(modelImportNode, 0, 0)
        .ConnectTo(bakeSkinnedMeshesNode, 0, 0)
        .ConnectTo(combineMeshNode, 0, 0)
        .ConnectTo(convertMaterialsNode, 0, 0)
        .ConnectTo(createBoundsNode, 0, 0)
        .ConnectTo(centerOriginNode, 0, 0)
        .ConnectTo(createMeshColliders, 0, 0)
        .ConnectTo(verifyImportNode, 0, 0)
        .ConnectTo(endNode, 0, 0);

      modelImportNode.ConnectTo(waitForTexturesNode, 1, 0);
      waitForTexturesNode.ConnectTo(endNode, 0, 2);
    }
  }
}
