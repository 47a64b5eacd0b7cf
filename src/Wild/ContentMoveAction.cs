/*
 * Undoable move of one content item: Undo reapplies the before snapshot and Redo the after
 * snapshot, each as one atomic content update. Only a TRANSFORMATION key is registered.
 */
using Port;

namespace Wild
{
	public class ContentMoveAction : UndoRedoAction
	{
		string id;
		Port.Content3dUpdate oldUpdate;
		Port.Content3dUpdate newUpdate;

		public override string friendlyName { get { return "Move"; } }

		public ContentMoveAction(string id, Port.Content3dUpdate oldUpdate, Port.Content3dUpdate newUpdate)
		{
			AddActionType(id, Wildspace.Actions.TRANSFORMATION);
			this.id = id;
			this.oldUpdate = oldUpdate;
			this.newUpdate = newUpdate;
		}

		public override void Undo()
		{
			UpdateContent(oldUpdate);
		}
		public override void Redo()
		{
			UpdateContent(newUpdate);
		}

		void UpdateContent(Port.Content3dUpdate update)
		{
			port.UpdateAtomicContent(update, null);
		}
	}
}
