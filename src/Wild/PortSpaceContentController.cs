/*
 * Creates and deletes space content through the port. When the viewpoints config switch is on,
 * cameras and ids starting with "z." are routed to PortViewpointManager. Each method also returns
 * an UndoRedoAction for the caller. All other deletions use the nested simple operations, which
 * add no commands beyond the plain delete and undelete of the content itself.
 */
using UnityEngine;


namespace Wild
{
  class PortSpaceContentController : ISpaceContentController
  {
    private readonly Port.Api port;
    private readonly Port.Space space;
    public readonly PortViewpointManager viewpointManager;

    /// <summary>
    /// Registered once with a default of true and read on every call, so a change affects later
    /// creations and deletions.
    /// </summary>
    static ConfigBool configEnableViewpoints = Config.RegisterBool("Config.Viewpoints.Enable", true, "Enable Viewpoints");

    public PortSpaceContentController(Port.Api port, Port.Space space)
    {
      this.port = port;
      this.space = space;
      this.viewpointManager = new PortViewpointManager(port, space);
    }

    public string CreateCamera(CreateCameraOptions opts, out UndoRedoAction undoRedoAction)
    {
      // The camera is parented to this space, takes the options' local transform and starts with
      // its menu closed.
      Port.CameraUpdate cameraUpdate = new Port.CameraUpdate();
      cameraUpdate.parentid = space.id;
      cameraUpdate.position = PortSdk.PortVec(opts.localTransform.translation);
      cameraUpdate.scale = PortSdk.PortVec(opts.localTransform.scale);
      cameraUpdate.rotation = PortSdk.PortVec(opts.localTransform.rotation);
      cameraUpdate.menuOpen = false;

      Port.CameraSettings cameraSettings = new Port.CameraSettings
      {
        FOV = 53.1301f
      };

      // Default VP transform
      Port.Transform t = new Port.Transform {
        position = new Port.Vec3(.25f, .01f, 0f),
        rotation = PortSdk.PortVec(Quaternion.Euler(0, 180, 0))
      };
      cameraUpdate.settings = cameraSettings;

      // With viewpoints off, the camera is created directly and wrapped in a ContentCreateAction
      // so it can be undone.
      if (configEnableViewpoints.Value)
      {
        return viewpointManager.CreateViewpoint(cameraUpdate, out undoRedoAction);
      }
      else
      {
        string cameraId = port.CreateContent(cameraUpdate, null).id;
        undoRedoAction = new ContentCreateAction(cameraId, cameraUpdate, null, false);
        return cameraId;
      }
    }

    public IDeleteContentOperation StartDeleteContent3d(DeleteContent3dOptions opts, out UndoRedoAction undoRedoAction)
    {
      string id = opts.id;
      DeleteContentOperation operation = null;
      // Either branch yields an operation that is started here, which locks the content; the
      // caller then finishes or cancels it. In the simple branch the operation is also its own
      // undo action.
      if (configEnableViewpoints.Value && id.StartsWith("z."))
      {
        operation = viewpointManager.StartDeleteViewpoint(opts, out undoRedoAction);
      }
      else
      {
        operation = new SimpleDeleteContentOperation(opts);
        undoRedoAction = operation;
      }
      operation.Start();
      return operation;
    }

    public void DeleteContentImmediate(string contentId, out UndoRedoAction undoRedoAction)
    {
      // Unlike StartDeleteContent3d, this deletes at once and has no lock phase.
      if (configEnableViewpoints.Value && contentId.StartsWith("z."))
      {
        viewpointManager.DeleteViewpointImmediate(contentId, out undoRedoAction);
      }
      else
      {
        SimpleDeleteContentImmediateOperation operation = new SimpleDeleteContentImmediateOperation(contentId);
        operation.Run();
        undoRedoAction = operation;
      }
    }

    /// <summary>
    /// Deletes and undeletes only the content itself. The inherited reset state restores its
    /// transform on cancel or undo.
    /// </summary>
    class SimpleDeleteContentOperation : DeleteContentOperation
    {
      public override string friendlyName { get { return "Delete Content"; } }

      public SimpleDeleteContentOperation(Port.ContentUpdate resetState, System.Action undoCallback) :
        base(resetState, undoCallback)
      {
      }

      public SimpleDeleteContentOperation(DeleteContent3dOptions opts) :
        base(opts)
      {
      }

      protected override void ExtendedDeleteCommands(Port.CommandBuilder cb)
      {
      }

      protected override void ExtendedUndeleteCommands(Port.CommandBuilder cb)
      {
      }
    }

    class SimpleDeleteContentImmediateOperation : DeleteContentImmediateOperation
    {
      public override string friendlyName { get { return "Delete Content Immediate"; } }

      public SimpleDeleteContentImmediateOperation(string contentId) :
        base(contentId)
      {
      }

      protected override void ExtendedUndoCommands(Port.CommandBuilder cb)
      {
      }

      protected override void ExtendedRedoCommands(Port.CommandBuilder cb)
      {
      }

      protected override void ExtendedRunCommands(Port.CommandBuilder cb)
      {
      }
    }
  }
}
