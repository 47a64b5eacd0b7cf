/*
 * Spawns snackbar notifications from a template under this object's RectTransform and styles them
 * by type. Each one slides in from the container's bottom edge to its top edge, then later slides
 * back out and is destroyed. CreateSnackbar picks the style, and SpawnSnackbar instantiates,
 * tracks and starts the entrance. When the entrance ends, a snackbar with a non-negative duration
 * waits that many seconds and slides out. A negative duration keeps it up until HideSnackbar is
 * called.
 */
using System.Collections.Generic;
using DigitalRuby.Tween;
using UnityEngine;

namespace Wild {
	public class SnackbarManager : MonoBehaviour {
		[Header("Templates")]
		[SerializeField] GameObject snackbarTemplate = default;

		[Header("Configuration")]
		public Color successColor = new Color32(66, 229, 186, 255);
		public char successIcon = '✓';
		public Color errorColor = new Color32(237, 61, 28, 255);
		public char errorIcon = '!';
		public Color neutralColor = new Color32(184, 186, 191, 255);

		private const float defaultTweenTime = 0.4f;
		
		
		// Fields
		List<Snackbar> activeSnackbars = new List<Snackbar>();

		
		// Tweens
		void StartSnackbarTween(Snackbar snackbar) {
			var containerRect = ((RectTransform) transform).rect;
			// Despite its name, initialPosY holds the current x, which stays fixed while y moves.
			// For example, with a rect y of -50 and a height of 100, the snackbar moves from y -50
			// to y 50.
			var initialPosY = snackbar.transform.localPosition.x;
			Vector2 from = new Vector2(initialPosY, containerRect.y);
			Vector2 to = new Vector2(initialPosY, containerRect.y + containerRect.height);

			var tween = TweenFactory.Tween(
				snackbar,
				from,
				to,
				defaultTweenTime,
				null,
				x => { snackbar.transform.localPosition = x.CurrentValue; },
				(_) => OnSnackbarInPlace(snackbar)
			);

			// The entrance waits Options.startDelay seconds before it moves.
			tween.Delay = snackbar.Options.startDelay;
		}


		// Spawning
		// Creates the generic Snackbar
		Snackbar SpawnSnackbar(SnackbarOptions options) {
			var snackbarGO = Instantiate(snackbarTemplate);
			snackbarGO.transform.SetParent(transform, false);
			var snackbar = snackbarGO.GetComponent<Snackbar>();

			snackbar.Options = options;
			activeSnackbars.Add(snackbar);
			StartSnackbarTween(snackbar);
			
			return snackbar;
		}


		// Public API
		public Snackbar CreateSnackbar(SnackbarOptions options) {
			// Unknown types fall through to the neutral style.
			switch (options.snackbarType) {
				case SnackbarOptions.SnackbarType.Success:
					return SpawnSuccessSnackbar(options);

				case SnackbarOptions.SnackbarType.Error:
					return SpawnErrorSnackbar(options);

				case SnackbarOptions.SnackbarType.Neutral:
				default:
					return SpawnNeutralSnackbar(options);
			}
		}
		
		public void HideSnackbar(Snackbar snackbar) {
			SnackbarTweenOut(snackbar);
		}

		// Snackbars
		// Prepares a neutral (no state) snackbar for display
		Snackbar SpawnNeutralSnackbar(SnackbarOptions options) {
			var snackbar = SpawnSnackbar(options);
			snackbar.Options = options;
			snackbar.text = options.message;
			snackbar.SetPrimaryColor(neutralColor);
			snackbar.DisableIcon();
			snackbar.DisablePrimaryLink();

			return snackbar;
		}

		Snackbar SpawnSuccessSnackbar(SnackbarOptions options) {
			var snackbar = SpawnSnackbar(options);
			snackbar.Options = options;
			snackbar.text = options.message;
			snackbar.SetPrimaryColor(successColor);
			snackbar.EnableIcon(successIcon);
			snackbar.DisablePrimaryLink();

			return snackbar;
		}
		
		Snackbar SpawnErrorSnackbar(SnackbarOptions options) {
			var snackbar = SpawnSnackbar(options);
			snackbar.Options = options;
			snackbar.text = options.message;
			snackbar.SetPrimaryColor(errorColor);
			snackbar.EnableIcon(errorIcon);
			snackbar.DisablePrimaryLink();

			return snackbar;
		}

		// Handlers
		void OnSnackbarInPlace(Snackbar snackbar) {
			// A duration of zero still hides, with no wait. Only negative durations keep the
			// snackbar on screen.
			if (snackbar.Options.duration >= 0) {
				SnackbarTweenOut(snackbar);
			}
		}

		/// <summary>
		/// Starts from the current position, so a hide requested mid-entrance slides out from
		/// wherever the snackbar is.
		/// </summary>
		void SnackbarTweenOut(Snackbar snackbar) {
			var containerRect = ((RectTransform) transform).rect;
			var currentPos = snackbar.transform.localPosition;
			Vector2 to = new Vector2(currentPos.x, containerRect.y);

			var tween = TweenFactory.Tween(
				snackbar,
				(Vector2) snackbar.transform.localPosition,
				to,
				defaultTweenTime,
				null,
				x => { snackbar.transform.localPosition = x.CurrentValue; },
				(_) => OnSnackbarHidden(snackbar)
			);
			
			// For the automatic hide, this delay is how long the snackbar stays in place.
			tween.Delay = snackbar.Options.duration;
		}

		void OnSnackbarHidden(Snackbar snackbar) {
			// Runs when the exit tween ends. The snackbar is dropped from the tracked list before
			// its GameObject is destroyed.
			activeSnackbars.Remove(snackbar);
			Destroy(snackbar.gameObject);
		}
	}
}
