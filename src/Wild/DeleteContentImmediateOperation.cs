/*
 * Deletes one content item in a single step and undoes it by undeleting, with hooks for subclasses
 * to add their own commands to each batch. Run and Redo queue the subclass commands before the
 * delete. Undo queues the undelete first and the subclass commands after it, so restoring mirrors
 * the order of deletion. Every path sends one command batch through port.
 */
using UnityEngine;


namespace Wild
{
  abstract class DeleteContentImmediateOperation : UndoRedoAction
  {
    protected string contentId;

    public DeleteContentImmediateOperation(string contentId)
    {
      this.contentId = contentId;
      AddActionType(contentId, Wildspace.Actions.CREATION);
    }

    public override void Redo()
    {
      Port.CommandBuilder commandBuilder = new Port.CommandBuilder();
      ExtendedRedoCommands(commandBuilder);
      commandBuilder.AddDeleteContent(contentId);

      port.RunCommands(commandBuilder, null);
    }

    public override void Undo()
    {
      Port.CommandBuilder commandBuilder = new Port.CommandBuilder();
      commandBuilder.AddUndeleteContent(contentId);

      ExtendedUndoCommands(commandBuilder);

      port.RunCommands(commandBuilder, null);
    }

    /// <summary>
    /// Performs the first deletion through its own hook, so a subclass can queue different commands
    /// here than on Redo.
    /// </summary>
    public void Run()
    {
      Port.CommandBuilder commandBuilder = new Port.CommandBuilder();
      ExtendedRunCommands(commandBuilder);
      commandBuilder.AddDeleteContent(contentId);

      port.RunCommands(commandBuilder, null);
    }

    protected abstract void ExtendedUndoCommands(Port.CommandBuilder commandBuilder);
    protected abstract void ExtendedRedoCommands(Port.CommandBuilder commandBuilder);
    protected abstract void ExtendedRunCommands(Port.CommandBuilder commandBuilder);
  }
}
