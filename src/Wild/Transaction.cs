/*
 * Groups several undo actions into one step: Undo runs them newest first and Redo oldest first.
 * Its name is that of the last added action, or "Transaction" when empty.
 */
using System.Collections.Generic;

namespace Wild
{
	public class Transaction : UndoRedoAction
	{
		List<UndoRedoAction> undoQueue = new List<UndoRedoAction>();

		public override string friendlyName
		{
			get
			{
				if(undoQueue != null && undoQueue.Count > 0)
					return undoQueue[undoQueue.Count - 1].friendlyName;
				return "Transaction";
			}
		}

		public Transaction(float creationTime)
		{
			this.timeStamp = creationTime;
		}

		public void AddAction(UndoRedoAction action)
		{
			undoQueue.Add(action);
		}

		public override void Undo()
		{
			for(int i = undoQueue.Count - 1; i >= 0; i--)
				undoQueue[i].Undo();
		}

		public override void Redo()
		{
			for(int i = 0; i < undoQueue.Count; i++)
				undoQueue[i].Redo();
		}
	}
}
