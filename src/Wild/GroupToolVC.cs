/*
 * Draws the group tool on the view side from the serializer the controller fills: the selected ids
 * drive per-object highlighting and the commandMode mode bits pick the cursor color.
 */
using System.Collections.Generic;
using UnityEngine;
using Port;
using Color = UnityEngine.Color;

namespace Wild
{
	public class GroupToolVC : ToolHeadVC
	{
		[Header("Variables")]
		public Color additiveColor = Color.white;
		public Color subtractiveColor = Color.white;
		public Color neutralColor = Color.white;

		[Header("References")]
		public MeshRenderer groupRen;

		private GroupToolSerializer data = new GroupToolSerializer();
		private List<string> selected = new List<string>();

		public override void Attach(DeviceVC device)
		{
			base.Attach(device);
			// Starts with the subtractive color until the first data update picks a mode.
			EnterSubtractiveMode();
		}

		public override void Dettach(SpaceVC space)
		{
			base.Dettach(space);

			// SpaceVC can sometimes be of the wrong type during app shutdown
			WorkspaceVC workspace = null;
			try
			{
				// A space of another type throws on this cast, and clearing the highlights is
				// skipped.
				workspace = (WorkspaceVC)space;
			}
			catch
			{
				return;
			}
			
			foreach (string id in selected)
			{
				SpaceObjectVC obj = workspace.FindObject(id);
				if (obj != null)
				{
					obj.SetSelected(false);
				}
			}

			selected.Clear();
		}

		public override void UpdateData(ISerializer newData)
		{
			data = newData as GroupToolSerializer;
			UpdateHighlight(data.selected);

			// Bits 0x01 and 0x02 are the controller's AddingMode and RemovingMode; the command
			// bits above them are ignored here.
			if ((data.commandMode & 0x01) != 0)
				EnterAdditiveMode();
			else if ((data.commandMode & 0x02) != 0)
				EnterSubtractiveMode();
			else
				EnterNeutralMode();

			base.UpdateData(data);
		}

		private void EnterAdditiveMode()
		{
			SetCursorColor(additiveColor);
		}

		private void EnterSubtractiveMode()
		{
			SetCursorColor(subtractiveColor);
		}

		private void EnterNeutralMode()
		{
			SetCursorColor(neutralColor);
		}

		private void SetCursorColor(Color newColor)
		{
			// Reading material gives this renderer its own material instance, which OnDestroy
			// destroys.
			groupRen.material.color = newColor;
		}

		private void UpdateHighlight(List<string> newSelected)
		{
			// SpaceVC can sometimes be of the wrong type during app shutdown
			WorkspaceVC workspace = null;
			try
			{
				workspace = (WorkspaceVC)space;
			}
			catch
			{
				return;
			}
			
			if (workspace == null)
			{
				Debug.LogWarning("Group Tool trying to use space that doesn't exist");
				return;
			}
			
			// Diffs the old and new id lists so only the objects that changed are toggled.
			var removed_list = selected.FindAll(x => !newSelected.Contains(x));
			foreach (string id in removed_list)
			{
				SpaceObjectVC obj = workspace.FindObject(id);
				if (obj != null)
				{
					obj.SetSelected(false);
				}
				selected.Remove(id);
			}

			foreach (string id in newSelected)
			{
				if (!selected.Contains(id))
				{
					SpaceObjectVC obj = workspace.FindObject(id);
					if (obj != null)
					{
						obj.SetSelected(true);
						// An id whose object is not found yet is not recorded, so it is tried
						// again on the next update.
						selected.Add(id);
					}
					else
					{
						Debug.Log("Missing SpaceObjectVC for " + id);
					}
				}
			}
		}

		protected override void OnDestroy()
		{
			Destroy(groupRen.material);
			base.OnDestroy();
		}
	}
}
