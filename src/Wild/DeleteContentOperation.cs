/*
 * Deletes content in two phases: Start locks the item, then either Cancel restores its saved state
 * or Finish deletes it, and the same object serves as the undo entry. The saved reset state
 * supplies the id and the values written back on Cancel and Undo. Subclass commands come after the
 * content delete but before the undelete, so the undo batch reverses the delete batch's order.
 * Redo deletes again without taking a lock.
 */
using System;
using UnityEngine;


namespace Wild
{
  abstract class DeleteContentOperation : UndoRedoAction, IDeleteContentOperation
  {
    protected readonly Port.ContentUpdate resetState;
    private readonly System.Action undoCallback;

    /// <summary>
    /// Set once Finish has been called, even if Finish then skips the delete, or once Undo has
    /// cancelled. Undo uses it to choose between undeleting and cancelling.
    /// </summary>
    bool finished = false;

    public DeleteContentOperation(Port.ContentUpdate resetState, System.Action undoCallback)
    {
      this.resetState = resetState;
      this.undoCallback = undoCallback;

      AddActionType(resetState.id, Wildspace.Actions.CREATION);
      AddActionType(resetState.id, Wildspace.Actions.TRANSFORMATION);
    }

    /// <summary>
    /// Builds the reset state from the options' undo transform, so cancelling or undoing puts the
    /// item back at that position, rotation and scale.
    /// </summary>
    public DeleteContentOperation(DeleteContent3dOptions opts) :
      this(new Port.Content3dUpdate
      {
        id = opts.id,
        position = PortSdk.PortVec(opts.undoTransform.translation),
        rotation = PortSdk.PortVec(opts.undoTransform.rotation),
        scale = PortSdk.PortVec(opts.undoTransform.scale)
      },
      opts.undoCallback)
    {
    }

    public void Start()
    {
      port.Lock(resetState.id, Port.LockLevel.Fluid);
    }

    public void Cancel()
    {
      undoCallback?.Invoke();

      Port.CommandBuilder cb = new Port.CommandBuilder();
      cb.AddUnlock(resetState.id);
      cb.AddUpdateAtomicContent(resetState);
      port.RunCommands(cb);
    }

    public void Finish()
    {
      finished = true;
      // If this client no longer holds the lock, nothing is unlocked or deleted, but finished
      // stays true.
      Port.LockState lockState = port.GetLockState(resetState.id);
      if (!lockState.isMine)
      {
        return;
      }

      Port.CommandBuilder cb = new Port.CommandBuilder();
      cb.AddUnlock(resetState.id);
      AddDeleteCommands(cb);
      port.RunCommands(cb);
    }

    public override void Undo()
    {
      // If the operation is still unfinished, the content was never deleted, so Undo cancels
      // instead: it unlocks, restores the state and runs the callback.
      if (finished)
      {
        Port.CommandBuilder cb = new Port.CommandBuilder();
        AddUndeleteCommands(cb);
        cb.AddUpdateAtomicContent(resetState);
        port.RunCommands(cb);
      }
      else
      {
        finished = true;
        Cancel();
      }
    }

    public override void Redo()
    {
      Port.CommandBuilder cb = new Port.CommandBuilder();
      AddDeleteCommands(cb);
      port.RunCommands(cb);
    }

    private void AddDeleteCommands(Port.CommandBuilder cb)
    {
      cb.AddDeleteContent(resetState.id);
      ExtendedDeleteCommands(cb);
    }

    private void AddUndeleteCommands(Port.CommandBuilder cb)
    {
      ExtendedUndeleteCommands(cb);
      cb.AddUndeleteContent(resetState.id);
    }

    protected abstract void ExtendedDeleteCommands(Port.CommandBuilder cb);
    protected abstract void ExtendedUndeleteCommands(Port.CommandBuilder cb);
  }
}
