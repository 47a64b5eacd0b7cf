/*
 * Edits one color property of a material through a swatch button and a popup color picker.
 * SetMaterial decides whether the field applies, then shows or hides the button and loads the
 * material's current color. The first click opens the popup and reuses it on later clicks. Picker
 * changes flow back through the color setter into the swatch image and the material. Init must run
 * before the first click, since it supplies the popup holder and template. Cleanup detaches the
 * picker listener.
 */
using System;
using AdvancedColorPicker;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;

namespace Wild
{
	[Serializable]
	public class ColorField : MaterialField
	{
		[SerializeField]
		protected Button _button;

		[SerializeField]
		protected Image _image;

		/// <summary>
		/// The setter always updates the stored value and the swatch image. It writes to the
		/// material only while the field applies and a material is set.
		/// </summary>
		public Color color
		{
			get
			{
				return _color;
			}
			set
			{
				_color = value;
				_image.color = value;

				if (isApplicable && currentMat != null)
				{
					currentMat.SetColor(key, value);
					// The keyword depends on RGB only, so alpha is ignored: (0,0,0,1) disables it
					// and (0.1,0,0,0) enables it.
					SetKeyword(value.r > 0 || value.g > 0 || value.b > 0);
				}
			}
		}

		private Color _color;
		private PopupWindow colorPopupTemplate;
		private RectTransform colorPickerHolder;
		private ColorPickerWindow colorWindow;
		private ColorPicker colorPicker;

		public void Init(RectTransform colorPickerHolder, PopupWindow colorPopupTemplate)
		{
			this.colorPickerHolder = colorPickerHolder;
			this.colorPopupTemplate = colorPopupTemplate;
		}

		public override void SetMaterial(ShaderType shaderType, Material mat)
		{
			base.SetMaterial(shaderType, mat);
			// Clearing listeners first keeps repeated SetMaterial calls from stacking click
			// handlers.
			_button.onClick.RemoveAllListeners();

			if (isApplicable)
			{
				_button.onClick.AddListener(OnClickButton);
				// Assigning through the property also writes the value straight back to the
				// material and refreshes the keyword.
				color = mat.GetColor(key);
				_button.gameObject.SetActive(true);
			}
			else
			{
				_button.gameObject.SetActive(false);
			}
		}

		private void OnClickButton()
		{
			// Once the popup exists, a click only re-syncs the picker with the current color
			// instead of opening a second window.
			if (colorWindow != null)
			{
				colorPicker.CurrentColor = color;
			}
			else
			{
				colorWindow = (ColorPickerWindow)PopupWindow.Open(colorPickerHolder, _button.transform as RectTransform, colorPopupTemplate);
				colorWindow.SetTitle(friendlyName);

				// The picker is looked up and subscribed only once, so OnColorChanged is attached
				// a single time.
				if (colorPicker == null)
				{
					colorPicker = colorWindow.GetComponentInChildren<ColorPicker>();
					colorPicker.OnColorChanged.AddListener(OnColorChanged);
				}

				colorPicker.Window = colorWindow;
				colorPicker.CurrentColor = color;
				// Setting LastSelectedColor alongside CurrentColor gives the picker the starting
				// color as its reference.
				colorPicker.LastSelectedColor = color;
			}
		}

		private void OnColorChanged(Color newColor)
		{
			color = newColor;
		}

		/// <summary>
		/// Detaches the picker callback so it no longer writes into this field's material.
		/// </summary>
		internal void Cleanup()
		{
			if (colorPicker != null && colorPicker.OnColorChanged != null)
				colorPicker.OnColorChanged.RemoveListener(OnColorChanged);
		}
	}

	/// <summary>
	/// Shows or hides a popup by toggling its game object's active state.
	/// </summary>
	public static class ColorPickerExtensions
	{
		public static void Show(this PopupWindow window)
		{
			window.gameObject.SetActive(true);
		}

		public static void Hide(this PopupWindow window)
		{
			window.gameObject.SetActive(false);
		}
	}
}
