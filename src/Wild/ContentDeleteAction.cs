/*
 * Undoable creation or deletion of one content item. The deleting flag decides which of Create and
 * Delete runs on Redo, with the other one on Undo. CREATION and TRANSFORMATION keys are both
 * registered for the content id.
 */
using Port;
using Newtonsoft.Json;
using UnityEngine;
using static Wild.Wildspace;

namespace Wild
{
	public class ContentCreateAction : UndoRedoAction
	{
		bool deleting = false;
		readonly string contentId;
		readonly Port.Content3dUpdate update;
		readonly Throwable throwable;

		public override string friendlyName
		{
			get
			{
				if(!deleting)
					return "Create";
				return "Delete";
			}
		}

		/// <summary>
		/// if bool delete is false it creates this boject
		/// if it is true it will delete the content
		/// </summary>
		public ContentCreateAction(string contentId, Port.Content3dUpdate update, Throwable throwable = null, bool deleting = false)
		{
			this.contentId = contentId;
			this.update = update;
			this.deleting = deleting;
			this.throwable = throwable;

			AddActionType(this.contentId, Actions.CREATION);
			AddActionType(this.contentId, Actions.TRANSFORMATION);
		}

		public override void Undo()
		{
			if(deleting)
				Create();
			else
				Delete();
		}
		public override void Redo()
		{
			if(deleting)
				Delete();
			else
				Create();
		}

		/// <summary>
		/// With a throwable, its throw is cancelled and the stored update goes through
		/// UpdateContent. Otherwise the content is undeleted and then the stored update is applied
		/// atomically.
		/// </summary>
		void Create()
		{
			if(throwable != null)
			{
				throwable.CancelThrow();
				port.UpdateContent(update, null, default(Port.UpdateContentOpts));
			}
			else
			{
				port.UndeleteContent(contentId);
				port.UpdateAtomicContent(update, null);
			}
		}

		/// <summary>
		/// The lock on the content is released before the delete request is made.
		/// </summary>
		void Delete()
		{
			port.Unlock(contentId);
			port.DeleteContent(contentId);
		}
	}
}
