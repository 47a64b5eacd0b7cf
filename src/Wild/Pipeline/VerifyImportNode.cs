/*
 * Passes the imported object through unchanged. It fails with a PipelineException when no
 * MeshRenderer is found under the object, or when the first one found has no shared material.
 */
using UnityEngine;

namespace Wild.Pipeline
{
  public class VerifyImportNode : ImporterPipelineNode
  {
    public override string friendlyName
    {
      get { return "Verify Imported Model"; }
    }

    public VerifyImportNode()
    {
      AddInPin(new GameObjectPin());
      AddOutPin(new GameObjectPin());
    }

    public override void Run(ImporterPipelineNode.RunArgs args)
    {
      try
      {
        Begin();
        GameObject loadedItem = (GameObject)inPins[0].data;
        // The output is set before the checks, so it is filled even when the node fails.
        outPins[0].data = loadedItem;

        // Check for geometry
        var geom = loadedItem.GetComponentInChildren<MeshRenderer>();
        if (geom == null)
          throw new PipelineException(
            "The imported file has no geometry.",
            "The imported file has no geometry.");

        if (geom.sharedMaterial == null)
          throw new PipelineException(
            "The imported model has no material.",
            "The imported model has no material.");

        Finish(new ImporterPipelineNode.NodeResult(null));
      }
      catch (System.Exception e)
      {
        Finish(new ImporterPipelineNode.NodeResult(e));
      }
    }
  }
}
