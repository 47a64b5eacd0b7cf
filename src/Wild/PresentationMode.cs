/*
 * Switches between presentation camera views: F1 toggles first person and F2 toggles third person,
 * and pressing the key of the active view returns to none. SetMode records the mode, publishes it
 * through the static presenting flag, and activates only the matching camera object. For either
 * camera view it also sets the controller's presence to VR. Init should run first, so the
 * third-person camera has its player and child camera before it can be enabled.
 */
using UnityEngine;
using Port;
using static Wild.VR;

namespace Wild
{
	public class PresentationMode : WildspaceComponent
	{
		public static bool presenting = false; 
		public enum ViewMode {FIRST_PERSON, THIRD_PERSON, NONE};
		ViewMode viewMode;
		[Header("References")]
		public FirstPersonCamera firstPerson;
		public ThirdPersonCamera thirdPerson;
		PlayerController player;
		#region Unity

		public void Init(PlayerController player)
		{
			this.player = player;
			thirdPerson.Init(player);
			// Starting in NONE deactivates both camera objects.
			SetMode(ViewMode.NONE);
		}
		
		private void Update ()
		{
			if (Input.GetKeyDown(KeyCode.F1))
			{
				ToggleMode(ViewMode.FIRST_PERSON);
			}
			if (Input.GetKeyDown(KeyCode.F2))
			{
				ToggleMode(ViewMode.THIRD_PERSON);
			}
		}

		#endregion

		#region Util

		private void ToggleMode(ViewMode targetMode)
		{
			if (viewMode == targetMode)
			{
				SetMode(ViewMode.NONE);
			}
			else
			{
				SetMode(targetMode);
			}
		}

		private void NextMode()
		{
			switch(viewMode)
			{
				case(ViewMode.FIRST_PERSON):
					SetMode(ViewMode.THIRD_PERSON);
					break;
				case(ViewMode.THIRD_PERSON):
					SetMode(ViewMode.NONE);
					break;
				default:
					SetMode(ViewMode.FIRST_PERSON);
					break;
			}
		}

		private void SetMode(ViewMode newViewMode)
		{
			viewMode = newViewMode;
			presenting = viewMode != ViewMode.NONE;

			firstPerson.gameObject.SetActive(viewMode == ViewMode.FIRST_PERSON);
			thirdPerson.gameObject.SetActive(viewMode == ViewMode.THIRD_PERSON);
			// Presence is only set here; returning to NONE leaves it as it was.
			if (viewMode != ViewMode.NONE)
			{
				WildspaceController.presence = PlayerController.Presence.VR;
			}
		}
		#endregion
	}
}
