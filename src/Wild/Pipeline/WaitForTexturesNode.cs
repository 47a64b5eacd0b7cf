/*
 * Forwards its input status listener once textures are ready. A valid GameObjectStatusListener has
 * its status looked up in the file registry and polled once per frame in a coroutine, until the
 * status fails or reports all textures loaded. Any other listener is passed straight through.
 */
using System;
using System.Collections;
using UnityEngine;
using Wild.Assets;

namespace Wild.Pipeline
{
  public class WaitForTexturesNode : ImporterPipelineNode
  {
    public override string friendlyName
    {
      get { return "Wait for textures"; }
    }

    public WaitForTexturesNode()
    {
      AddInPin(new ImporterPipelinePin<StatusListener>());
      AddOutPin(new ImporterPipelinePin<StatusListener>());
    }

    IEnumerator _Run(GameObjectStatusListener listener, GameObjectStatus gos)
    {
      Exception err = null;
      while (true)
      {
        bool waiting = false;
        try
        {
          // A Failed state stops the wait without failing the node; only an exception from these
          // checks fails it.
          waiting = gos.state != Status.State.Failed && !gos.AllTexturesLoaded();
        }
        catch (Exception e)
        {
          err = e;
        }

        if (!waiting || err != null)
          break;

        yield return null;
      }

      // The output is left unset when a check threw.
      if (err == null)
        outPins[0].data = listener;

      Finish(new NodeResult(err));
    }

    public override void Run(ImporterPipelineNode.RunArgs args)
    {
      try
      {
        Begin();

        StatusListener listener = (StatusListener)inPins[0].data;

        GameObjectStatusListener goListener = listener as GameObjectStatusListener;
        if (goListener != null && goListener.IsValid)
        {
          GameObjectStatus gos = Wildspace.fileRegistry.FindGameObject(goListener);

          // Run returns at once, and the coroutine calls Finish later.
          WildspaceController.Instance.StartCoroutine(_Run(goListener, gos));
        }
        else
        {
          // For simple imports don't need to wait for textures.
          // Textures are loaded by Trilib synchronously, and they don't
          // support asynchronous loading anyways..
          outPins[0].data = listener;
          Finish(new NodeResult());
        }
      }
      catch (Exception e)
      {
        Finish(new NodeResult(e));
      }
    }
  }
}
