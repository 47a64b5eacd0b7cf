/*
 * Turns the ContentMetadata hierarchy of an import object into batches of port commands and runs
 * them, with at most two batches in flight. Run reads the pins and starts RunCoroutine.
 * RunCoroutine checks any existing content, sets an import tag for spaces, walks the hierarchy to
 * fill batches of up to 16 commands, and then starts RunCommands. RunCommands sends batches as
 * CommandBatchFinished frees slots, waits for all of them, and then sets the outputs or reports
 * the port error.
 */
using UnityEngine;
using Port;
using Transform = UnityEngine.Transform;
using System.Collections.Generic;
using System.Collections;
using System;

namespace Wild.Pipeline {
  public class CreateContent2Node : ImporterPipelineNode {
    public const string ParentId  = "createcontent:parentid";
    public const string ContentId = "createcontent:contentid";

    public enum InPins {
      IMPORT_OBJECT = 0,
      PARENTID_STRING = 1,
    }

    public enum OutPins {
      IMPORT_OBJECT = 0,
      END_IMPORT_ID = 1,
      IMPORTTAG_STRING = 2,
    }

    public const int commandBatchSize = 16;

    public CreateContent2Node() {
      this.AddInPin(new GameObjectPin());
      this.AddInPin(new StringPin());
      this.AddOutPin(new GameObjectPin());
      this.AddOutPin(new StringPin());
      this.AddOutPin(new StringPin());
    }

    public override string friendlyName => "Create content";

    /// <summary>
    /// Adds one command for the action the metadata requests: a begin-import when creating under a
    /// non-empty parentId, a plain create otherwise, or an atomic update; other actions add
    /// nothing. Create commands return the new id, which is stored on the metadata. At 16 commands
    /// the builder is queued and a new one is made from it. The return value tells the caller
    /// whether to recurse.
    /// </summary>
    bool UpdateContent(ContentMetadata contentMeta, string parentId = null) {
      var action = contentMeta.UpdateContent(out var upd, parentId);
      switch(action) {
        case ContentMetadata.UpdateAction.Create:
          if(!string.IsNullOrEmpty(parentId)) {
            contentMeta.id = endImportId = updateCommands.AddBeginImport(upd);
          }
          else {
            contentMeta.id = updateCommands.AddCreateContent(upd);
          }
          break;
        case ContentMetadata.UpdateAction.Update:
          updateCommands.AddUpdateAtomicContent(upd);
          break;
      };

      if(updateCommands.count >= commandBatchSize) {
        commandBatches.Add(updateCommands);
        updateCommands = CommandBuilder.CreateFrom(updateCommands);
      }

      return contentMeta.HasChildContent();
    }

    /// <summary>
    /// Port callback for one batch, ignored once the node is inactive. Every result is stored in
    /// err, and only a success returns a send slot and advances progress; for example, 2 of 3
    /// batches finished gives 0.667. A failure keeps its slot, and RunCommands stops on the stored
    /// error.
    /// </summary>
    void CommandBatchFinished(Error err) {
      if(!active)
        return;

      this.err = err;
      if(!err.IsOk) {
        return;
      }

      commandBatchQueueLimit++;
      ++commandBatchesFinished;
      progress.SetSegment(progressSegment, (double)commandBatchesFinished / (double)commandBatches.Count);
    }

    /// <summary>
    /// Depth-first walk in which objects without ContentMetadata are passed through, so their
    /// children are checked against the nearest content ancestor. Children are updated without a
    /// parentId, so only the root call can issue a begin-import.
    /// </summary>
    void UpdateChildContent(Transform transform, ContentMetadata parentContent) {
      foreach(Transform child in transform) {
        // Get the children's content metadata
        var contentMeta = child.gameObject.GetComponent<ContentMetadata>();

        // If a content metadata does not exist for this gameobject continue down the hierarchy
        if(!contentMeta) {
          UpdateChildContent(child, parentContent);
          continue;
        }

        // Ensure content parent hierarchy agrees with game object heirarchy
        if(contentMeta.parent != parentContent) {
          throw new PipelineException("Content metadata parent does not agree with the game object hierarchy.");
        }

        // If the content is a leaf then continue
        if(false == UpdateContent(contentMeta)) {
          continue;
        }

        // Recursive call
        UpdateChildContent(child, contentMeta);
      }
    }

    IEnumerator RunCommands(GameObject obj) {
      foreach(var commandBatch in commandBatches) {
        // commandBatchQueueLimit counts free send slots. It starts at 2, drops on each send and
        // rises on each successful callback, so this loop waits a frame at a time while two
        // batches are outstanding.
        while(active && err.IsOk && (0 == commandBatchQueueLimit))
          yield return null;

        if(!active || !err.IsOk) {
          break;
        }

        --commandBatchQueueLimit;
        PortSdk.Instance.port.RunCommands(commandBatch, CommandBatchFinished);
      }

      while(active && err.IsOk && (commandBatchesFinished < commandBatches.Count))
        yield return null;

      // The port error is rethrown so the catch turns it into a failed NodeResult; if the node has
      // become inactive, nothing is finished here.
      try {
        if(!err.IsOk) {
          throw new PipelineException(err.message);
        }

        if(active) {
          outPins[(int)OutPins.IMPORT_OBJECT].data = obj;
          outPins[(int)OutPins.END_IMPORT_ID].data = endImportId;

          Finish(new NodeResult(null));
        }
      }
      catch(System.Exception e) { Finish(new NodeResult(e)); }
    }

    IEnumerator RunCoroutine(RunArgs args, GameObject obj, string parentId) {
      // Create a content object from the given import object
      if(obj) {
        var contentMeta = obj.GetComponent<ContentMetadata>();

        if(contentMeta) {
          // Content that already has an id is queried first. Only the response's error is used,
          // and polling continues each frame until content arrives or an error is reported.
          if(!string.IsNullOrEmpty(contentMeta.id)) {
            QueryContentResponse resp = default(QueryContentResponse);
            PortSdk.Instance.port.QueryContentTree(contentMeta.id, (r) => { resp = r; });
            while(resp.error.IsOk && resp.content == null) {
              yield return null;
            }

            try {
              if(!resp.error.IsOk) {
                throw new WildException(resp.error.ErrorString());
              }
            }
            catch(Exception e) {
              Finish(new NodeResult(e));
              yield break;
            }
          }

          var spaceMeta = contentMeta as SpaceMetadata;
          if(spaceMeta) {
            // Generate a random import tag
            string importTag              = Guid.NewGuid().ToString();
            // A new GUID tags this import on the builder. A space that already exists gets a
            // clear-import command for this tag ahead of all content updates.
            updateCommands.importTag      = importTag;

            // Remove the current import from the space
            if(!string.IsNullOrEmpty(spaceMeta.id)) {
              updateCommands.AddClearImport(spaceMeta.id, importTag);
            }

            // Set the output
            outPins[(int)OutPins.IMPORTTAG_STRING].data = importTag;
          }
          else {
            // Set the output
            outPins[(int)OutPins.IMPORTTAG_STRING].data = string.Empty;
          }

          try {
            if(UpdateContent(contentMeta, parentId)) {
              UpdateChildContent(contentMeta.gameObject.transform, contentMeta);
            }
          }
          catch(Exception e) {
            Finish(new NodeResult(e));
            yield break;
          }

          // Leftover commands form the last batch, and the builder is released because this run
          // adds no further commands.
          if(updateCommands.count > 0) {
            commandBatches.Add(updateCommands);
            updateCommands = null;
          }

          args.coroutineRunner.StartCoroutine(RunCommands(obj));
          yield break;
        }
      }
      // Reached when the object is missing or has no ContentMetadata.
      Finish(new NodeResult(new PipelineException("Import object has no content metadata.")));
    }

    void _Run(RunArgs args, GameObject obj, string parentId) {
      args.coroutineRunner.StartCoroutine(RunCoroutine(args, obj, parentId));
    }

    public override void Run(RunArgs args) {
      Begin();
      try {
        GameObject obj = (GameObject)this.inPins[(int)InPins.IMPORT_OBJECT].data;
        string parentId = (string)this.inPins[(int)InPins.PARENTID_STRING].data;
        _Run(args, obj, parentId);
      }
      catch(System.Exception e) {
        Finish(new NodeResult(e));
      }
    }

    // Only used for editor tests
    public static void CreateContent2NodeTest(GameObject obj, string parent) {
      var node      = new CreateContent2Node();
      var runArgs   = new RunArgs();
      Exception err = null;

      try {
        node._Run(runArgs, obj, parent);
      }
      catch(Exception e) {
        err = e;
      }

      runArgs.RunCleanup(err);
    }

    // Commands are batched to prevent port from stalling during object creation
    private List<CommandBuilder> commandBatches = new List<CommandBuilder>();
    private CommandBuilder updateCommands = new CommandBuilder();

    // Set by update content if create action is invoked on children with a import parent
    private string endImportId = string.Empty;

    int commandBatchesFinished  = 0;
    /// <summary>
    /// Number of batches that may be sent before a callback returns one; see RunCommands.
    /// </summary>
    int commandBatchQueueLimit  = 2;

    Port.Error err;
  }
}
