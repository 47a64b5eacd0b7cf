/*
 * Shows or hides the grid graphic when a space update carries a grid setting, hiding it for size
 * zero. It writes the grid size times the workspace view's x scale into the material's
 * _GridSpacing.
 */
using UnityEngine;
using UnityEngine.Events;
using Port;

namespace Wild
{
	public class GridVC : WorkspaceSettingVC
	{

		public WorkspaceVC controller;
		public GameObject gridGraphic;
		public MeshRenderer gridRen; // found on prefab
		public Collider gridCollision;

		protected override int inheritedLayer => space.layer;

		protected override void UpdateView(Port.Space spaceContent, SpaceUpdate spaceSettings)
		{
			if (spaceSettings.grid.isSet)
			{
				if (spaceSettings.grid.value.size == 0)
				{
					gridGraphic.SetActive(false);
				}
				else
				{
					gridGraphic.SetActive(true);

					float gridSpacing = spaceSettings.grid.value.size;
					float scale = controller.viewT.localScale.x;
					gridRen.material.SetFloat("_GridSpacing", gridSpacing * scale);
				}
			}
		}

	}
}
