/*
 * Material-editor field for one texture slot: it shows a preview, an add/remove button and related
 * sliders, and writes the texture into the current material. SetMaterial binds the pick button for
 * applicable slots and loads the material's current texture. A click opens a single file browser,
 * whose result goes to materialEditor.LoadTexture, and the loaded texture comes back through
 * OnTextureSet into the texture property.
 */
using System;
using Wild.Assets;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

namespace Wild
{
	[Serializable]
	public class TextureField : MaterialField
	{
		[SerializeField]
		protected Button _button;

		[SerializeField]
		protected Button _addRemoveButton;

		private Texture2D _texture;

		[SerializeField]
		protected RawImage _image;

		public GameObject[] sliders;

		public GameObject textureParent;

		public Texture2D texture
		{
			get
			{
				return _texture;
			}
			// A texture updates the preview, button label and sliders together. Null hides them
			// and turns the shader keyword off, but leaves the material's texture slot as it is;
			// RemoveTexture clears that slot.
			set
			{
				_texture = value;

                if (value != null)
                {
					if (textureParent)
                    {
						textureParent.SetActive(true);
					}

					if (_addRemoveButton)
                    {
						_addRemoveButton.GetComponentInChildren<TMP_Text>().text = "remove";
					}

					_image.texture = value;
                    _image.color = Color.white;

                    if (isApplicable)
                    {
                        currentMat.SetTexture(key, value);
                        SetKeyword(true);
                    }

                    UpdateSlidersVisibility(true);
                }
                else
                {
					if (textureParent)
					{
						textureParent.SetActive(false);
					}

					if (_addRemoveButton)
					{
						_addRemoveButton.GetComponentInChildren<TMP_Text>().text = "add";
					}

					_image.color = new Color(0f, 0f, 0f, 0f);

                    if (isApplicable)
                    {
                        SetKeyword(false);
                    }
					UpdateSlidersVisibility(false);
				}
			}
		}

		public void UpdateSlidersVisibility(bool show)
        {
            for (int i = 0; i < sliders.Length; i++)
            {
                sliders[i].SetActive(show);
            }
        }

		/// <summary>
		/// Not serialized, so it has to be assigned at runtime before a file is picked.
		/// </summary>
		[NonSerialized]
		public IMaterialEditor materialEditor;

		[SerializeField]
        protected TextureFormat format = TextureFormat.ARGB32;

		[SerializeField]
		protected bool linear = false;

        [SerializeField]
        protected bool mipmap = true;


		public override void SetMaterial(ShaderType shaderType, Material mat)
		{
			base.SetMaterial (shaderType, mat);

			// Clears earlier listeners so repeated SetMaterial calls don't stack OnClick.
			_button.onClick.RemoveAllListeners ();

			if(isApplicable)
			{
				_button.onClick.AddListener (OnClick);
				// A texture that is not a Texture2D reads back as null and shows the empty state.
				texture = mat.GetTexture (key) as Texture2D;
				_button.gameObject.SetActive (true);
			}
			else
			{
				_button.gameObject.SetActive (false);
			}
		}

		private void OnClick()
		{
			OpenFilePanel();
		}
		private void OnTextureSet(Material mat, string param, Texture tex, Exception err)
		{
			// Ignores results for a material that has since been replaced, and loads that returned
			// no texture.
			if (mat == currentMat && tex)
			{
				texture = tex as Texture2D;
			}
		}

		protected FileBrowserInstance fileBrowserInstance = null;
		private void OnSelectFile(bool canceled, string result)
		{
			// Cleared first so another browser can open even when this selection is dropped.
			fileBrowserInstance = null;

			if (canceled || currentMat == null){
				return;
			}

			Wild.Assets.TextureParams texparams = new Wild.Assets.TextureParams {
				linear = linear,
				mipmap = mipmap,
				filter = FilterMode.Bilinear,
				wrapU = TextureWrapMode.Repeat,
				wrapV = TextureWrapMode.Repeat
			};

			materialEditor.LoadTexture (currentMat, key, result, texparams, OnTextureSet);
		}

		internal void RemoveTexture()
        {
			_image.color = new Color(0f, 0f, 0f, 0f);
			texture = null;

			if (isApplicable)
			{
				materialEditor.RemoveTexture(currentMat, key);
				currentMat.SetTexture(key, null);
				SetKeyword(false);
			}
		}

		internal void OpenFilePanel()
        {
			// Only one browser may be open per field at a time.
			if (fileBrowserInstance != null)
			{
				Debug.LogWarning("File browser already open");
				return;
			}

			fileBrowserInstance = FileBrowserExtensions.OpenFilePanel("Select " + friendlyName, "", new string[] { "png", "jpg", "jpeg" }, "Select", OnSelectFile);
			fileBrowserInstance.Modal();
		}
	}

}
