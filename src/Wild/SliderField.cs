/*
 * Edits one float material property with a slider. For transparency, the slider drives the alpha
 * of _Color instead.
 */
using System;
using AdvancedColorPicker;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Wild.Assets;
using Color = UnityEngine.Color;

namespace Wild
{
	[Serializable]
	public class SliderField : MaterialField
	{
		[SerializeField]
		protected Slider _slider;

		public float amount
		{
			get
			{
				return _amount;
			}
			set
			{
				_amount = value;
				_slider.value = value;
			}
		}

		private float _amount;

		public override void SetMaterial(ShaderType shaderType, Material mat)
		{
			base.SetMaterial(shaderType, mat);
			_slider.onValueChanged.RemoveAllListeners();

			if (isApplicable)
			{
				// The handler captures this material. For transparency it keeps RGB and replaces
				// alpha, for example (1,0,0,1) at 0.5 becomes (1,0,0,0.5). The keyword is on only
				// for values above zero.
				_slider.onValueChanged.AddListener((x) =>
				{
					if (property == ShaderProperty.transparency_float)
					{
						var existing = mat.GetColor("_Color");
						var newC = new Color(existing.r, existing.g, existing.b, x);
						mat.SetColor(key, newC);
					}
					else
					{
						mat.SetFloat(key, x);
					}

					SetKeyword(x > 0);
				});

				// The slider starts from the material's value. If setting it changes the slider,
				// onValueChanged writes that same value back.
				if (property == ShaderProperty.transparency_float)
				{
					var transparency = mat.GetColor(key);
					amount = transparency.a;
				}
				else
				{
					amount = mat.GetFloat(key);
				}

				// Shows or hides the slider's grandparent, the whole row.
				_slider.transform.parent.parent.gameObject.SetActive(true);
			}
			else
			{
				_slider.transform.parent.parent.gameObject.SetActive(false);
			}
		}
	}
}
