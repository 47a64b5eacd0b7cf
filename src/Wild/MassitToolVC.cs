/*
 * Renders the Massit tool from serialized updates: it recolors the cube cursor, plays a reload
 * animation when massing ends, forwards mesh-modifier data, and places a face preview on the cubit
 * being edited. UpdateData drives all of this. The preview is created under the edited object and
 * destroyed when editing ends or on detach. Attach must run first to fetch the animator, renderer
 * and mesh modifier that UpdateData uses.
 */
using Port;
using Port.Msg;
using System;
using UnityEngine;
using Color = UnityEngine.Color;
using Transform = UnityEngine.Transform;

namespace Wild
{
	/// <summary>
	/// Visual components for Massit
	/// </summary>
	public class MassitToolVC : ToolHeadVC
	{
		/// <summary>
		/// Replaced on each UpdateData; the mode is read from it.
		/// </summary>
		private MassitToolSerializer data = new MassitToolSerializer();

		[Header("MassitToolVC Templates")]
        [SerializeField]
        private ArrayToolVC arrayToolTemplate;
		public Color defaultCursorColor = new Color(1f, 1f, 1f, 0.5f);
		public Color touchingTooltipColor = Color.white;

        [Header("MassitToolVC References")]
        public Transform cubeCursor;
		public Transform faceEditPreviewTemplate;

        private MeshRenderer cubeCursorRenderer;
		private Animator anim;
		private MeshModifierVC mod;

		private SpaceObjectVC editingCubitVC;
		private Transform faceEditPreview;

		private ArrayToolVC arrayTool;
		 
		Massit.Mode mode => (Massit.Mode)data.mode;

		public override void Attach(DeviceVC device)
		{
			base.Attach(device);

			anim = gameObject.GetComponent<Animator>();
			cubeCursorRenderer = cubeCursor.GetComponentInChildren<MeshRenderer>();
            mod = gameObject.GetComponent<MeshModifierVC>();
            mod.Init(device);
            if (arrayToolTemplate)
            {
                arrayTool = CreateSubtool(arrayToolTemplate);
                toolBody.RegisterUIVC(ToolBodyVC.kUILayer_Array, arrayTool.ui2);
            }
        }

        public override void Dettach(SpaceVC space)
        {
			if (arrayTool)
			{
				toolBody.UnregisterUIVC(ToolBodyVC.kUILayer_Array, arrayTool.ui2);
				RemoveAndDestroySubTool(arrayTool);
				arrayTool = null;
			}
			DestroyHandle();
            base.Dettach(space);
        }

		#region Cubit Editing
		private void UpdateEditedContent(string id, int activeFaceIndex)
		{
			// The object is looked up in workspace only when the id changes; a null or empty id
			// clears it. Changing the object rebuilds the preview under the new one.
			var oldVC = editingCubitVC;

			// Grab editingContentVC based on data
			if (editingCubitVC == null || editingCubitVC.content.id != id)
			{
				editingCubitVC = null;
				if (!string.IsNullOrEmpty(id))
				{
					workspace.objects.TryGetValue(id, out editingCubitVC);
				}
			}

			if (editingCubitVC != oldVC)
			{
				if(faceEditPreview)
				{
					DestroyHandle();
				}
				if (editingCubitVC != null)
				{
					CreateHandle(editingCubitVC.transform);
				}
			}

			if (editingCubitVC != null && faceEditPreview)
			{
				// A non-negative face index shows the preview, and -1 hides it.
				if(activeFaceIndex >= 0)
				{
					faceEditPreview.gameObject.SetActive(true);
					var faceNormal = CubitAbilities.localFaceNormals[activeFaceIndex];
					var faceNormalAbs = faceNormal.Abs();
					
					// Places the preview at half the face normal, on the face of a unit local
					// cube, and flattens its normal axis. For example, normal (0,1,0) gives scale
					// (1, 0.0001, 1).
					var editPosition = 0.5f * faceNormal;
					// seems to avoid the flickering at the edges otherwise do to clamp inside the shader matching the arrow mesh
					float sizeMultiplier = 0.9999f; 
					faceEditPreview.localPosition = editPosition;
					faceEditPreview.localScale = Vector3.one - sizeMultiplier * faceNormalAbs;
				}
				else
				{
					faceEditPreview.gameObject.SetActive(false);
				}
			}
		}
		#endregion

		public override void UpdateData(ISerializer newData)
		{
			var oldMode = mode;

			data = newData as MassitToolSerializer;

			// The reload animation fires only when leaving MASSING.
			if (oldMode != mode && oldMode == Massit.Mode.MASSING)
			{
				anim.SetTrigger("Reload");
			}

			var focusNullOrEmpty = string.IsNullOrEmpty(data.focusId);
			UpdateUI(mode);
			mod.UpdateData(data.meshMod);

			// Clones skip the face-edit preview.
			if (!person.isClone)
			{
				if(mode == Massit.Mode.EDITING_FACES)
				{
					UpdateEditedContent(data.editingCubitId, data.activeFaceIndex);
				}
				else if(mode != Massit.Mode.DRAGGING_FACE)
				{
					DestroyHandle();
					if (editingCubitVC)
					{
						editingCubitVC = null;
					}
				}
			}

			base.UpdateData(data);
		}

		private void UpdateUI(Massit.Mode mode)
		{
			if (mode == Massit.Mode.TOUCHING_TOOLTIP)
			{
				cubeCursorRenderer.material.color = touchingTooltipColor;
			}
			else
			{
				cubeCursorRenderer.material.color = defaultCursorColor;
			}
		}

        public void CreateHandle(Transform parent)
        {
            // An existing preview is reparented rather than recreated; copying the layer makes it
            // render with its parent.
            if (!faceEditPreview)
            {
                faceEditPreview = Transform.Instantiate(faceEditPreviewTemplate, parent, false);
            }
            else
            {
                faceEditPreview.SetParent(parent);
            }
            faceEditPreview.gameObject.SetLayerRecursively(parent.gameObject.layer);
        }

        public void DestroyHandle()
        {
			if (faceEditPreview != null)
			{
				UnityEngine.Object.Destroy(faceEditPreview.gameObject);
				faceEditPreview = null;
			}
        }
	}
}
