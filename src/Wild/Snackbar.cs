/*
 * A Unity UI component that shows one snackbar notification. Callers set its text, an optional
 * single-character icon, an accent colour and up to two link labels, and they hear about link
 * clicks through two events. OnPrimaryButton and OnSecondaryButton take no arguments, so they can
 * be wired to the buttons' click events in the inspector; each one raises its event only if
 * something has subscribed. Options only stores a SnackbarOptions value; nothing in this class
 * reads it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Wild
{
	/// <summary>
	/// Unity refuses to add a second Snackbar to the same GameObject.
	/// </summary>
	[DisallowMultipleComponent]
	public class Snackbar : MonoBehaviour
	{
		#region Properties
		public string text
		{
			get => mainText.text;
			set => mainText.text = value;
		}
		
		private SnackbarOptions options;
		public SnackbarOptions Options { get { return options; } set { options = value; } }
		#endregion


		#region Fields
		[Header("References")]
		[SerializeField]
		private Image border;
		[SerializeField]
		private GameObject mainIconHolder;
		[SerializeField]
		private TextMeshProUGUI mainIconText;
		[SerializeField]
		private TextMeshProUGUI mainText;
		[SerializeField]
		private GameObject primaryLinkObject;
		[SerializeField]
		private TextMeshProUGUI primaryLinkText;
		[SerializeField]
		private Button primaryLinkButton;
		[SerializeField]
		private GameObject secondaryLinkObject;
		[SerializeField]
		private TextMeshProUGUI secondaryLinkText;
		[SerializeField]
		private Button secondaryLinkButton;
		#endregion

		public event Action onPrimaryLink;

		public event Action onSecondaryLink;

		/// <summary>
		/// Activates the holder before writing the glyph, so the icon shows again even after
		/// DisableIcon has run.
		/// </summary>
		public void EnableIcon(char character)
		{
			mainIconHolder.SetActive(true);
			mainIconText.text = character.ToString();
		}
		public void DisableIcon()
		{
			mainIconHolder.SetActive(false);
		}

		/// <summary>
		/// The border and the icon glyph share the accent colour; the main text keeps its own
		/// colour.
		/// </summary>
		public void SetPrimaryColor(Color color)
		{
			border.color = color;
			mainIconText.color = color;
		}

		#region Buttons
		public void OnPrimaryButton()
		{
			onPrimaryLink?.Invoke();
		}

		public void EnablePrimaryLink(String text)
		{
			primaryLinkObject.SetActive(true);
			primaryLinkText.text = text;
		}

		public void DisablePrimaryLink()
		{
			primaryLinkObject.SetActive(false);
		}
		
		public void OnSecondaryButton()
		{
			onSecondaryLink?.Invoke();
		}

		public void EnableSecondaryLink(String text)
		{
			secondaryLinkObject.SetActive(true);
			secondaryLinkText.text = text;
		}
		
		public void DisableSecondaryLink()
		{
			secondaryLinkObject.SetActive(false);
		}
		#endregion
	}
}
