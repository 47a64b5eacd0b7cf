/*
 * Base view for a panel: keeps a BoxCollider matched to the RectTransform, draws a cursor from
 * serialized panel data, and hosts a DynamicVC for the nested contents. Bind must run before
 * UpdateData and Unbind, which both use contentVC; for a local player Bind also adds and binds
 * UIPanelAbilities. Start applies the style's cursor size and sprite.
 */
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;
using UnityEngine.UI;

namespace Wild
{
	[RequireComponent(typeof(RectTransform))]
	internal class UIPanelVC : WildUIBehaviour, IDynamicVC
	{
		[SerializeField]
		protected BoxCollider collider;
		[Header("Cursor Properties")]
		[SerializeField]
		private RectTransform cursorTransform;
		[SerializeField]
		private UIPanelStyle style;

		private Image cursorImage;
		private UIPanelAbilities panelAbilities;
		private DynamicVC contentVC;
		private float scaleFactor = 1f;

		protected virtual Transform contentParent => transform;

		void UpdateCollider()
		{
			var _rectTransform = (RectTransform)transform;
			var _colliderSize = collider.size;
			var _rectSize = _rectTransform.rect.size;
			// Width, height and centre follow the rect, so pivot offsets are honoured, while the
			// collider's depth is kept; this runs at Start and on each dimension change.
			collider.size = new Vector3(_rectSize.x, _rectSize.y, _colliderSize.z);
			var _colliderCenter = collider.center;
			var _rectCenter = _rectTransform.rect.center;
			collider.center = new Vector3(_rectCenter.x, _rectCenter.y, _colliderCenter.z);
		}

		protected override void Start()
		{
			UpdateCollider();
			cursorImage = cursorTransform.GetComponent<Image>();
			cursorTransform.sizeDelta = style.cursorStyle.size;
			cursorImage.sprite = style.cursorStyle.cursor;
		}

		protected override void OnRectTransformDimensionsChange()
		{
			base.OnRectTransformDimensionsChange();
			UpdateCollider();
		}

		public virtual void UpdateData(ISerializer data)
		{
			var _panelData = data as UIPanelSerializer;
			if (_panelData == null)
				return;

			// The cursor's z comes from the style's maxHoverOffset.
			cursorTransform.localPosition = new Vector3(_panelData.cursorPos.x, _panelData.cursorPos.y, style.buttonHaptics.maxHoverOffset);
			// A cursor size of 0 hides the cursor; otherwise it is moved last so it draws above
			// siblings and scaled by scaleFactor times size, e.g. 2 × 0.75 = 1.5.
			if (_panelData.cursorSize == 0f)
			{
				cursorTransform.gameObject.SetActive(false);
			}
			else
			{
				cursorTransform.gameObject.SetActive(true);
				cursorTransform.SetAsLastSibling();
				cursorTransform.localScale = new Vector3(scaleFactor, scaleFactor, scaleFactor) * _panelData.cursorSize;
			}
			contentVC.UpdateData(_panelData.contents);
		}

		public virtual void Bind(string id, IFacetRegistry facetRegistry, IPlayerController playerController)
		{
			contentVC = new DynamicVC(id, facetRegistry, playerController);
			// contentParent lets subclasses place the contents under another transform, such as
			// UIPanelToolVC's masked content.
			contentVC.SetParent(contentParent, false);
			if (playerController.IsLocal)
			{
				panelAbilities = gameObject.AddComponent<UIPanelAbilities>();
				panelAbilities.Bind(id);
			}
		}

		public void SetCursorScaleFactor(float scale)
		{
			scaleFactor = scale;
		}

		public virtual void Unbind()
		{
			contentVC.Destroy();
		}

		public virtual void SetPivot(Vector2 pivot)
		{
			((RectTransform)transform).pivot = pivot;
		}
	}
}
