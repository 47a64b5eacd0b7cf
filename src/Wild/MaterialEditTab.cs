/*
 * Provides the material editing tab. It keeps (original, copy) pairs for the materials on a set of
 * renderers and pushes the selected material into every slider, texture and color field. It also
 * switches shader type, blend mode and culling, and can restore each original from its copy.
 * MaterialEditTabEditor serves texture loads for texture fields, keeping one TextureLoadRequest
 * per (material, property). Only the newest successful load for a given tracker is applied, and
 * older ones are canceled. Init must run before SetMaterialsList or SetMaterial, because it builds
 * the field array and the materials list. Cleanup destroys copies, detaches color pickers and
 * cancels loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedColorPicker;
using Wild.Assets;
using TMPro;
using UnityEngine;
using Status = Wild.Assets.Status;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Wild.Unity;
using Wild.Gltf.Unity;
using Newtonsoft.Json.Linq;
using static TMPro.TMP_Dropdown;
using Port;
using Material = UnityEngine.Material;

namespace Wild
{
	public class MaterialEditTabEditor : IMaterialEditor
	{
		/// <summary>
		/// Tracks texture loads for one (material, property) pair. Each Issue gets a higher index.
		/// pendingRequest is the newest unfinished load, staleRequests holds older loads still
		/// running, and currentListener belongs to the texture now applied.
		/// </summary>
		private class TextureLoadRequest
		{
			public Material mat;
			public string param;

			private Assets.TextureStatus.ListenerHandle currentListener;
			/// <summary>
			/// Index of the last applied load. It starts at 0, so the first request (index 1)
			/// always qualifies.
			/// </summary>
			private uint currentRequestIndex;

			private List<Request> staleRequests = new List<Request>();

			private uint pendingRequestIndex;
			private Request pendingRequest;

			/// <summary>
			/// Canceled or unfinished statuses are ignored. A successful load is applied only when
			/// it is newer than the one already applied. For example, if request 4 has been applied
			/// and request 3 then finishes, request 3 neither sets the texture nor invokes
			/// onCompleted.
			/// </summary>
			private void OnTextureStatus(Request request, TextureStatus status)
			{
				if (!request.IsCanceled())
				{
					if (!status.finished)
					{
						return;
					}

					switch (status.state)
					{
						case Status.State.Ok: {
							var registry = Wildspace.fileRegistry;

							if (request.index > currentRequestIndex)
							{
								currentRequestIndex = request.index;

								// Older stale loads can no longer win, so they are canceled as
								// soon as a newer texture lands.
								CancelStaleRequests(currentRequestIndex);

								var texture = status.texture;
								mat.SetTexture(param, texture);
								request.onCompleted?.Invoke(mat, param, texture, null);

								// The winning request hands its listener over to currentListener
								// and drops its own copy. This keeps a later Cancel on that
								// request from removing the listener now backing the applied
								// texture.
								if (request.listener)
								{
									if (currentListener)
										registry.RemoveTextureListener(currentListener);

									currentListener = request.listener;
									request.listener = TextureStatus.InvalidListener;
								}
							}

							break;
						}

						case Status.State.Failed: {
							request.onCompleted?.Invoke(mat, param, null, status.error);
							break;
						}
					}

					// The pending slot is freed once its load finishes, whether it succeeded or
					// failed, so Pending reports false.
					if (request == pendingRequest)
					{
						pendingRequest = null;
					}
				}
			}

			/// <summary>
			/// Removes by swapping in the last element, so order is not kept. j is not advanced
			/// after a swap, so the moved element is still checked.
			/// </summary>
			private void CancelStaleRequests(uint index)
			{
				for (var j = 0; j < staleRequests.Count;)
				{
					var request = staleRequests[j];
					if (request.index < index)
					{
						request.Cancel();

						var last = staleRequests.Count - 1;
						staleRequests[j] = staleRequests[last];
						staleRequests.RemoveAt(last);
					}
					else
					{
						j += 1;
					}
				}
			}

			/// <summary>
			/// Any previous pending load becomes stale rather than being canceled, so it can still
			/// serve as a fallback if the new one is canceled.
			/// </summary>
			public Port.ICancelable Issue(string filename, TextureParams texParams, SetTextureCompleted onCompleted)
			{
				if (pendingRequest != null)
				{
					staleRequests.Add(pendingRequest);
				}

				Request request = pendingRequest = new Request{
					owner = this,
					index = ++pendingRequestIndex,
					onCompleted = onCompleted,
				};

				var listener = Wildspace.fileRegistry.AddTextureListener(
					filename,
					s => OnTextureStatus(request, s),
					texParams);

				// A null pendingRequest here means the status callback already finished this
				// request inside AddTextureListener. In that case the handle goes straight to
				// currentListener. Otherwise the request holds it until it wins or is canceled.
				if (pendingRequest == null)
				{
					//Texture was ready
					currentListener = listener;
				}
				else
				{
					request.listener = listener;
				}

				return request;
			}

			/// <summary>
			/// Stops all activity for this pair, including the listener of the applied texture.
			/// </summary>
			public void Cancel()
			{
				if (currentListener)
				{
					Wildspace.fileRegistry.RemoveTextureListener(currentListener);
					currentListener = TextureStatus.InvalidListener;
				}

				if (pendingRequest != null)
				{
					var pending = pendingRequest;
					// pendingRequest is cleared before canceling, so Request.Cancel does not
					// promote a stale request into the slot being emptied.
					pendingRequest = null;
					pending.Cancel();
				}

				foreach (var request in staleRequests)
				{
					request.Cancel();
				}
				staleRequests.Clear();
			}

			/// <summary>
			/// True while a newest (or promoted) load has not finished.
			/// </summary>
			public bool Pending => pendingRequest != null;

			private class Request : Port.ICancelable
			{
				public uint index;
				public TextureLoadRequest owner;
				public TextureStatus.ListenerHandle listener;

				public SetTextureCompleted onCompleted;

				private bool wasCanceled;

				/// <summary>
				/// Marking the request canceled first makes OnTextureStatus ignore any status that
				/// arrives later.
				/// </summary>
				public void Cancel()
				{
					wasCanceled = true;

					// When the pending request is canceled, the highest-index stale one takes its
					// place. For example, with stale 2 and 3 and pending 4 canceled, 3 becomes
					// pending and 2 stays stale.
					if (this == owner.pendingRequest)
					{
						//Allow older stale request to be used
						Request replacement = null;
						foreach (var request in owner.staleRequests)
						{
							if ((replacement == null) || (request.index > replacement.index))
							{
								replacement = request;
							}
						}

						if (replacement != null)
						{
							owner.staleRequests.Remove(replacement);
						}

						owner.pendingRequest = replacement;
					}

					// Only a request still holding a listener reports completion, with a null
					// texture and null error. Clearing onCompleted keeps it from firing twice.
					if (listener)
					{
						Wildspace.fileRegistry.RemoveTextureListener(listener);
						listener = TextureStatus.InvalidListener;

						onCompleted?.Invoke(owner.mat, owner.param, null, null);
						onCompleted = null;
					}
				}

				public bool IsCanceled() => wasCanceled;
			}
		}

		/// <summary>
		/// One tracker per (material, property name), created on the first load for that pair.
		/// </summary>
		Dictionary<(Material mat, string param), TextureLoadRequest> requests = new Dictionary<(Material mat, string param), TextureLoadRequest>();

		Port.ICancelable IMaterialEditor.LoadTexture(Material mat, string param, string filename, TextureParams texParams, SetTextureCompleted onCompleted)
		{
			var key = (mat, param);
			// Reusing the tracker is what lets a new load for the same slot supersede earlier
			// ones.
			if (!requests.TryGetValue(key, out var request))
			{
				requests[key] = request = new TextureLoadRequest{
					mat = mat,
					param = param,
				};
			}

			return request.Issue(filename, texParams, onCompleted);
		}

		/// <summary>
		/// The texture is cleared immediately. Canceling afterward keeps a load still in flight
		/// from setting it again.
		/// </summary>
		public void RemoveTexture(Material mat, string param)
		{
			mat.SetTexture(param, null);

			var key = (mat, param);
			if (!requests.TryGetValue(key, out var request))
			{
				return;
			}

			request.Cancel();
		}

		public void CancelAllRequests()
		{
			// Cancels every tracker but keeps them in the dictionary for reuse.
			foreach (var request in requests)
			{
				request.Value.Cancel();
			}
		}

		/// <summary>
		/// False while any tracker has a pending load. True when there are no trackers at all.
		/// </summary>
		public bool Finished
		{
			get
			{
				foreach (var request in requests)
				{
					if (request.Value.Pending)
					{
						return false;
					}
				}

				return true;
			}
		}
	}

	public class MaterialEditTab : WildspaceComponent
	{
		/// <summary>
		/// The same editor instance is handed to every texture field in Init, so all their loads
		/// share one request table.
		/// </summary>
		public MaterialEditTabEditor materialEditor { get; private set; } = new MaterialEditTabEditor();

		//TEMPLATES
		[Header("Templates")]
		[SerializeField]
		private PopupWindow colorPickerWindowTemplate;

		//references
		[Header("References")]
		[SerializeField]
		private RectTransform colorPickerHolder;

		public Wild.Gltf.GLTFBlendMode currentBlendMode;

		[Header("Options")]
		[SerializeField]
		private TMP_Dropdown transparencyTypeDropdown;
		[SerializeField]
		private TMP_Dropdown materialsDropdown;
		[SerializeField]
		private Toggle doubleSidedToggle;
		[SerializeField]
		private SliderField[] sliderFields;
		[SerializeField]
		private TextureField[] textureFields;
		[SerializeField]
		private ColorField[] colorFields;
		[SerializeField]
		private ToggleGroup shaderToggleGroup;
		[SerializeField]
		private GameObject alphaSliderParent;
		[SerializeField]
		private Toggle[] shaderTypeRadioButtons;
		[SerializeField]
		private Toggle metallicShaderRadioButton;
		[SerializeField]
		private Toggle specularShaderRadioButton;
		[SerializeField]
		private MaterialSwatch[] parameterSwatches; //for showing or hiding per shader set..

		public Material currentMaterial { get; private set; }
		private MaterialField.ShaderType currentShaderType;
		private MaterialField[] allFields;
		private ImporterScreen screen;

		/// <summary>
		/// original is the live material on the renderers. copy is the snapshot made in
		/// SetMaterialsList and used by RevertMaterials.
		/// </summary>
		public List<(Material original, Material copy)> Materials => materials;

		private List<(Material original, Material copy)> materials;
		private bool materialsDropdownInit = false;

		public void Init(ImporterScreen screen)
		{
			this.screen = screen;

			//register all the fields in one fat array
			allFields = new MaterialField[sliderFields.Length + textureFields.Length + colorFields.Length];
			int j = 0;

			for (int i = 0; i < sliderFields.Length; i++)
				allFields[j++] = sliderFields[i];

			for (int i = 0; i < textureFields.Length; i++)
			{
				var field = textureFields[i];
				field.materialEditor = this.materialEditor;

				allFields[j++] = field;
			}

			for (int i = 0; i < colorFields.Length; i++)
			{
				allFields[j++] = colorFields[i];
				colorFields[i].Init(colorPickerHolder, colorPickerWindowTemplate);
			}

			materials = new List<(Material, Material)>();
			// Dropdown change events are ignored until CreateDropdownFromMaterials has filled the
			// options.
			materialsDropdownInit = false;
		}

		public void OnMaterialDropdownChange()
		{
			if (materialsDropdownInit && materials.Count > 0)
			{
				// The dropdown index maps straight onto the materials list, because the options
				// are built in list order.
				var newMat = materials[materialsDropdown.value].original;
				screen.SetActiveMaterial(newMat, true);
			}
		}

		/// <summary>
		/// Acts only on the first texture field whose name matches. A hidden texture parent means
		/// there is no texture yet, so the file panel opens; otherwise the texture is removed.
		/// </summary>
		public void OnAddRemoveTextureButtonPressed(string friendlyName)
		{
			for (int i = 0; i < textureFields.Length; i++)
			{
				var field = textureFields[i];
				if (field.friendlyName == friendlyName)
				{
					if (!field.textureParent.activeSelf)
						field.OpenFilePanel();
					else
						field.RemoveTexture();

					return;
				}
			}
		}

		public void OnRadioButtonChange(int shaderType)
		{
			// The radio index becomes a flag: index 1 gives 1 << 1, which is METALLIC. convert is
			// true, so the material's shader is swapped too.
			SelectShaderType((MaterialField.ShaderType)(1 << shaderType), true);
		}

		public void OnTransparencyTypeDropdownChange() //called from UI event
		{
			var dropdown = transparencyTypeDropdown;
			PBRShaders.SetupMaterialWithBlendMode(currentMaterial, (Gltf.GLTFBlendMode)dropdown.value);

			// Only the dropdown entry with value 2 shows the alpha slider.
			alphaSliderParent.SetActive((dropdown.value == 2));

			currentBlendMode = (Gltf.GLTFBlendMode)dropdown.value;
		}

		public void OnDoubleSidedToggle(bool value)
		{
			if (value)
			{
				// Cull 0 is paired with the double-sided keyword, and 2 with its removal.
				currentMaterial.SetInt("_Cull", 0);
				currentMaterial.EnableKeyword("_DOUBLE_SIDED");
			}
			else
			{
				currentMaterial.SetInt("_Cull", 2);
				currentMaterial.DisableKeyword("_DOUBLE_SIDED");
			}

			// After the cull change, the blend mode is reread from the material's _Mode and set up
			// again, keeping currentBlendMode in step with the material.
			currentBlendMode = (Gltf.GLTFBlendMode)currentMaterial.GetInt("_Mode");
			PBRShaders.SetupMaterialWithBlendMode(currentMaterial, currentBlendMode);
		}

		public void SelectTransparencyType(Gltf.GLTFBlendMode blendMode)
		{
			transparencyTypeDropdown.value = (int)blendMode;
			currentBlendMode = blendMode;
		}

		public void SelectDoubleSided(bool value)
		{
			doubleSidedToggle.isOn = value;
		}

		//use the current shader type and reapply to sync material properties
		private void SyncMaterialFields()
		{
			foreach (var swatch in parameterSwatches)
			{
				swatch.UpdateVisibility(currentShaderType);
			}

			foreach (var field in allFields)
			{
				field.SetMaterial(currentShaderType, currentMaterial);
			}
		}

		/// <summary>
		/// Does nothing if the same material is passed again. RevertMaterials nulls currentMaterial
		/// first to force a refresh. The shader type is taken from the shader name without
		/// converting, so the material keeps its shader. Fields are synced explicitly, because
		/// SelectShaderType syncs only when converting.
		/// </summary>
		public void SetMaterial(Material newMaterial)
		{
			if (currentMaterial != newMaterial)
			{
				currentMaterial = newMaterial;
				SelectShaderType(newMaterial.shader.name);
				SyncMaterialFields();
				SelectTransparencyType((Gltf.GLTFBlendMode)newMaterial.GetInt("_Mode"));
				SelectDoubleSided(newMaterial.GetInt("_Cull") == 0 ? true : false); //0, so enabled?
				SelectMaterialDropdown(newMaterial);
				UpdateSlidersVisiblity();
			}
		}

		private void UpdateSlidersVisiblity()
		{
			//Sliders are hidden when textures are loaded, update those:
			for (int i = 0; i < textureFields.Length; i++)
			{
				var field = textureFields[i];
				// A texture field with a loaded texture hides its sliders; one without shows them.
				field.UpdateSlidersVisibility(field.texture != null);
			}
		}

		/// <summary>
		/// Leaves the dropdown unchanged when the material is not in the list.
		/// </summary>
		private void SelectMaterialDropdown(Material selectedMat)
		{
			for (int i = 0; i < materials.Count; i++)
			{
				if (selectedMat == materials[i].original)
				{
					materialsDropdown.value = i;
					return;
				}
			}
		}

		//the shader returned needs to match the materials current state, otherwise swapping shaders will result in wrong behavior
		public static Shader GetShader(MaterialField.ShaderType shaderType)
		{
			switch (shaderType)
			{
				case MaterialField.ShaderType.SPEC: return PBRShaders.pbrSpecularGlossiness;
				case MaterialField.ShaderType.METALLIC: return PBRShaders.pbrMetallicGlossiness;
				case MaterialField.ShaderType.UNLIT: return PBRShaders.unlit;
			}

			Debug.LogWarning("Unknown shader type: " + shaderType);

			return PBRShaders.pbrMetallicGlossiness;
		}

		/// <summary>
		/// Unknown shader names log a warning and are treated as METALLIC.
		/// </summary>
		public static MaterialField.ShaderType ShaderNameToShaderType(string shaderName)
		{
			switch (shaderName) {

				case "GLTF/PbrSpecularGlossiness":
					return MaterialField.ShaderType.SPEC;

				case "GLTF/PbrMetallicRoughness":
					return MaterialField.ShaderType.METALLIC;

				case "GLTF/Unlit":
					return MaterialField.ShaderType.UNLIT;
			}

			Debug.LogWarning("Unrecognized shader name : " + shaderName);

			return MaterialField.ShaderType.METALLIC;
		}

		public void SelectShaderType(string shaderName, bool convert = false)
		{
			SelectShaderType(ShaderNameToShaderType(shaderName), convert);
		}

		/// <summary>
		/// Radio button i stands for flag 1 &lt;&lt; i. No button is turned on when the type is not
		/// a single listed flag, such as ALL.
		/// </summary>
		private void SyncShaderTypeButton()
		{
			for (int i = 0; i < shaderTypeRadioButtons.Length; i++)
			{
				if (currentShaderType == (MaterialField.ShaderType)(1 << i))
				{
					shaderTypeRadioButtons[i].isOn = true;
				}
			}
		}


		/// <summary>
		/// Does nothing when the type is unchanged. With convert and a material present, the shader
		/// is replaced and every field re-reads the shared parameters. The buttons are synced in
		/// either case.
		/// </summary>
		public void SelectShaderType(MaterialField.ShaderType newShaderType, bool convert = false)
		{
			if(currentShaderType != newShaderType)
			{
				currentShaderType = newShaderType;

				if (currentMaterial != null && convert)
				{
					currentMaterial.shader = GetShader(newShaderType); //set the shader

					SyncMaterialFields(); //apply shared parameters
				}

				SyncShaderTypeButton();
			}
		}

		/// <summary>
		/// Pending loads are canceled first so a late texture cannot land on a restored material.
		/// The shader is copied before the properties are copied from the snapshot.
		/// </summary>
		public void RevertMaterials()
		{
			materialEditor.CancelAllRequests();

			foreach (var pair in Materials)
			{
				var original = pair.original;
				var copy = pair.copy;

				original.shader = copy.shader;
				original.CopyPropertiesFromMaterial(copy);

				//is the open material?
				if (original == currentMaterial)
				{
					// Clearing currentMaterial defeats SetMaterial's same-material check, so the
					// open material's UI reloads from the restored values.
					currentMaterial = null;
					SetMaterial(original);
				}
			}
		}

		/// <summary>
		/// Renderers sharing a material produce one entry. The set keeps the first occurrence, so
		/// the list and dropdown follow renderer order. Each new Material(mat) is the snapshot
		/// later used to revert.
		/// </summary>
		internal void SetMaterialsList(MeshRenderer[] meshRenderers)
		{
			materials.Clear();
			var matSet = new HashSet<Material>();
			for (int i = 0; i < meshRenderers.Length; i++)
			{
				var mat = meshRenderers[i].sharedMaterial;
				if(!matSet.Contains(mat))
				{
					matSet.Add(mat);
					var copy = new Material(mat);
					materials.Add((mat, copy));
				}
			}

			CreateDropdownFromMaterials();
		}

		private void CreateDropdownFromMaterials()
		{
			var options = new List<OptionData>();
			for(int i = 0; i < materials.Count; i++)
			{
				var optionData = new OptionData();
				optionData.text = materials[i].original.name;
				options.Add(optionData);
			}
			materialsDropdown.options = options;
			// Value 0 is set before the init flag is raised, so any change event it causes is
			// ignored by OnMaterialDropdownChange.
			materialsDropdown.value = 0;
			materialsDropdown.RefreshShownValue();
			materialsDropdownInit = true; //enables the change event for the first time
		}

		/// <summary>
		/// The copies are destroyed and the list is cleared, so RevertMaterials has nothing to
		/// restore after this.
		/// </summary>
		public void Cleanup()
		{
			for (int i = 0; i < materials.Count; i++)
			{
				DestroyImmediate(materials[i].copy);
			}

			materials.Clear();
			
			//Need to clean up the lister included in the color picker
			for (int i = 0; i < colorFields.Length; i++)
			{
				colorFields[i].Cleanup();
			}

			materialEditor.CancelAllRequests();
		}
	}
}
