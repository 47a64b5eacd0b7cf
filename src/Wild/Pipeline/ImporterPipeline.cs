/*
 * A Unity component that owns one PipelineRunner and passes its success, failure and cancel
 * callbacks, its progress and Cancel straight through to it, ticking the runner once per frame
 * from Update. Each Start*Pipeline method builds one kind of pipeline, initialises that pipeline's
 * start node with the method's arguments and hands it to StartPipeline. StartPipeline wipes and
 * recreates the importer's temp folder before starting the runner. If the folder can't be reset,
 * the run is finished as failed with the exception and the runner is never started. The component
 * also serves as the coroutine runner that nodes receive through the run args.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using Port;
using Wild.Assets;

namespace Wild.Pipeline
{
  public class ImporterPipeline : WildspaceComponent, ICoroutineRunner
  {
    /// <summary>
    /// Every start method on this component feeds this same runner instance, and all the forwarding
    /// properties below read or write its fields.
    /// </summary>
    PipelineRunner runner = new PipelineRunner();

    // Transfer events to the runner
    public Action<PipelineRunner.EndArgs> OnPipelineSucceeded
    {
      get { return runner.OnPipelineSucceeded; }
      set { runner.OnPipelineSucceeded = value; }
    }
    public Action<PipelineRunner.EndArgs> OnPipelineFailed
    {
      get { return runner.OnPipelineFailed; }
      set { runner.OnPipelineFailed = value; }
    }
    public Action<PipelineRunner.EndArgs> OnPipelineCanceled
    {
      get { return runner.OnPipelineCanceled; }
      set {  runner.OnPipelineCanceled = value; }
    }

    // Transfer the progress to the runner
    public Progress progress
    {
      get { return runner.progress; }
    }

    public void Cancel()
    {
      runner.Cancel();
    }

    void Update()
    {
      // Pipelines only advance while Unity calls Update, so disabling this component pauses the
      // runner.
      runner.Tick();
    }

    public void StartImportPipeline(ImporterPipelineNode.RunArgs args, string filepath)
    {
      PipelineImportFile pipeline = new PipelineImportFile();
      pipeline.startNode.Init(new PipelineImportFile.PipelineImportStartArgs(filepath));

      StartPipeline(pipeline, args);
    }

    public void StartUploadPipeline(
      ImporterPipelineNode.RunArgs args, GameObject root, string parentId, Prop.PropType propType,
      bool importCollection, bool saveMaterials, ModelViewer viewer)
    {
      PipelineUploadContent pipeline = new PipelineUploadContent();
      pipeline.startNode.Init(new PipelineUploadStartNode.PipelineUploadStartArgs(
        root, parentId, propType, importCollection, saveMaterials, viewer));

      StartPipeline(pipeline, args);
    }

    public void StartDirectPipeline(
      ImporterPipelineNode.RunArgs args, string filePath, string parentId, ImportType importType,
      bool importCollection, bool saveMaterials, ModelViewer viewer)
    {
      PipelineImportDirect pipeline = new PipelineImportDirect();
      pipeline.startNode.Init(new PipelineImportDirectStartNode.PipelineImportDirectStartArgs(
        filePath, parentId, importType, importCollection, saveMaterials, viewer));

      StartPipeline(pipeline, args);
    }

    void StartPipeline(Pipeline pipeline, ImporterPipelineNode.RunArgs args)
    {
      // safer file system code (if we have sufficient permission)
      // forget about stale temp content and media merge conflicts...
      // but also in case the import fails we'll have clean dirs to
      // debug in subsequent tries...
      try
      {
        // A recursive delete followed by a create leaves an empty temp folder for each run. Any IO
        // or permission error from either call lands in the catch below.
        if (Directory.Exists(Importer.tempPath))
          Directory.Delete(Importer.tempPath, true);
        Directory.CreateDirectory(Importer.tempPath);
      }
      catch (Exception e)
      {
        UnityEngine.Debug.LogError("Couldn't access temp folder");
        // Finishing through the runner lets failure subscribers hear about a pipeline that never
        // started.
        FinishPipeline(new PipelineRunner.EndArgs(false, e));
        return;
      }

      // This is set before the runner starts, so nodes can launch coroutines through this
      // component.
      args.coroutineRunner = this;

      runner.StartPipeline(pipeline, args);
    }

    void FinishPipeline(PipelineRunner.EndArgs args)
    {
      runner.FinishPipeline(args);
    }

    /// <summary>
    /// Explicit interface implementation: the enumerator is wrapped in a CoroutineCancelable bound
    /// to this component, which gives the caller an ICancelable handle.
    /// </summary>
    ICancelable ICoroutineRunner.StartCoroutine(System.Collections.IEnumerator enumerator)
    {
      return new CoroutineCancelable(this, enumerator);
    }
  }
}
