/*
 * Group or ungroup step that applies member transform snapshots through ContentChangeAction and
 * also deletes or undeletes the group content itself.
 */
using System.Collections.Generic;
using Port;

namespace Wild
{
	public class GroupAction : ContentChangeAction
	{
		string groupId = "";
		bool ungrouping = false;

		public override string friendlyName { get { return "Group"; } }

		public GroupAction(string groupId, List<Port.Content3dUpdate> oldContent, List<Port.Content3dUpdate> newContent, bool ungrouping = false) : base(oldContent, newContent, Wildspace.Actions.TRANSFORMATION)
		{
			this.groupId = groupId;
			this.ungrouping = ungrouping;
		}

		void ReCreateGroup()
		{
			port.UndeleteContent(groupId);
		}

		void DeleteGroup()
		{
			port.DeleteContent(groupId);
		}

		/// <summary>
		/// The group is undeleted before the member snapshots are applied and deleted only after
		/// them, so in both Undo and Redo the member updates run while the group exists.
		/// </summary>
		public override void Undo()
		{
			if(ungrouping)
			{
				ReCreateGroup();
				base.Undo();
			}
			else
			{
				base.Undo();
				DeleteGroup();
			}
		}

		public override void Redo()
		{
			if(ungrouping)
			{
				base.Redo();
				DeleteGroup();
			}
			else
			{
				ReCreateGroup();
				base.Redo();
			}
		}
	}
}
