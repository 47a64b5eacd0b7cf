/*
 * Undoable edit that stores content update snapshots taken before and after a change. Undo sends
 * each before snapshot to port.UpdateAtomicContent, and Redo sends each after snapshot, in list
 * order. Every constructor funnels into Init, which registers the keys the undo manager indexes
 * and keeps private copies of both lists.
 */
using System.Collections.Generic;
using Port;
using static Wild.Wildspace;

namespace Wild
{
	public class ContentChangeAction : UndoRedoAction
	{
		List<Port.ContentUpdate> oldUpdate;
		List<Port.ContentUpdate> newUpdate;

		public override string friendlyName { get { return "Edit"; } }

		public ContentChangeAction(Port.ContentUpdate oldUpdate, Port.ContentUpdate newUpdate, Actions actionType)
		{
			Init(new List<ContentUpdate>() { oldUpdate }, new List<ContentUpdate>() { newUpdate }, new Actions[] { actionType });
		}

		public ContentChangeAction(List<Port.ContentUpdate> oldContent, List<Port.ContentUpdate> newContent, Actions actionType)
		{
			Init(oldContent, newContent, new Actions[] { actionType });
		}

		/// <summary>
		/// Content3dUpdate lists are copied element by element into ContentUpdate lists so this
		/// overload can share Init.
		/// </summary>
		public ContentChangeAction(List<Port.Content3dUpdate> oldContent, List<Port.Content3dUpdate> newContent, Actions actionType)
		{
			List<Port.ContentUpdate> ou = new List<Port.ContentUpdate>(oldContent.Count);
			foreach (Port.Content3dUpdate c3dup in oldContent)
				ou.Add(c3dup);

			List<Port.ContentUpdate> nu = new List<Port.ContentUpdate>(oldContent.Count);
			foreach (Port.Content3dUpdate c3dup in newContent)
				nu.Add(c3dup);

			Init(ou, nu, new Actions[] { actionType });
		}

		/// <summary>
		/// Registers one key per new update per action type, so two updates with one type give two
		/// keys. Copying the lists means later changes to the caller's lists leave this action
		/// unchanged.
		/// </summary>
		void Init(List<Port.ContentUpdate> oldContent, List<Port.ContentUpdate> newContent, Actions[] actionTypes)
		{
			foreach(var nc in newContent)
			{
				for(int i = 0; i < actionTypes.Length; i++)
					AddActionType(nc.id, actionTypes[i]);
			}

			oldUpdate = new List<ContentUpdate>(oldContent);
			newUpdate = new List<ContentUpdate>(newContent);
		}

		public override void Undo()
		{
			foreach(var un in oldUpdate)
			{
				port.UpdateAtomicContent(un, null);
			}
		}
		public override void Redo()
		{
			foreach(var un in newUpdate)
			{
				port.UpdateAtomicContent(un, null);
			}
		}
	}
}
