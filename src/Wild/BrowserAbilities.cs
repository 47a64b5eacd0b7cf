using UnityEngine;
using WildMath;

namespace Wild
{
	class BrowserAbilities : SpaceObjectGrabbable, IVirtualScreenCursor, IResetable, IScrollable, IPointerRayAbility
	{
		public bool ShowCursor => true;

		System.Action<int> OnButtonDown;
		System.Action<int> OnButtonUp;

		public event System.Action OnReset;

		IVirtualScreen browserScreen;

		// This is the TriggerController whose pointer ray is currently hitting this
		// object; when values are non-null, it is the only value accepted for cursor-related events.
		TriggerController activeCursor;

		bool activeCursorDown = false;
		bool deferredDetach = false;

		protected override void Awake()
		{
			browserScreen = GetComponent<IVirtualScreen>();
		}

		protected override void OnDestroy()
		{
			if ( activeCursor ) {
				DetachCursor();
			}
			base.OnDestroy();
		}

		void DetachCursor()
		{
			if ( browserScreen.DetachCursor(this) ) {
				activeCursor = null;
			}
			else {
				Debug.LogWarning("Cursor not detached from virtual screen");
			}
		}

		event System.Action<int> IVirtualScreenCursor.OnButtonDown {
			add { OnButtonDown += value; }
			remove { OnButtonDown -= value; }
		}

		event System.Action<int> IVirtualScreenCursor.OnButtonUp {
			add { OnButtonUp += value; }
			remove { OnButtonUp -= value; }
		}

		Vector2 IVirtualScreenCursor.GetPosition(Matrix4x4 worldToLocalMatrix)
		{
			var trans = activeCursor.transform;

			var ray = new Ray(trans.position, trans.TransformVector(activeCursor.pointerRaycastDir));
			var localRay = worldToLocalMatrix.TransformRay(ray);

			return localRay.origin - localRay.direction * localRay.origin.z / localRay.direction.z;
		}

		void IResetable.Reset()
		{
			this.OnReset?.Invoke();
		}

		public void OnPointerRayEnter(TriggerController cursor)
		{
			if ( !this ) {
				return;
			}
			if ( activeCursor == null ) {
				if ( browserScreen.AttachCursor(this) ) {
					activeCursor = cursor;
				}
			}
		}

		public void OnPointerRayStay(TriggerController cursor)
		{
			// noop
		}

		public void OnPointerRayExit(TriggerController cursor)
		{
			if ( !this ) {
				return;
			}
			if ( activeCursor == cursor ) {
				if ( activeCursorDown ) {
					// If the pointer (e.g. grab tool's cursor trigger) stops hitting before
					// the "trigger is released" all `OnButtonUp` messages will be discarded
					// and the virtual screen's button remains down, one way to fix this is
					// to disable input processing upon exit until/unless trigger is released.
					// For now so long as successful fluxUI interaction coincides with staying
					// within tight threasholds of cursor position we can keep this simple and
					// reliable by just killing the interaction (if it's onscreen) when the
					// pointer ray stops hitting the object.
					this.deferredDetach = true;    // ...on button-up (aka trigger released)
				}
				else {
					DetachCursor();
				}
			}
		}

		public void OnPointerDown(TriggerController cursor, int button = 0)
		{
			if ( !this ) {
				return;
			}

			if ( (button == 0) && !activeCursorDown ) {
				if ( cursor != activeCursor ) {
					activeCursor = cursor;
				}
				activeCursorDown = true;

				OnButtonDown?.Invoke(0);
			}
		}

		public void OnPointerHeld(TriggerController cursor, int button = 0)
		{
			// noop
		}

		public void OnPointerClick(TriggerController cursor, int button = 0)
		{
			// noop -- called if OnPointerDown->OnPointerUp is too long
		}

		public void OnPointerUp(TriggerController cursor, int button = 0)
		{
			if ( !this ) {
				return;
			}

			if ( (button == 0) && (activeCursor == cursor) && activeCursorDown ) {
				activeCursorDown = false;
				OnButtonUp?.Invoke(0);

				if ( deferredDetach ) {
					deferredDetach = false;
					DetachCursor();
				}
			}
		}

		public Vector2 ScrollRate { get; set; }
	}
}
