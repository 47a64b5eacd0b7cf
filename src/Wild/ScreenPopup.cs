/*
 * A confirmation popup that shows a message. Accept or Cancel runs the matching callback, if one
 * was given, and then destroys the popup's GameObject.
 */
using System;
using TMPro;
using UnityEngine;

namespace Wild {
	public class ScreenPopup : MonoBehaviour {
		[SerializeField] TextMeshProUGUI messageTxt;
	
		Action onAccept;
		Action onCancel;

		public void Init(string message, Action onAccept, Action onCancel) {
			this.messageTxt.text = message;
			this.onAccept = onAccept;
			this.onCancel = onCancel;
		}

		public void Accept() {
			if (onAccept != null) {
				onAccept();
			}
			KillSelf();
		}

		public void Cancel() {
			if (onCancel != null) {
				onCancel();
			}
			KillSelf();
		}

		/// <summary>
		/// Unity carries out Destroy at the end of the frame, after the callback has already run.
		/// </summary>
		void KillSelf() {
			Destroy(gameObject);
		}
	}
}
