/*
 * Panel view whose masked content slides out of view under a show/hide button. UpdateData maps the
 * serialized show flag to a target visibility of 0 or 1 and to the button animator's Enable bool.
 * Update moves the current visibility toward that target at 15 units per second, and
 * UpdateVisibility shifts the content pivot in the panel's side direction and enables the collider
 * only when fully shown. SetPivot places the button 60 units to the left or right and picks that
 * direction. Bind looks up the tool controller so ToggleHideShowButton can flip its show flag.
 */
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace Wild
{
	[RequireComponent(typeof(RectTransform))]
	internal class UIPanelToolVC : UIPanelVC
	{
		private const float showHidePosOffset = 60f;
		private const float showHideSpeed = 15f;
		private const string enableAnimatorState = "Enable";

		[SerializeField]
		[Header("Tool Properties")]
		private RectTransform maskedContent;
		[SerializeField]
		private PortfolioButtonVC showHideButton;
		[SerializeField]
		private Animator showHideButtonAnimator;

		private bool showHideAnimatorState;
		private float targetVisibility;
		/// <summary>
		/// -1 marks that no visibility has been applied yet, so the first Update jumps to the
		/// target without animating.
		/// </summary>
		private float currentVisibilty = -1f;
		private float pivotVisDelta = 1f;
		private IUIPanelToolController uiPanelController;
		private IBoolController uiPanelShow;

		private bool ShowHideAnimatorState
		{
			get { return showHideAnimatorState; }
			set
			{
				// The animator is only touched when the value changes.
				if (value != showHideAnimatorState)
				{
					showHideAnimatorState = value;
					SyncShowHideButtonAnimatorState();
				}
			}
		}

		protected override Transform contentParent => maskedContent;

		public override void Bind(string id, IFacetRegistry facetRegistry, IPlayerController playerController)
		{
			base.Bind(id, facetRegistry, playerController);
			var _player = playerController as _IPlayerController;
			if (_player != null && _player.TryGetController<IUIPanelToolController>(id, out uiPanelController))
				uiPanelShow = uiPanelController.show;
			showHideButton.Init(id, playerController, facetRegistry);
			UpdateVisibility(targetVisibility);
		}

		public override void Unbind()
		{
			showHideButton.DeInit();
			base.Unbind();
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			SyncShowHideButtonAnimatorState();
		}

		void UpdateVisibility(float vis)
		{
			// With pivotVisDelta 1, visibility 1 gives pivot x 0, 0.5 gives 0.5 and 0 gives 1; a
			// delta of -1 slides the other way.
			maskedContent.pivot = new Vector2(pivotVisDelta * (1f - vis), 1f);
			// The exact comparison works because the clamp in Update lands the value on 1.
			collider.enabled = vis == 1f;
		}

		void Update()
		{
			if (currentVisibilty != targetVisibility)
			{
				if (currentVisibilty < 0f)
					currentVisibilty = targetVisibility;
				else
					currentVisibilty += Mathf.Sign(targetVisibility - currentVisibilty) * Time.deltaTime * showHideSpeed;
				currentVisibilty = Mathf.Clamp01(currentVisibilty);
				UpdateVisibility(currentVisibilty);
			}
		}

		public override void UpdateData(ISerializer data)
		{
			base.UpdateData(data);
			var _toolData = data as UIPanelToolSerializer;
			if (_toolData == null)
				return;
			SyncShowHide(_toolData.show);
		}

		public override void SetPivot(Vector2 pivot)
		{
			base.SetPivot(pivot);
			var _buttonTransform = (RectTransform)showHideButton.transform;
			_buttonTransform.anchorMin = pivot;
			_buttonTransform.anchorMax = pivot;
			// A pivot in the left half puts the button on the left unrotated; otherwise it goes
			// right, turned 180 degrees.
			if (pivot.x < 0.5f)
			{
				pivotVisDelta = 1f;
				_buttonTransform.localPosition = new Vector3(-showHidePosOffset, 0f);
				_buttonTransform.localRotation = Quaternion.Euler(0f, 0f, 0f);
			}
			else
			{
				pivotVisDelta = -1f;
				_buttonTransform.localPosition = new Vector3(showHidePosOffset, 0f);
				_buttonTransform.localRotation = Quaternion.Euler(0f, 0f, 180f);
			}
			UpdateVisibility(targetVisibility);
		}

		void SyncShowHide(bool show)
		{
			targetVisibility = show ? 1f : 0f;
			ShowHideAnimatorState = show;
		}

		void SyncShowHideButtonAnimatorState()
		{
			// An inactive animator is skipped; OnEnable resyncs it when it becomes active again.
			if (showHideButtonAnimator.gameObject.activeInHierarchy)
				showHideButtonAnimator.SetBool(enableAnimatorState, ShowHideAnimatorState);
		}

		public void ToggleHideShowButton()
		{
			if (uiPanelShow != null)
				uiPanelShow.Toggle();
		}
	}
}
