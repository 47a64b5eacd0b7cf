/*
 * Shows the player's on-screen notifications and viewpoint status. Init registers for "ws_Pnot"
 * messages, and each PlayerNotification is turned into a prefab instance under
 * notificationTransform. Person enter and exit notifications may play a sound, and each instance
 * is destroyed after its duration. Init also follows the player's room through OnRoomSwitch, and
 * from that room it hooks viewpoint presence and tour changes. Entering a viewpoint shows a
 * participants panel kept in sync through the viewpoint's add and remove events, and shows or
 * hides a tour status label. CleanUp, run from OnDisable, removes these subscriptions.
 */
using Jalvofen;
using Port;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Transform = UnityEngine.Transform;
using UnityEngine.Assertions;
using static Wild.Logger;

namespace Wild
{
	public class PlayerHud : MonoBehaviour
	{
		/// <summary>
		/// Not assigned in this class; a subclass must set it, because DisplayNotification drops
		/// every notification while it is null.
		/// </summary>
		private protected GameObject notificationPrefab;

		public Transform notificationTransform;

		[System.NonSerialized]
		public RoomController roomController;

		[System.NonSerialized]
		public PlayerController playerController;

		/// <summary>
		/// The viewpoint whose participant events are currently subscribed, or null when the player
		/// is in none.
		/// </summary>
		IViewpoint enteredViewpoint;

		[SerializeField]
		protected ViewpointParticipantsVC viewpointParticipantsVC;

		[SerializeField]
		protected GameObject statusUI;

		[System.NonSerialized]
		public bool initialized;

		public virtual void Init(PlayerController _playerController)
		{
			PortSdk.Instance.port.msg.Add<PlayerNotification>("ws_Pnot", OnNotification);

			playerController = _playerController;
			playerController.OnRoomSwitch += OnRoomSwitch;
			// Passes a null old room so the primary room gets hooked up the same way as a later
			// switch; roomController is still null here, so the new-room branch runs whenever
			// primaryRoom is set.
			OnRoomSwitch(null, playerController.primaryRoom);
			viewpointParticipantsVC.gameObject.SetActive(false);
			HideStatus();

			initialized = true;
		}

		/// <summary>
		/// Subscriptions are made only in Init, so after this the HUD stays unsubscribed until Init
		/// is called again.
		/// </summary>
		private void OnDisable()
		{
			CleanUp();
		}

		public void CleanUp()
		{
			PortSdk.Instance.port.msg.Remove<PlayerNotification>("ws_Pnot", OnNotification);

			if (playerController != null)
			{
				playerController.OnRoomSwitch -= OnRoomSwitch;
			}

			PortSdk.Instance.port.msg.Remove<PlayerNotification>("ws_Pnot", OnNotification);

			if(roomController != null)
			{
				roomController.OnViewpointPresenceChanged -= OnViewpointPresenceChanged;
				// A space may have no presentation manager, so the tour handler is removed only
				// when one exists.
				var presentationManager = roomController.space.PresentationManager;
				if(presentationManager != null)
				{
					presentationManager.OnTourChanged -= OnTourChanged;
				}
			}

			if (enteredViewpoint != null)
			{
				enteredViewpoint.OnParticipantAdded -= OnParticipantAdded;
				enteredViewpoint.OnParticipantRemoved -= OnParticipantRemoved;
			}
		}

		private protected virtual void OnRoomSwitch(RoomController oldRoom, RoomController newRoom)
		{
			// Switching to the same room keeps its handlers in place.
			if (oldRoom != null && oldRoom != newRoom)
			{
				oldRoom.OnViewpointPresenceChanged -= OnViewpointPresenceChanged;
				var presentationManager = oldRoom.space.PresentationManager;
				if(presentationManager != null)
				{
					presentationManager.OnTourChanged -= OnTourChanged;
				}
			}

			// The roomController check stops the same handlers from being added twice, which would
			// make each event fire twice. A null new room leaves roomController pointing at the
			// previous room.
			if (roomController != newRoom && newRoom != null)
			{
				newRoom.OnViewpointPresenceChanged += OnViewpointPresenceChanged;
				var presentationManager = newRoom.space.PresentationManager;
				if(presentationManager != null)
				{
					presentationManager.OnTourChanged += OnTourChanged;
				}
				roomController = newRoom;
			}
		}

		/// <summary>
		/// A non-null viewpoint means one was entered and null means it was left. The viewpoint
		/// actually tracked is read from roomController.EnteredViewpoint, not from the argument.
		/// </summary>
		private protected virtual void OnViewpointPresenceChanged(IViewpoint viewpoint)
		{
			if (viewpoint != null && viewpointParticipantsVC != null)
			{
				// Moving straight from one viewpoint to another detaches the old viewpoint's
				// handlers and empties the list before the new one is attached.
				if (enteredViewpoint != null)
				{
					enteredViewpoint.OnParticipantAdded -= OnParticipantAdded;
					enteredViewpoint.OnParticipantRemoved -= OnParticipantRemoved;
					viewpointParticipantsVC.ClearParticipants();
				}

				ShowStatus();

				enteredViewpoint = roomController.EnteredViewpoint;

				enteredViewpoint.OnParticipantAdded += OnParticipantAdded;
				enteredViewpoint.OnParticipantRemoved += OnParticipantRemoved;

				viewpointParticipantsVC.gameObject.SetActive(true);
				// Puts the participants panel on the same layer as the room's space.
				viewpointParticipantsVC.gameObject.SetLayerRecursively(roomController.space.gameObject.layer);

				foreach(var participant in enteredViewpoint.Participants)
				{
					// The local player is left out of the initial list.
					if(!participant.IsSelf)
					{
						viewpointParticipantsVC.RegisterParticipant(participant);
					}
				}
			}
			else
			{
				// Leaving a viewpoint tears the panel down only if one was set up.
				if(viewpointParticipantsVC != null && enteredViewpoint != null)
				{
					enteredViewpoint.OnParticipantAdded -= OnParticipantAdded;
					enteredViewpoint.OnParticipantRemoved -= OnParticipantRemoved;
					viewpointParticipantsVC.ClearParticipants();
					viewpointParticipantsVC.gameObject.SetActive(false);
					enteredViewpoint = null;
				}
			}
		}

		void OnTourChanged(TourChanged tourChanged)
		{
			ShowStatus();
		}

		/// <summary>
		/// Presenting takes priority over a running presentation; when neither applies the label is
		/// hidden.
		/// </summary>
		void ShowStatus()
		{
			if(IsPresenter())
			{
				SetStatus("You are guiding a tour");
				return;
			}

			if(PresentationActive())
			{
				SetStatus("Tour in progress");
				return;
			}

			HideStatus();
		}

		bool IsPresenter()
		{
			// Reads the primary room, not the room currently tracked in roomController.
			return playerController.primaryRoom.IsPresenter;
		}

		bool PresentationActive()
		{
			return roomController.space.PresentationActive;
		}

		void SetStatus(string statusText)
		{
			statusUI.SetActive(true);
			var textMesh = statusUI.GetComponentInChildren<TextMeshProUGUI>();
			textMesh.text = statusText;
			// Sizes the text rect to the width and height the string needs, so the label fits its
			// current message.
			textMesh.rectTransform.sizeDelta = statusUI.GetComponentInChildren<TextMeshProUGUI>().GetPreferredValues(statusText);
		}

		void HideStatus()
		{
			statusUI.SetActive(false);
		}

		private void OnParticipantAdded(IViewpointParticipant participant)
		{
			viewpointParticipantsVC.RegisterParticipant(participant);
		}

		private void OnParticipantRemoved(IViewpointParticipant participant)
		{
			viewpointParticipantsVC.UnregisterParticipant(participant);
		}

		private void OnNotification(PlayerNotification notification){
			DisplayNotification(notification);
		}

		/// <summary>
		/// Visible notifications, read by LookForActiveNotificationType and by subclasses such as
		/// VRHud through its Count.
		/// </summary>
		private protected readonly List<HudNotification> activeNotifications = new List<HudNotification>();
		
		private protected virtual void DisplayNotification(PlayerNotification notification)
		{
			// Without a prefab or parent transform the notification is silently dropped.
			if (notificationPrefab != null && notificationTransform != null)
			{
				switch(notification.type)
				{
					case PersonNotificationType.PersonEnter:
						// The sound plays only if no notification of the same type is still
						// visible. For example, if three people enter within 3 seconds, only the
						// first plays a sound, but all three are shown.
						if(!LookForActiveNotificationType(PersonNotificationType.PersonEnter))
						{
							StartCoroutine(PlaySound(notification.soundFX, notification.volume));
						}
						break;
					case PersonNotificationType.PersonExit:
						if(!LookForActiveNotificationType(PersonNotificationType.PersonExit))
						{
							StartCoroutine(PlaySound(notification.soundFX, notification.volume));
						}
						break;
					// Generic notifications never play a sound.
					case PersonNotificationType.Generic:
						break;
				}

				var nObject = Instantiate(notificationPrefab, notificationTransform);
				var hNotification = nObject.GetComponent<HudNotification>();
				hNotification.Init(notification.message, notification.type);
				activeNotifications.Add(hNotification);
				// The lifetime coroutine runs on WildspaceController rather than this HUD, so
				// removal still happens if this HUD's GameObject is deactivated.
				WildspaceController.Instance.StartCoroutine(ManageNotificationLifetime(hNotification, notification.duration));
			}
		}

		private protected bool LookForActiveNotificationType(PersonNotificationType type)
		{
			foreach(var notification in activeNotifications)
			{
				if(notification.notificationType == type)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Adds a temporary AudioSource for each sound, so overlapping sounds do not cut each other
		/// off; it is destroyed after the clip's length.
		/// </summary>
		private protected IEnumerator PlaySound(AudioClip clip, float volume)
		{
			var audioSource = this.gameObject.AddComponent<AudioSource>();
			audioSource.clip = clip;
			audioSource.volume = volume;
			audioSource.Play();
			yield return new WaitForSeconds(clip.length);
			Destroy(audioSource);
		}

		private protected IEnumerator ManageNotificationLifetime(HudNotification notification, float duration)
		{
			yield return new WaitForSeconds(duration);
			// The notification may already be destroyed by ClearNotifications, and Unity's null
			// check reports destroyed objects as null. After a clear, the Remove call finds
			// nothing to remove.
			if(notification != null)
			{
				Destroy(notification.gameObject);
			}

			activeNotifications.Remove(notification);
		}

		/// <summary>
		/// Lifetime coroutines still pending after this later find their notifications destroyed
		/// and skip them.
		/// </summary>
		public void ClearNotifications()
		{
			for (int i = 0; i < activeNotifications.Count; i++)
				Destroy(activeNotifications[i].gameObject);

			activeNotifications.Clear();
		}
	}
}
