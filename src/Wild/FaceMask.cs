/*
 * Shows a full-screen overlay with a message and a sub-message for notifications aimed at the HMD.
 * Notifications arrive through the port's ws_AddNote and ws_RemNote messages and are kept in a set
 * ordered by Notification.Comparer. The smallest one is displayed, and the overlay fades out when
 * the set empties. Fades are tweens on one visibility value, which drives the background and text
 * alpha and deactivates the object at zero.
 */
using System.Collections;
using System.Collections.Generic;
using DigitalRuby.Tween;
using TMPro;
using UnityEngine;

namespace Wild
{
    internal class FaceMask : WildspaceComponent, IServiceComponent
    {
        const float FadeTime = 4;
        static readonly int ColorId = Shader.PropertyToID("_Color");

        public Camera faceMaskCamera;
        public MeshRenderer bgMesh;
        public TextMeshPro textMesh, subTextMesh;

        public bool Active { set { faceMaskCamera.enabled = value; } }

        [System.Diagnostics.Conditional("FACE_MASK_LOG")]
        void FaceMaskLog(object message) { Debug.Log(message); }

		private void Awake()
		{
			// The mask camera covers the whole viewport.
			faceMaskCamera.rect = new Rect(0, 0, 1, 1);
			port.msg.Add<Notification, bool>("ws_AddNote", OnNotificationAdded);
			port.msg.Add<Notification, bool>("ws_RemNote", OnNotificationRemoved);
		}

		private void OnDestroy()
		{
			port.msg.Remove<Notification, bool>("ws_AddNote", OnNotificationAdded);
			port.msg.Remove<Notification, bool>("ws_RemNote", OnNotificationRemoved);
		}

		private void Show(string text, string subtext = "", bool immediate = false)
        {
            SetText(text);
            SetSubText(subtext);
            Show(immediate);
        }

        private void SetText(string text)
        {
            textMesh.text = text;
        }
        
        private void SetSubText(string text)
        {
            subTextMesh.text = text;
        }

        void Show(bool immediate = false)
        {
            FadeIn(immediate ? 0 : FadeTime);
        }

        void Hide(bool immediate = false)
        {
            FadeOut(immediate ? 0 : FadeTime);
        }

        float visibility;
		void UpdateVisibility(float v = 0)
		{
			visibility = v;
			if (v > 0)
			{
				gameObject.SetActive(true);
				bgMesh.material.SetColor(ColorId, new Color(0, 0, 0, v));
				// Text alpha is half of the background alpha, for example 0.5 when the background
				// is fully opaque.
				textMesh.color = new Color(1, 1, 1, v * 0.5f);
				subTextMesh.color = new Color(1, 1, 1, v * 0.5f);
			}
			else
			{
				// At zero visibility or below, the object is deactivated.
				gameObject.SetActive(false);
			}
		}

        void UpdateVisibility(ITween<float> t) => UpdateVisibility(t.CurrentValue);

        void TweenVisibilityTo(float target, float duration = 0)
        {
			// Duration scales with the distance still to cover. For example, fading in from 0.25
			// with FadeTime 4 takes 4 × 0.75 = 3 seconds. Immediate requests pass a duration of 0.
			float adjustedDuration = duration * Mathf.Abs(target - visibility);
            TweenFactory.Tween(this, visibility, target, adjustedDuration, TweenScaleFunctions.CubicEaseInOut, UpdateVisibility);
        }

        void FadeIn(float duration = 0)
        {
            TweenVisibilityTo(1, duration);
        }

        void FadeOut(float duration = 0)
        {
            TweenVisibilityTo(0, duration);
        }

		Notification currentNotification;
		SortedSet<Notification> notificationStack = new SortedSet<Notification>(Notification.Comparer);

		void UpdateCurrentNotification(bool abrupt)
		{
			if (notificationStack.Count > 0)
			{
				Notification top = notificationStack.Min;
				// The check compares references. Adding a notification that sorts after the
				// current top leaves Min unchanged, so the text does not change and no fade
				// restarts.
				if (currentNotification != top)
				{
					currentNotification = top;
					Show(top.message, top.info, abrupt);
				}
			}
			else
			{
				currentNotification = null;
				Hide(abrupt);
			}
		}

		// must be bound to wm for cart-hand events
		void OnNotificationAdded(Notification notification, bool abrupt)
		{
			// Notifications not flagged for the HMD are ignored. A duplicate that the set already
			// holds causes no update.
			if (notification.targets.HasFlag(NotificationTargets.HMD))
				if (notificationStack.Add(notification))
				{
					UpdateCurrentNotification(abrupt);
				}
		}

		// must be bound to wm for cart-hand events
		void OnNotificationRemoved(Notification notification, bool abrupt)
		{
			if (notification.targets.HasFlag(NotificationTargets.HMD))
				if (notificationStack.Remove(notification))
				{
					UpdateCurrentNotification(abrupt);
				}
		}
	}
}
