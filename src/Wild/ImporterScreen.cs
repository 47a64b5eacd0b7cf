/*
 * Runs the flow that takes a local file through an import preview and then an upload, or sends it
 * straight through the pipeline with no preview. An entry point fills exportArgs and the content
 * path, then either uses the given file or prompts for one. ImportFile and LoadFile start the
 * import pipeline. On success the preview, tabs and options are built, and SaveFile later starts
 * the upload. currentStage is shared state: it routes every pipeline callback and blocks a second
 * run from starting while one is active. Cleanup resets it to NONE. Messages shown to the user
 * come from an IMessageFactory, which is the default factory unless StartUpdateSpace supplies one.
 */
using Jalvofen;
using Port;
using System;
using System.Collections.Generic;
using System.IO;
using SimpleJSON;
using TMPro;
using UnityEngine;
using Material = UnityEngine.Material;
using Transform = UnityEngine.Transform;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Wild.Assets;
using Wild.Pipeline;
using Wild.UnityExtensions;
using Path = System.IO.Path;

namespace Wild
{
	/// <summary>
	/// Screen for importing models, images, and videos. Also handles uploading these files to Wild as content.
	/// </summary>
	public class ImporterScreen : BaseScreen
	{
		/// <summary>
		/// Input for StartImporting and StartImporting3d. The new modifier hides a member of the
		/// same name that is inherited from BaseScreen.
		/// </summary>
		public new struct StartImportArgs
		{
			/// <summary>
			/// ParseContentPath reads "wname" from each entry and "wid" from the last entry only.
			/// </summary>
			public JSONArray pathArray;

			public ImportType importType;
			
			/// <summary>
			/// When non-empty, the import starts on this file and no file prompt is shown.
			/// </summary>
			public string filename;

			/// <summary>
			/// Used only by New imports, and only when non-empty. It then replaces the name derived
			/// from the file.
			/// </summary>
			public string suggestedName;
		}

		/// <summary>
		/// SelectTab(int) casts to this enum, so declaration order is the contract: 0 is NONE, 1 is
		/// OVERVIEW, 2 is MATERIALS.
		/// </summary>
		public enum Tabs
		{
			NONE,
			OVERVIEW,
			MATERIALS
		}

		// Components
		ImporterPipeline pipeline;
		/// <summary>
		/// LoadFile resets this before each import pipeline run.
		/// </summary>
		readonly ImporterPipelineNode.RunArgs importArgs = new ImporterPipelineNode.RunArgs();
		/// <summary>
		/// Reused across runs because it is readonly. BeginExportArgs resets it, then the entry
		/// points add their keys, and the upload or direct pipeline consumes them.
		/// </summary>
		readonly ImporterPipelineNode.RunArgs exportArgs = new ImporterPipelineNode.RunArgs();
		/// <summary>
		/// Set in LoadFile. It chooses the header text, the upload popup title, the error fallback
		/// text and the notification wording.
		/// </summary>
		ImportOperation importOp;

		/// <summary>
		/// Read by the hover handlers so that the hover underline never appears under the tab
		/// already selected.
		/// </summary>
		Tabs currentTab;

		[Header("References")]
		[SerializeField]
		CanvasGroup navBarGroup;
		[SerializeField]
		TMP_InputField nameField;
		[SerializeField]
		RenderTextureUI renderTextureUI;
		[SerializeField]
		RawImage previewImage;
		[SerializeField]
		TMP_Text headerFilePathText;
		[SerializeField]
		ModelOverviewTab modelOverviewTab;
		[SerializeField]
		TMP_Text modelOverviewTabText;
		[SerializeField]
		MaterialEditTab materialTab;
		[SerializeField]
		Button materialTabButton;
		[SerializeField]
		Button overviewTabButton;
		[SerializeField]
		TMP_Text materialTabText;
		[SerializeField]
		Image tabButtonsUnderline;
		[SerializeField]
		Image tabButtonsHoverUnderline;
		[SerializeField]
		Button revertSettingsButton;
		[SerializeField]
		FocusSetter focusSetter;
		[SerializeField]
		global::RenderTextureRaycaster raycaster;
		[SerializeField]
		Toggle boundingBoxToggle;
		[SerializeField]
		GameObject importScreenGraphics;
		[SerializeField]
		GameObject componentInfoGraphics;
		[SerializeField]
		GameObject assetImportGraphics;
		[SerializeField]
		ImportLog importLog;
		[SerializeField]
		TMP_Text componentInfoText;
		[SerializeField]
		Toggle componentImportToggle;
		[SerializeField]
		Toggle saveMaterialsToggle;
		[SerializeField]
		Toggle allowHighResSpaceToggle;
		[SerializeField]
		Toggle allowHighResAssetToggle;
		[SerializeField]
		GameObject dropdownsObject;
		[SerializeField]
		GameObject importTypeObject;
		[SerializeField]
		GameObject assetNameOption;
		[SerializeField]
		GameObject saveComponentsOption;
		[SerializeField]
		GameObject saveMaterialsOption;

		/// <summary>
		/// Init instantiates the working viewer from this template.
		/// </summary>
		[Header("Templates")]
		[SerializeField]
		ModelViewer viewerTemplate;

		ModelViewer viewer;
		/// <summary>
		/// Root of the object the import pipeline produced. Cleanup destroys it.
		/// </summary>
		Transform importRoot;
		ImportMetadata importMetadata;
		ImportType importType;
		/// <summary>
		/// Display names from the root down to the target content. For replacements, the last entry
		/// names the content being replaced.
		/// </summary>
		string[] contentPath;
		/// <summary>
		/// Listener handed over by the pipeline result. Cleanup disposes it.
		/// </summary>
		StatusListener listenerHandle;
		string replacedAssetName;
		/// <summary>
		/// Set only by StartUpdateSpace and StartCreateSpace. It is invoked on direct success, on
		/// failure and on cancel, and Cleanup clears it.
		/// </summary>
		Action<ImportManager.ImportResult> onCompleted;

		/// <summary>
		/// exportArgs key that holds a bool rendered by ToString, so its value is "True" or
		/// "False".
		/// </summary>
		public const string HiResTextures = "hirestextures";

		/// <summary>
		/// NONE is idle. IMPORT lasts from LoadFile through the preview. EXPORT lasts while
		/// SaveFile's upload runs. DIRECT covers runs that skip the preview.
		/// </summary>
		public enum Stage
		{
			NONE,
			IMPORT,
			EXPORT,
			DIRECT
		}

		public Stage currentStage { get; private set; } = Stage.NONE;

		/// <summary>
		/// Must run before any import, because the pipeline callbacks, the viewer and the raycaster
		/// routing are all wired here.
		/// </summary>
		public override void Init(ScreenUI ui)
		{
			base.Init(ui);
			this.pipeline = GetComponent<ImporterPipeline>();

			pipeline.OnPipelineSucceeded = OnPipelineSuccessed;
			pipeline.OnPipelineFailed = OnPipelineFailed;
			pipeline.OnPipelineCanceled = OnPipelineCancelled;

			viewer = Instantiate(viewerTemplate);
			focusSetter.viewer = viewer;
			viewer.OnViewChanged += OnViewerModeChanged;
			modelOverviewTab.Init(this);
			materialTab.Init(this);
			// Hides the preview and both tabs until an import succeeds.
			SelectTab(Tabs.NONE);

			// The raycaster is optional; without it, clicking on the model never selects a
			// material.
			if (raycaster)
			{
				raycaster.OnMouseEnter = viewer.OnMouseEnter;
				raycaster.OnMouseExit = viewer.OnMouseExit;
				raycaster.OnMouseUp = OnMouseUp;
				raycaster.OnMouseDown = OnMouseDown;
				raycaster.OnMouseDownDrag = OnMouseDownDrag;
			}

			// Keeps the viewer and the preview image drawing to the same texture after each
			// resize.
			this.renderTextureUI.onRenderTextureUpdated.AddListener(OnRenderTextureResized);

			Importer.Config();
		}

		private const float mouseClickDragThreshold = 1f;
		private bool materialSelectionCancelled = false;
		/// <summary>
		/// Sets the cancel flag once the pointer has moved at least mouseClickDragThreshold from
		/// the press position. The flag then stays set until mouse up, so dragging back to the
		/// start still cancels. Example: a press at (100,100) and a drag to (100.6,100.8) gives
		/// distance 1.0, which cancels selection.
		/// </summary>
		private void OnMouseDownDrag(Collider collider, Vector3 mousePos)
		{
			// Detect drag once, only if we've clicked on a model
			if (lastClickedMat != null && !materialSelectionCancelled)
			{
				materialSelectionCancelled = Vector3.Distance(mousePos, lastMouseDownPos) >= mouseClickDragThreshold;
			}
		}

		/// <summary>
		/// Selects a material only when the release lands on the same material that was under the
		/// press and no drag cancelled it. It then opens the Materials tab.
		/// </summary>
		protected void OnMouseUp( Collider collider, int triangleIndex )
		{
			// Select material only if mouse down was registered over the same material.
			// This is to filter clicks that start out of screen bounds and end hitting a collider.
			if (collider && !materialSelectionCancelled)
			{
				Material m = ModelViewer.ColliderMaterial( collider, triangleIndex );
				if ( m && m == lastClickedMat )
				{
					SetActiveMaterial( m, true );
					SelectTab( Tabs.MATERIALS );
				}
			}
			// Press state is cleared on every release, even one that hit nothing, so the next
			// click starts fresh.
			lastClickedMat = null;
			materialSelectionCancelled = false;
		}

		private Material lastClickedMat = null;
		private Vector3 lastMouseDownPos = Vector3.zero;
		/// <summary>
		/// A press on empty space stores null, which disables both drag tracking and selection for
		/// this click.
		/// </summary>
		protected void OnMouseDown( Collider collider, int triangleIndex )
		{
			// Register model for subsequent click event and check for drag events
			lastClickedMat = collider == null ? null : ModelViewer.ColliderMaterial( collider, triangleIndex );
			// The drag origin is recorded only when a material was hit, because OnMouseDownDrag
			// ignores presses without one.
			if ( lastClickedMat != null ) lastMouseDownPos = Input.mousePosition;
		}

		/// <summary>
		/// A null material is ignored. Passing false updates only the material tab, which is how
		/// restores avoid highlighting in the viewer.
		/// </summary>
		public void SetActiveMaterial(Material mat, bool showHighlight)
		{
			if (mat)
			{
				materialTab.SetMaterial(mat);
				if (showHighlight)
				{
					viewer.SetActiveMaterial(mat);
				}
			}
		}

		/// <summary>
		/// Keeps the raycaster casting through whichever camera the viewer currently renders with.
		/// </summary>
		protected void OnViewerModeChanged()
		{
			if (raycaster)
			{
				raycaster.camera = viewer.currentCamera;
			}
		}

		/// <summary>
		/// Left empty; the modal popups receive pipeline.progress.channel directly.
		/// </summary>
		protected override void setProgress( float a, float b )
		{
		}

		/// <summary>
		/// The screen is not shown through this override. ImportFile calls the private Show, and
		/// pipeline success turns the graphics on.
		/// </summary>
		public override void Show(bool animate)
		{
			Debug.LogWarning("ImporterScreen.Show( bool ) has no effect.  Call ImportFile to start the import flow.");
		}

		/// <summary>
		/// Paired with ExitImportContext. Cleanup calls the exit, and so does ImportFile's catch
		/// block.
		/// </summary>
		private void EnterImportContext()
		{
			port.msg.Send("ws_NavBarSuppressed", true);
		}

		private void ExitImportContext()
		{
			port.msg.Send("ws_NavBarSuppressed", false);
		}

		/// <summary>
		/// Clearing the name lets LoadFile fill it, since LoadFile writes the name only into an
		/// empty field. The nav bar stays disabled until the import succeeds.
		/// </summary>
		private void Show()
		{
			nameField.text = "";
			navBarGroup.interactable = false;
		}

		/// <summary>
		/// animate is ignored; only the import graphics are deactivated.
		/// </summary>
		public override void Hide(bool animate = true)
		{
			importScreenGraphics.SetActive(false);
		}

		void OnRenderTextureResized(RenderTexture tex, float aspect)
		{
			viewer.SetRenderTexture(tex, aspect);
			previewImage.texture = tex;
		}

		//MonoBehaviour Methods
		public void SelectTab(int i)
		{
			// Entry point for UI events that pass an int. For example, 2 selects MATERIALS.
			SelectTab((Tabs)i);
		}
		/// <summary>
		/// Activates only the chosen tab's panel; NONE also hides the preview. The underline moves
		/// to the Materials label for MATERIALS and to the Overview label otherwise, including
		/// NONE.
		/// </summary>
		void SelectTab(Tabs tab)
		{
			previewImage.gameObject.SetActive(tab != Tabs.NONE);
			modelOverviewTab.gameObject.SetActive(tab == Tabs.OVERVIEW);
			materialTab.gameObject.SetActive(tab == Tabs.MATERIALS);

			modelOverviewTabText.color = tab == Tabs.OVERVIEW ? WildColor.BLUE : WildColor.DARK_GRAY;
			materialTabText.color = tab == Tabs.MATERIALS ? WildColor.BLUE : WildColor.DARK_GRAY;

			// move underline to active selected tab
			tabButtonsUnderline.transform.position = new Vector3(tab == Tabs.MATERIALS ? materialTabText.transform.position.x : modelOverviewTabText.transform.position.x, tabButtonsUnderline.transform.position.y, tabButtonsUnderline.transform.position.z);
			tabButtonsHoverUnderline.gameObject.SetActive(false);

			currentTab = tab;
		}

		/// <summary>
		/// Shows the hover underline under Materials only while another tab is selected.
		/// </summary>
		public void OnPointerEnterMaterialTabButton(BaseEventData eventData)
		{
			if(currentTab != Tabs.MATERIALS)
			{
				// this one is not selected
				tabButtonsHoverUnderline.gameObject.SetActive(true);
				tabButtonsHoverUnderline.transform.position = new Vector3(materialTabText.transform.position.x, tabButtonsHoverUnderline.transform.position.y, tabButtonsHoverUnderline.transform.position.z);
			}
			else
			{
				tabButtonsHoverUnderline.gameObject.SetActive(false);
			}
		}

		public void OnPointerExitMaterialTabButton(BaseEventData eventData)
		{
			tabButtonsHoverUnderline.gameObject.SetActive(false);
		}

		/// <summary>
		/// Mirrors the Materials hover handler for the Overview label.
		/// </summary>
		public void OnPointerEnterOverviewTabButton(BaseEventData eventData)
		{
			if (currentTab != Tabs.OVERVIEW)
			{
				// this one is not selected
				tabButtonsHoverUnderline.gameObject.SetActive(true);
				tabButtonsHoverUnderline.transform.position = new Vector3(modelOverviewTabText.transform.position.x, tabButtonsHoverUnderline.transform.position.y, tabButtonsHoverUnderline.transform.position.z);
			}
			else
			{
				tabButtonsHoverUnderline.gameObject.SetActive(false);
			}
		}

		public void OnPointerExitOverviewTabButton(BaseEventData eventData)
		{
			tabButtonsHoverUnderline.gameObject.SetActive(false);
		}

		/// <summary>
		/// Non-null while a browser panel is open. It blocks both prompt methods from opening a
		/// second one.
		/// </summary>
		FileBrowserInstance fileBrowserInstance = null;
		/// <summary>
		/// A cancelled browser yields "", which ImportFile treats as "do nothing".
		/// </summary>
		protected void PromptForFile( Action<string> onSelected, Importer.FileTypeMask fileTypeMask )
		{
			if ( fileBrowserInstance != null )
			{
				Debug.LogWarning( "File browser already open" );
				return;
			}
			
			string[] filter = Importer.FilterExtensions( fileTypeMask );
			fileBrowserInstance = FileBrowserExtensions.OpenFilePanel( "File Importer", "", filter, "Select File", (bool canceled, string data) => {
				// Cleared before the callback runs, so the callback may open another prompt.
				fileBrowserInstance = null;
				onSelected( canceled ? "" : data );
			});
			fileBrowserInstance.Modal();
		}

		/// <summary>
		/// The browser returns every selected path in one string, joined by a fixed separator, and
		/// this splits it apart. Cancel or an empty result gives null.
		/// </summary>
		protected void PromptForMultipleFiles( Action<string[]> onSelected, Importer.FileTypeMask fileTypeMask )
		{
			if ( fileBrowserInstance != null )
			{
				Debug.LogWarning( "File browser already open" );
				return;
			}

			string[] filter = Importer.FilterExtensions( fileTypeMask );
			fileBrowserInstance = FileBrowserExtensions.OpenFilePanel( "File Importer", "", filter, "Select File", (bool canceled, string single) =>
			{
				fileBrowserInstance = null;
				string[] pathArray = null;
				// StringSplitOptions.None keeps any empty entries that lie between separators.
				if ( !string.IsNullOrEmpty( single ) ) pathArray = single.Split( new string[] {",pygmymonkey_separator,"}, StringSplitOptions.None);
				onSelected(canceled ? null : pathArray);
			}, true );
			fileBrowserInstance.Modal();
		}

		/// <summary>
		/// Allowed only in the IMPORT stage. It moves to EXPORT, finishes the model in the viewer,
		/// collects the options for the import type and renames the object from the name field. It
		/// then starts the upload behind the material editor check and shows a cancellable popup.
		/// </summary>
		public void SaveFile()
		{
			if (currentStage == Stage.EXPORT)
			{
				Debug.LogError("SaveFile called while an export was already in progress.");
				return;
			}
			if (currentStage != Stage.IMPORT)
			{
				ShowError("Load a file first");
				return;
			}

			currentStage = Stage.EXPORT;

			viewer.currentCamera.enabled = false;
			ContentMetadata contentMetadata = importRoot.GetComponent<ContentMetadata>();
			viewer.FinishWithModel(true);
			// Defaults to the viewer's mode; spaces override it to NONE.
			Prop.PropType propType = viewer.currentMode;

			bool importComponents = false;
			bool saveMaterials = false;
			bool tweakSettingsForHighResTextures = false;
			// Replacement entry points store an empty string here, and creation entry points store
			// the target content id.
			string parentId = exportArgs.GetString("createcontent:parentid");
			if (importType == ImportType.SPACE)
			{
				propType = Prop.PropType.NONE;
				importComponents = componentImportToggle.isOn;
				saveMaterials = saveMaterialsToggle.isOn;
				tweakSettingsForHighResTextures = allowHighResSpaceToggle.isOn;
				exportArgs.SetString( HiResTextures, tweakSettingsForHighResTextures.ToString() );

				// check if there's an existing project before this space
				if (!parentId.StartsWith("pf"))
				{
					// it's in a content that is not the root of a project
					Content currContent = port.FindContent(parentId);
					parentId = currContent?.parent?.id;
					// The loop stops at the first id that starts with "pf" or when the parent
					// chain runs out and yields null or an empty id.
					while ((!string.IsNullOrEmpty(parentId)) && (!parentId.StartsWith("pf")))
					{
						currContent = currContent?.parent;
						parentId = currContent?.parent?.id;
					}

					// (we recurse back up to the base, no known project, so fall back on the current one)
					if (string.IsNullOrEmpty(parentId))
					{
						Debug.LogWarning("Unable to find the parent project.");
						parentId = exportArgs.GetString("createcontent:parentid");
					}
				}

				// this is a scene (root), rename it
				if (contentMetadata)
				{
					List<SpaceMetadata> spaces = new List<SpaceMetadata>(1);
					contentMetadata.GetSpaces(spaces);
					if (spaces.Count > 0)
					{
						if (spaces.Count > 1)
						{
							Debug.LogWarning("Renaming space content to match asset name, but more than one space exists in content hierarchy");
						}
						spaces[0].name = nameField.text;
					}
				}
			}
			else if ( importType == ImportType.ASSET && propType == Prop.PropType.MODEL )
			{
				tweakSettingsForHighResTextures = allowHighResAssetToggle.isOn;
				exportArgs.SetString( HiResTextures, tweakSettingsForHighResTextures.ToString() );
			}

			// Material imports upload the generated material object instead of the imported root.
			GameObject importObject = importType == ImportType.MATERIAL ? materialModel : importRoot.gameObject;
			importObject.name = nameField.text;

			// The upload start is routed through When and gated on the material editor's Finished
			// flag. Its result then arrives while the stage is EXPORT.
			this.When(() => materialTab.materialEditor.Finished, () =>
			{
				pipeline.StartUploadPipeline(exportArgs, importObject, parentId, propType, importComponents, saveMaterials, viewer);
			});

			// New imports, and any other operation value, get "Uploading Asset".
			string title;
			switch (importOp)
			{
				case ImportOperation.ReplaceAsset:
					title = "Updating your asset";
					break;
				case ImportOperation.ReplaceSpace:
					title = "Updating your space";
					break;
				default:
					title = "Uploading Asset";
					break;
			}

			// The cancel button goes to CancelImport, whose result comes back through
			// OnPipelineCancelled.
			ui.ShowModalPopup( title,
				"This may take a few moments, thank you for your patience",
				pipeline.progress.channel,
				"Cancel Upload",
				CancelImport);
		}

		/// <summary>
		/// Releases everything an import created: the material object, the imported root, the
		/// listener, tab state, log, callback and custom factory. It then resets the stage to NONE
		/// so a new import can start. It is called on failure and by Cancel.
		/// </summary>
		public void Cleanup()
		{
			libraryItems.Clear();
			if ( materialModel )
			{
				Destroy( materialModel );
				materialModel = null;
			}
			importMetadata = null;

			if ( importRoot )
			{
				Destroy( importRoot.gameObject );
				importRoot = null;
			}
			
			if ( listenerHandle != null )
			{
				listenerHandle.Dispose();
				listenerHandle = null;
			}

			materialTab.Cleanup();
			importLog.ClearMessages();
			ShowImportDetails(false);
			onCompleted = null;
			currentStage = Stage.NONE;
			messageFactory = null;

			Hide(false);
			ExitImportContext();
		}

		/// <summary>
		/// Saved when entering material mode and restored when leaving it.
		/// </summary>
		string originalNameText = "";
		/// <summary>
		/// Unlike plain Cleanup, this also resets the tab, viewer and name field and asks the web
		/// screen to hide. It runs on user cancel and after EXPORT or DIRECT success.
		/// </summary>
		public void Cancel()
		{
			SelectTab(Tabs.NONE);
			viewer.Cancel();
			nameField.text = "";
			navBarGroup.interactable = false;
			Cleanup();
			WildspaceController.Instance.webScreen?.HideImportScreen();
		}

		public void SetUnits( Units.UnitTypes units )
		{
			viewer.SetModelUnits( units );
		}

		public void SetModelSize( float modelSize )
		{
			viewer.SetModelSize( modelSize );
		}

		/// <summary>
		/// With resetUnits, the units come from the import metadata hint when one exists. Otherwise
		/// they are guessed from the computed bounds and pushed to the overview tab before placing.
		/// </summary>
		public void PlaceObject( Transform t, bool resetUnits = false )
		{
			// Go through all child mesh renderers, update bounds.
			Bounds bounds = JalvofenHelper.GetLocalBounds(t);
			if ( resetUnits )
			{
				Units.UnitTypes units;
				if ( importMetadata && importMetadata.unitHint.HasValue ) units = importMetadata.unitHint.Value;
				else units = Importer.GuessUnits( bounds );
				modelOverviewTab.SelectUnits( units );
			}
			viewer.PlaceObject( t, bounds, importMetadata );
		}

		public void ToggleDimensions( bool enable )
		{
			if ( viewer )
			{
				viewer.boundingBoxVisible = enable;
			}
		}

		/// <summary>
		/// The bounding box toggle appears only in Model view. Video hides the material tab, the
		/// revert button and the dropdowns.
		/// </summary>
		private void UpdateUIForViewerMode()
		{
			boundingBoxToggle.gameObject.SetActive( viewer.currentViewMode == ModelViewer.ViewMode.Model );

			bool isVideo = viewer.currentMode == Prop.PropType.VIDEO;
			materialTabButton.gameObject.SetActive( !isVideo );
			revertSettingsButton.gameObject.SetActive( !isVideo );
			dropdownsObject.SetActive( !isVideo );
		}

		/// <summary>
		/// Component options appear only for SPACE, and their detail only for New operations. The
		/// name option is hidden for ReplaceSpace, and the type selector for either replacement.
		/// ToggleMaterialMode runs before importType changes, switching the view into or out of
		/// material preview.
		/// </summary>
		public void SetImportType( ImportType type )
		{
			bool showComponentInfoGraphics = (type == ImportType.SPACE);
			componentInfoGraphics.SetActive(showComponentInfoGraphics);
			if (showComponentInfoGraphics)
			{
				bool uploadToExistingContent = importOp == ImportOperation.New; // Only show component info if creating new content
				componentInfoText.gameObject.SetActive(uploadToExistingContent);
				saveComponentsOption.SetActive(uploadToExistingContent);
				saveMaterialsOption.SetActive(uploadToExistingContent);
			}

			assetNameOption.SetActive(importOp != ImportOperation.ReplaceSpace);
			ToggleMaterialMode(type == ImportType.MATERIAL);
			importType = type;
			modelOverviewTab.SetImportType(type);
			assetImportGraphics.SetActive(type == ImportType.ASSET && viewer.currentMode == Prop.PropType.MODEL);
			importTypeObject.SetActive(importOp != ImportOperation.ReplaceAsset && importOp != ImportOperation.ReplaceSpace);
		}

		/// <summary>
		/// A toggle turned off still re-applies its type when that type is current. Unchecking the
		/// active option therefore keeps it selected.
		/// </summary>
		public void OnToggleAssetImportType(bool enabled)
		{
			if (enabled || importType == ImportType.ASSET)
			{
				SetImportType(ImportType.ASSET);
			}
		}

		public void OnToggleSpaceImportType(bool enabled)
		{
			if (enabled || importType == ImportType.SPACE)
			{
				SetImportType(ImportType.SPACE);
			}
		}

		public void OnToggleMaterialImportType(bool enabled)
		{
			if (enabled || importType == ImportType.MATERIAL)
			{
				SetImportType(ImportType.MATERIAL);
			}
		}

		/// <summary>
		/// Snapshot taken on entering material mode so that leaving can restore the earlier view.
		/// </summary>
		Prop.PropType originalMode = Prop.PropType.NONE;
		GameObject originalObject = null, materialModel = null;
		Material originalMaterial = null;
		float originalSize = 0.0f;
		Units.UnitTypes originalUnits;
		Vector2 originalTextureScale;
		/// <summary>
		/// Repeated calls in the same direction return early. Entering saves the current state,
		/// builds a material preview object and hides importRoot. In view modes other than Image or
		/// Model, only the save and hide happen. Leaving restores the mode, object placement,
		/// units, name, texture scale and active material, then destroys the preview object.
		/// </summary>
		public void ToggleMaterialMode( bool enable )
		{
			if ( viewer.currentViewMode == ModelViewer.ViewMode.Material )
			{
				if ( enable )
				{
					// Already in material mode
					return;
				}

				// NONE here means entering never saved a snapshot, so there is nothing to restore.
				if ( originalMode == Prop.PropType.NONE )
				{
					Debug.LogError( "Exiting material mode from an invalid state" );
					return;
				}

				viewer.SetDisplayMode( originalMode );
				importRoot.gameObject.SetActive(true);
				PlaceObject( originalObject.transform );
				modelOverviewTab.SelectUnits( originalUnits );
				modelOverviewTab.UpdateModelSize();
				nameField.text = originalNameText;
				// Undoes any texture scale change made while previewing the material.
				originalMaterial.mainTextureScale = originalTextureScale;
				SetActiveMaterial( originalMaterial, false );
				Destroy( materialModel );
				materialModel = null;
			}
			else
			{
				if ( !enable )
				{
					// Already exiting material mode
					return;
				}
				originalMode = viewer.currentMode;
				originalObject = viewer.currentModel.gameObject;
				originalNameText = nameField.text;
				originalMaterial = materialTab.currentMaterial;
				originalSize = this.modelOverviewTab.size;
				originalUnits = this.modelOverviewTab.units;
				originalTextureScale = originalMaterial.mainTextureScale;

				if ( viewer.currentViewMode == ModelViewer.ViewMode.Image )
				{
					viewer.SetDisplayMode( Prop.PropType.MATERIAL );
					// The image path uses the metadata's texture scale, or (1,1) when there is no
					// metadata.
					materialModel = ModelImportNode.MaterialObjectFromMaterial(originalMaterial, importMetadata ? importMetadata.TextureScale : Vector2.one);
					// Gives the raycaster a unit-sized collider to hit on the preview object.
					materialModel.AddComponent<BoxCollider>().size = Vector3.one;
					PlaceObject( materialModel.transform, true );
					viewer.CenterCamera();
					SetActiveMaterial( originalMaterial, false );
					nameField.text = originalMaterial.name;
				}
				else if ( viewer.currentViewMode == ModelViewer.ViewMode.Model )
				{
					viewer.SetDisplayMode( Prop.PropType.MATERIAL );
					materialModel = ModelImportNode.CreateMaterialObject(originalMaterial);
					materialModel.AddComponent<BoxCollider>().size = Vector3.one;
					PlaceObject( materialModel.transform, true );
					viewer.CenterCamera();
					SetActiveMaterial( originalMaterial, false );
					nameField.text = originalMaterial.name;
				}

				importRoot.gameObject.SetActive(false);
			}
			UpdateUIForViewerMode();
		}

		public void RevertMaterialsToOriginalSettings()
		{
			materialTab.RevertMaterials();
		}

		/// <summary>
		/// Builds the header breadcrumb for the operation, picks the default name, enters IMPORT
		/// and starts the import pipeline. Example: a New import with path ["Proj","Room"] and file
		/// "chair.fbx" shows "Proj / Room / chair.fbx".
		/// </summary>
		private void LoadFile(ImportOperation op, string filePath, string suggestedName = null)
		{
			modelOverviewTab.SetFileName(Path.GetFileName(filePath));
			string assetName = Importer.StripAssetName(Path.GetFileNameWithoutExtension(filePath));

			headerFilePathText.text = "";
			this.importOp = op;
			switch (op)
			{
				case ImportOperation.New:
					if (contentPath != null)
					{
						for (int i = 0; i < contentPath.Length; ++i)
						{
							headerFilePathText.text += $"{contentPath[i]} / ";
						}
					}
					headerFilePathText.text += Path.GetFileName(filePath);
					if (!string.IsNullOrEmpty(suggestedName)) assetName = suggestedName;
					break;

				case ImportOperation.ReplaceAsset:
					if (contentPath != null)
					{
						// Stops before the last entry, because that entry is the target and is
						// shown as "Replace <name>".
						for (int i = 0; i < contentPath.Length - 1; ++i)
						{
							headerFilePathText.text += $"{contentPath[i]} / ";
						}

						if (contentPath.Length > 0)
						{
							replacedAssetName = contentPath[contentPath.Length - 1];
							headerFilePathText.text += $"Replace {replacedAssetName}";
						}
					}
					break;

				case ImportOperation.ReplaceSpace:
					if (contentPath != null)
					{
						for (int i = 0; i < contentPath.Length - 1; ++i)
						{
							headerFilePathText.text += $"{contentPath[i]} / ";
						}

						if (contentPath.Length > 0)
						{
							replacedAssetName = contentPath[contentPath.Length - 1];
							headerFilePathText.text += $"Replace Source File on {replacedAssetName}";

							// ReplaceSpace forces the default name to the existing space's name.
							assetName = replacedAssetName;
						}
					}
					break;
			}

			// default to the name suggested by the file
			if (nameField.text == "")
			{
				nameField.text = assetName;
			}

			// Set before starting the pipeline so that its callbacks take the IMPORT branch.
			currentStage = Stage.IMPORT;
			boundingBoxToggle.gameObject.SetActive( false );

			ShowSuccess("Importing");
			importArgs.Reset();
			pipeline.StartImportPipeline(importArgs, filePath);

			ui.ShowModalPopup("Importing Asset",
				"This may take a few moments, thank you for your patience",
				pipeline.progress.channel,
				"Cancel Import",
				CancelImport);
		}
		
		/// <summary>
		/// Messages go to the log, and exceptions are reported at Error level. The log panel shows
		/// only when there was at least one message; exceptions alone leave it hidden.
		/// </summary>
		private void PublishImportReport(Wild.Assets.Report report)
		{
			bool hasContent = false;
			if (report != null)
			{
				foreach (string message in report.Messages)
				{
					importLog.AddMessage(message);
					hasContent = true;
				}
				
				foreach (Exception ex in report.Exceptions)
				{
					port.Report(new Port.Report(ex, Port.Report.Level.Error));
				}
			}
			
			ShowImportDetails(hasContent);
		}

		/// <summary>
		/// Same as ShowSimpleSnackbar with the Success type fixed.
		/// </summary>
		void ShowSuccessSnackbar(string message)
		{
			SnackbarOptions snackOptions = new SnackbarOptions();
			snackOptions.snackbarType = SnackbarOptions.SnackbarType.Success;
			snackOptions.message = message;

			port.msg.Send("WS_ShowSnackbar", snackOptions);
		}

		/// <summary>
		/// Dispatches on currentStage, which decides how abstractResult is cast and what follows.
		/// </summary>
		private void OnPipelineSuccessed( PipelineRunner.EndArgs abstractResult )
		{
			ui.HideModalPopup();
			if ( currentStage == Stage.IMPORT )
			{
				// IMPORT branch: builds the interactive preview from the import result.
				importScreenGraphics.SetActive( true );
				PipelineImportFile.PipelineImportEndArgs result = (PipelineImportFile.PipelineImportEndArgs)abstractResult;
				listenerHandle = result.listener;
				viewer.SetDisplayMode( result.fileType );

				importRoot = result.gameObject.transform;
				importMetadata = importRoot.GetComponent<ImportMetadata>();
				if ( importMetadata && !string.IsNullOrEmpty( importMetadata.assetName ) )
				{
					nameField.text = Importer.StripAssetName( importMetadata.assetName );
				}

				libraryItems.Clear();
				Transform viewRoot = importRoot;
				bool enableHighRes = false;
				bool saveMaterialsFlag = false;
				bool saveComponentsFlag = false;

				// Images and videos cannot be spaces, so SPACE is quietly changed to ASSET.
				if (result.fileType == Importer.FileType.IMAGE ||
					result.fileType == Importer.FileType.VIDEO)
				{
					if (currentImportType == ImportType.SPACE)
					{
						currentImportType = ImportType.ASSET;
					}
				}

				SpaceMetadata sm = null;
				// For models, the view root moves to the space's transform if there is one.
				// Collection items, minus that space, count as components.
				if ( viewer.currentViewMode == ModelViewer.ViewMode.Model )
				{
					ContentMetadata cm = importRoot.GetComponent<ContentMetadata>();
					sm = cm?.GetSpace();
					if (sm)
					{
						viewRoot = sm.transform;
					}

					if (cm && cm.IsCollection)
					{
						cm.GetLibraryItems(libraryItems);
						libraryItems.Remove(sm);
					}
					viewer.boundingBoxVisible = boundingBoxToggle.isOn;
				}

				modelOverviewTab.SetFileType(result.fileType, sm != null);
				// Every option toggle is reset to false on each import.
				saveMaterialsToggle.isOn = saveMaterialsFlag;
				componentImportToggle.isOn = saveComponentsFlag;
				allowHighResSpaceToggle.isOn = allowHighResAssetToggle.isOn = enableHighRes;
				// Example: one item gives "1 COMPONENT DETECTED" and three give "3 COMPONENTS
				// DETECTED".
				componentInfoText.text = libraryItems.Count + " COMPONENT" + ( libraryItems.Count == 1 ? "" : "S" ) + " DETECTED";
				// Runs after SetDisplayMode, because SetImportType reads the viewer's mode for the
				// asset options.
				SetImportType( currentImportType );

				// Importing model
				PlaceObject( viewRoot, true );
				viewer.CenterCamera();
				SelectTab( Tabs.OVERVIEW );
				modelOverviewTab.UpdateModelSize();
				// Only images and videos carry width and height in the metadata; all other types
				// show 0 by 0.
				if ( result.fileType == Importer.FileType.IMAGE || result.fileType == Importer.FileType.VIDEO )
				{
					modelOverviewTab.SetImageDimensionsText( importMetadata.width, importMetadata.height );
				}
				else
				{
					modelOverviewTab.SetImageDimensionsText( 0, 0 );
				}

				if ( result.fileType == Importer.FileType.VIDEO )
				{
					// Videos don't have materials, so set to null here.
					SetActiveMaterial( null, false );
				}
				else
				{
					// The first MeshRenderer's shared material becomes the active one.
					SetActiveMaterial( viewRoot.gameObject.GetComponentInChildren<MeshRenderer>().sharedMaterial, true );

				}
				// Both the material list and the active material come from renderers under the
				// view root, not the whole import.
				materialTab.SetMaterialsList(viewRoot.gameObject.GetComponentsInChildren<MeshRenderer>());
				
				modelOverviewTab.EnableSizeControls(true);
				navBarGroup.interactable = true;
				UpdateUIForViewerMode();

				ShowSuccess("");

				PublishImportReport(result.report);
			}
			else if ( currentStage == Stage.EXPORT )
			{
				String contentName = null;
				if (importRoot != null && importRoot.gameObject != null)
				{
					contentName = importRoot.gameObject.name;
				}
				
				Cancel();
				Debug.Log($"Pipeline success {currentStage}");
				NotifyPipelineSuccessed(new MessagingState { importType = importType, importOp = importOp, contentName = contentName, replacedAssetName = replacedAssetName});
			}
			else if ( currentStage == Stage.DIRECT )
			{
				PipelineImportDirectEndNode.PipelineImportDirectEndArgs pipeRes = (PipelineImportDirectEndNode.PipelineImportDirectEndArgs)abstractResult;
				importRoot = pipeRes.importRoot.transform;
				String contentName = importRoot.name;
				listenerHandle = pipeRes.assetListener;

				onCompleted?.Invoke(new ImportManager.ImportResult { contentRootName = contentName });
				NotifyPipelineSuccessed(new MessagingState { importType = importType, importOp = importOp, contentName = contentName, replacedAssetName = replacedAssetName });

				Cancel();
			}
			else
			{
				Debug.LogError( "Unknown Pipeline Result" );
			}
		}

		/// <summary>
		/// A snackbar appears only for a non-empty message. An OS toast is sent only when the app
		/// is unfocused and notifications are supported.
		/// </summary>
		private void NotifyPipelineSuccessed(MessagingState ms)
		{
			IMessageFactory fac = messageFactory ?? defaultMessageFactory;
			SnackbarMessage snackMsg = fac.SuccessSnackbar(ms);
			if (!string.IsNullOrEmpty(snackMsg.message))
			{
				ShowSimpleSnackbar(snackMsg.snackType, snackMsg.message);
			}

			if (!Application.isFocused && Notifications.Supported)
			{
				var toastContent = fac?.SuccessToast(ms);
				if (toastContent != null)
				{
					Notifications.SendToast(toastContent);
				}
			}
		}

		/// <summary>
		/// Sends only the toast; OnPipelineFailed shows the error snackbar itself.
		/// </summary>
		private void NotifyPipelineFailed(MessagingState ms, Exception e, string errorMsg)
		{
			IMessageFactory fac = messageFactory == null ? defaultMessageFactory : messageFactory;

			if (!Application.isFocused && Notifications.Supported)
			{
				var toastContent = fac?.FailedToast(ms, e, errorMsg);
				if (toastContent != null)
				{
					Notifications.SendToast(toastContent);
				}
			}
		}

		private void ShowImportDetails(bool show)
		{
			importLog.gameObject.SetActive(show);
		}

		/// <summary>
		/// Priority order: a pipeline user message, then a WildException message, then the interop
		/// result exception's message, then an operation-specific fallback. Example: ReplaceAsset
		/// with replacedAssetName "Chair" and a plain exception gives "Error replacing Chair".
		/// </summary>
		private string GetErrorMessage(Exception e)
		{
			/* For now, just show messages that we explicitly specified */
			PipelineException pe = e as PipelineException;
			if (pe is PipelineException && !string.IsNullOrEmpty(pe.userMessage))
			{
				return pe.userMessage;
			}

			WildException we = e as WildException;
			if (we is WildException && !string.IsNullOrEmpty(we.Message))
			{
				return we.Message;
			}
			
			Sketchup.Interop.SUResultException se = e as Sketchup.Interop.SUResultException;
			if (se is Sketchup.Interop.SUResultException && !string.IsNullOrEmpty(se.Message))
			{
				return se.Message;
			}

			if (importOp == ImportOperation.ReplaceAsset)
			{
				string name = "your asset";
				if (!string.IsNullOrEmpty(replacedAssetName)) name = replacedAssetName;

				return $"Error replacing {name}";
			}

			if (importOp == ImportOperation.ReplaceSpace)
			{
				return "We're sorry, there's been an error. Please try again.";
			}

			return $"An unknown error occurred.";
		}

		private void ShowSimpleSnackbar(SnackbarOptions.SnackbarType type, string message)
		{
			SnackbarOptions snackOptions = new SnackbarOptions ();
			snackOptions.snackbarType = type;
			snackOptions.message = message;

			port.msg.Send("WS_ShowSnackbar", snackOptions);
		}

		/// <summary>
		/// A default value has a null message, which NotifyPipelineSuccessed treats as "show
		/// nothing".
		/// </summary>
		public struct SnackbarMessage
		{
			public SnackbarOptions.SnackbarType snackType;
			public string message;
			
			public static SnackbarMessage NewSuccess(string message)
			{
				return new SnackbarMessage{ snackType = SnackbarOptions.SnackbarType.Success, message = message };
			}
		}

		/// <summary>
		/// StartUpdateSpace can supply one of these; otherwise defaultMessageFactory is used.
		/// </summary>
		public interface IMessageFactory
		{
			Notifications.ToastInput SuccessToast(MessagingState s);
			Notifications.ToastInput FailedToast(MessagingState s, Exception e, string errorMsg);
			SnackbarMessage SuccessSnackbar(MessagingState s);
		}

		/// <summary>
		/// Builds wording from the import type and operation. The members are virtual so a caller's
		/// factory can change parts of it.
		/// </summary>
		public class ContentMessageFactory : IMessageFactory
		{
			public enum Tense
			{
				Past,
				Present
			}

			/// <summary>
			/// The title uses the content name, or the type name when there is none. Example: a New
			/// SPACE named "Lobby" gives a heading of "Your space  has been created" and a body
			/// starting "Lobby is ready to view".
			/// </summary>
			public virtual Notifications.ToastInput SuccessToast(MessagingState s)
			{
				string verb = GetVerb(s, Tense.Past);
				string typeName = GetTypeName(s);

				string title = typeName;
				if (!string.IsNullOrEmpty(s.contentName))
				{
					title = s.contentName;
				}

				Notifications.ToastInput tin = Notifications.NewToastInput();
				tin.SetText($"Your {typeName.ToLower()}  has been {verb}", $"{title} is ready to view in BrilaTo.");

				return tin;
			}

			/// <summary>
			/// Example: a ReplaceAsset failure gives the title "We couldn't update your asset". An
			/// empty errorMsg falls back to the generic text.
			/// </summary>
			public virtual Notifications.ToastInput FailedToast(MessagingState s, Exception e, string errorMsg)
			{
				string typeName = GetTypeName(s);
				string title = $"We couldn't {GetVerb(s, Tense.Present)} your {typeName.ToLower()}";

				if (string.IsNullOrEmpty(errorMsg))
				{
					errorMsg = "An unknown error occurred.";
				}
				
				Notifications.ToastInput tin = Notifications.NewToastInput();
				tin.SetText(title, errorMsg);
				
				return tin;
			}

			/// <summary>
			/// An operation outside the three listed returns an empty message, so no snackbar is
			/// shown.
			/// </summary>
			public virtual SnackbarMessage SuccessSnackbar(MessagingState s)
			{
				string typeName = GetTypeName(s);

				switch (s.importOp)
				{
					case ImportOperation.New:
						return SnackbarMessage.NewSuccess($"Your {typeName.ToLower()} has been created.");
					case ImportOperation.ReplaceAsset:
						return SnackbarMessage.NewSuccess($"Your {typeName.ToLower()} has been updated.");
					case ImportOperation.ReplaceSpace:
						return SnackbarMessage.NewSuccess($"Your {typeName.ToLower()} has been updated.");
				}

				return new SnackbarMessage();
			}

			/// <summary>
			/// Always returns an empty message.
			/// </summary>
			public virtual SnackbarMessage FailedSnackbar(MessagingState s, Exception e, string errorMsg)
			{
				// snackbars are uninteresting and misleading for now
				return new SnackbarMessage();
			}

			/// <summary>
			/// Any unlisted import type is named "Content".
			/// </summary>
			protected virtual string GetTypeName(MessagingState s)
			{
				if (s.importType == ImportType.SPACE) return "Space";
				if (s.importType == ImportType.MATERIAL) return "Material";
				if (s.importType == ImportType.ASSET) return "Asset";
				return "Content";
			}

			/// <summary>
			/// Both replace operations use update or updated; every other operation uses create or
			/// created.
			/// </summary>
			protected virtual string GetVerb(MessagingState s, Tense tense)
			{
				if (s.importOp == ImportOperation.ReplaceAsset || s.importOp == ImportOperation.ReplaceSpace)
				{
					if (tense == Tense.Past)
						return "updated";
					return "update";
				}
				else
				{
					if (tense == Tense.Past)
						return "created";
					return "create";
				}
			}
		}

		/// <summary>
		/// Snapshot of the import passed to the message factory.
		/// </summary>
		public struct MessagingState
		{
			public ImportType importType;
			public ImportOperation importOp;
			public string contentName;
			public string replacedAssetName;
		}
		
		/// <summary>
		/// Shows an error snackbar that stays until closed (duration -1 with a Close link), sends
		/// the toast and hands the error to onCompleted. Cleanup then releases state without
		/// resetting the viewer or hiding the web screen.
		/// </summary>
		private void OnPipelineFailed( PipelineRunner.EndArgs args )
		{
			ui.HideModalPopup();

			var opts = new SnackbarOptions();
			opts.snackbarType = SnackbarOptions.SnackbarType.Error;
			opts.message = GetErrorMessage( args.error );
			opts.duration = -1;
			opts.hasPrimaryLink = true;
			opts.primaryLinkText = "Close";

			port.msg.Send("WS_ShowSnackbar", opts);

			String contentName = null;
			if (importRoot != null && importRoot.gameObject != null)
			{
				contentName = importRoot.gameObject.name;
			}
			MessagingState ms = new MessagingState { importType = importType, importOp = importOp, contentName = contentName, replacedAssetName = replacedAssetName };

			NotifyPipelineFailed(ms, args.error, opts.message);

			onCompleted?.Invoke(new ImportManager.ImportResult{ error = args.error });
			Cleanup();
		}

		/// <summary>
		/// The label is "Import" only in the IMPORT stage, so EXPORT and DIRECT both read "Upload".
		/// The caller is told canceled, then Cancel resets the screen.
		/// </summary>
		private void OnPipelineCancelled( PipelineRunner.EndArgs args )
		{
			ui.HideModalPopup();

			var opts = new SnackbarOptions();
			opts.snackbarType = SnackbarOptions.SnackbarType.Success;
			string pipe = currentStage == Stage.IMPORT ? "Import" : "Upload";
			opts.message = $"{pipe} canceled";
			port.msg.Send("WS_ShowSnackbar", opts);

			onCompleted?.Invoke(new ImportManager.ImportResult{ canceled = true });
			Cancel();
		}

		/// <summary>
		/// The result of the cancel arrives through OnPipelineCancelled.
		/// </summary>
		public void CancelImport()
		{
			pipeline.Cancel();
		}

		/// <summary>
		/// Keeps the space and asset high-res toggles in step.
		/// </summary>
		public void OnAllowHighResCheckbox(bool boxChecked)
		{
			allowHighResAssetToggle.isOn = allowHighResSpaceToggle.isOn = boxChecked;
		}

		/// <summary>
		/// Collection items found during import. The count feeds the component text, and Cleanup
		/// clears the list.
		/// </summary>
		List<ContentMetadata> libraryItems = new List<ContentMetadata>();

		/// <summary>
		/// An empty filename, such as from a cancelled prompt, is ignored. A second import is
		/// refused while the stage is not NONE. A synchronous exception restores the stage and the
		/// import context and shows the mapped error.
		/// </summary>
		protected void ImportFile(ImportOperation op, string filename, string suggestedName = null)
		{
			if (string.IsNullOrEmpty( filename ))
			{
				return;
			}
			if (currentStage != Stage.NONE)
			{
				Debug.LogError("Tried to start an import when one already appears to be in progress.");
				return;
			}

			try
			{
				EnterImportContext();
				Show();
				importScreenGraphics.SetActive(false);
				LoadFile(op, filename, suggestedName);
			}
			catch (Exception e)
			{
				currentStage = Stage.NONE;
				ExitImportContext();
				port.Report(new Port.Report(e, Port.Report.Level.Error));
				ShowSimpleSnackbar(SnackbarOptions.SnackbarType.Error, GetErrorMessage(e));
			}
		}

		/// <summary>
		/// Example: entries {wname:"Proj",wid:"pf1"} and {wname:"Room",wid:"c9"} give
		/// ["Proj","Room"] and lastId "c9".
		/// </summary>
		public static string[] ParseContentPath(JSONArray pathArray, out string lastId)
		{
			int count = pathArray.Count;
			string[] contentPath = new string[count];
			for (int i = 0; i < count; ++i)
			{
				contentPath[i] = pathArray[i]["wname"];
			}
			lastId = pathArray[count - 1]["wid"];
			return contentPath;
		}
		
		/// <summary>
		/// Identical to StartImporting except that the prompt filters to 3D file types.
		/// </summary>
		public void StartImporting3d(StartImportArgs args)
		{
			// create new asset
			string contentId;
			contentPath = ParseContentPath(args.pathArray, out contentId);
			currentImportType = args.importType;

			BeginExportArgs(exportArgs, contentId);
			exportArgs.SetString("createcontent:parentid", contentId);

			if (!string.IsNullOrEmpty(args.filename))
			{
				ImportFile(ImportOperation.New, args.filename, args.suggestedName);
				return;
			}

			Importer.FileTypeMask filter = Importer.FileTypeMask.IMPORT_3D;
			PromptForFile(s => ImportFile(ImportOperation.New, s), filter);
		}

		public void StartImporting( StartImportArgs args )
		{
			// create new asset
			string contentId;
			contentPath = ParseContentPath(args.pathArray, out contentId);
			currentImportType = args.importType;


			BeginExportArgs(exportArgs, contentId);
			exportArgs.SetString("createcontent:parentid", contentId);

			if (!string.IsNullOrEmpty(args.filename))
			{
				ImportFile(ImportOperation.New, args.filename, args.suggestedName);
				return;
			}

			PromptForFile(s => ImportFile(ImportOperation.New, s), Importer.FileTypeMask.ALL);
		}

		/// <summary>
		/// Set by the entry points, possibly changed to ASSET for images or videos, and applied by
		/// SetImportType when the import succeeds.
		/// </summary>
		ImportType currentImportType = ImportType.SPACE;
		/// <summary>
		/// Sends the chosen paths to port.BulkUpload. There is no preview and the stage is left
		/// unchanged.
		/// </summary>
		public void BulkImport( JSONArray pathArray, ImportType defaultImportType = ImportType.ASSET )
		{
			string contentId;
			contentPath = ParseContentPath(pathArray, out contentId);
			currentImportType = defaultImportType;

			// BulkUpload won't use this but for completeness we make it correct
			BeginExportArgs(exportArgs, contentId);
			exportArgs.SetString("createcontent:parentid", contentId);

			OpCfgParams cfg = new OpCfgParams();
			cfg.message = "Importing assets";
			cfg.canCancel = true;

			PromptForMultipleFiles(
				s =>
				{
					if (s != null && s.Length > 0)
					{
						port.BulkUpload(contentId, s, cfg);
					}
				},
				Importer.FileTypeMask.IMPORT_MULTIPLE );
		}

		/// <summary>
		/// Returns the chosen path to the web screen under guid; a cancel returns "".
		/// </summary>
		public void RequestFilename( string guid, ImportType importType, WebScreen webscreen )
		{
			Importer.FileTypeMask filter = Importer.FileTypeMask.IMPORT_3D;
			PromptForFile( s => webscreen.RequestFilenameResponse(guid, s), filter );
		}

		/// <summary>
		/// Replacement starting from a bare id: the path comes from an ancestor query. When the
		/// last response is valid and not a project folder, the callback returns its parentid and
		/// prompts nothing. An error throws into the catch. Only a project folder leads to building
		/// the path and prompting.
		/// </summary>
		public void StartAssetReplacement(string contentId)
		{
			BeginExportArgs(exportArgs, contentId);
			exportArgs.SetString("createcontent:parentid", string.Empty);
			exportArgs.SetString("createcontent:contentid", contentId);
			currentImportType = ImportType.ASSET;

			port.QueryContentAncestors(contentId, (List<QueryContentResponse> l) =>
			{
				try
				{
					QueryContentResponse context = l[l.Count - 1];
					if (context.error.IsOk && !context.content.IsProjectFolder())
					{
						return context.content.parentid;
					}

					if (!context.error.IsOk )
						throw new WildException(context.error.message);

					contentPath = new string[l.Count];
					for (int i = 0; i < l.Count; ++i)
					{
						// The responses are read in reverse. Example: responses [a,b,c] give the
						// path [c, b, a].
						contentPath[i] = l[l.Count - 1 - i].content.name;
					}
					PromptForFile(s => ImportFile(ImportOperation.ReplaceAsset, s), Importer.FileTypeMask.ALL);
				}
				catch (Exception e)
				{
					port.Report(new Port.Report(e, Port.Report.Level.Error));
					ShowSimpleSnackbar(SnackbarOptions.SnackbarType.Error, GetErrorMessage(e));
				}

				return null;
			});
		}

		/// <summary>
		/// Same setup as above, but the path comes from the given array and the prompt opens
		/// straight away.
		/// </summary>
		public void StartAssetReplacement(JSONArray pathArray)
		{
			string contentId;
			contentPath = ParseContentPath(pathArray, out contentId);

			BeginExportArgs(exportArgs, contentId);
			exportArgs.SetString("createcontent:parentid", string.Empty);
			exportArgs.SetString("createcontent:contentid", contentId);
			currentImportType = ImportType.ASSET;

			PromptForFile(s => ImportFile(ImportOperation.ReplaceAsset, s), Importer.FileTypeMask.ALL);
		}

		/// <summary>
		/// Same setup as StartAssetReplacement, but it targets a space and runs a ReplaceSpace
		/// operation.
		/// </summary>
		public void StartSpaceReplacement(JSONArray pathArray)
		{
			string contentId;
			contentPath = ParseContentPath(pathArray, out contentId);

			BeginExportArgs(exportArgs, contentId);
			exportArgs.SetString("createcontent:parentid", string.Empty);
			exportArgs.SetString("createcontent:contentid", contentId);
			currentImportType = ImportType.SPACE;

			PromptForFile(s => ImportFile(ImportOperation.ReplaceSpace, s), Importer.FileTypeMask.ALL);
		}

		/// <summary>
		/// Skips the preview. The stage is set to DIRECT before the pipeline starts so callbacks
		/// take that branch. The companion document path, the optional object name, the custom
		/// factory and the callback are stored first. A failure while starting resets the stage and
		/// reports through the parameter callback.
		/// </summary>
		public void StartUpdateSpace(String filePath, String bimFilePath, String spaceId, String spaceName, Action<ImportManager.ImportResult> onCompleted, string uiMessage = null, IMessageFactory fac = null)
		{
			try
			{
				// assume space replace for now
				if (currentStage != Stage.NONE)
				{
					throw new WildException("An import is already in progress");
				}

				currentStage = Stage.DIRECT;

				BeginExportArgs(exportArgs, spaceId);
				exportArgs.SetString("createcontent:parentid", string.Empty);
				exportArgs.SetString("createcontent:contentid", spaceId);
				exportArgs.SetString("documents", bimFilePath);
				if (!string.IsNullOrEmpty(spaceName))
				{
					exportArgs.SetString("directglue:importobjectname", spaceName);
				}

				messageFactory = fac;
				this.onCompleted = onCompleted;
				pipeline.StartDirectPipeline(exportArgs, filePath, string.Empty, ImportType.SPACE, false, false, viewer);

				if (string.IsNullOrEmpty(uiMessage))
				{
					uiMessage = "Updating your space";
				}

				ui.ShowModalPopup(uiMessage,
					"This may take a few moments, thank you for your patience",
					pipeline.progress.channel,
					"Cancel Upload",
					CancelImport);
			}
			catch (Exception e)
			{
				currentStage = Stage.NONE;
				Debug.LogException(e);
				onCompleted?.Invoke(new ImportManager.ImportResult { error = e });
			}
		}

		/// <summary>
		/// Like StartUpdateSpace, but the parent id goes to the pipeline call instead of a content
		/// key, and no custom factory is installed.
		/// </summary>
		public void StartCreateSpace(String filePath, String bimFilePath, String parentId, Action<ImportManager.ImportResult> onCompleted)
		{
			try
			{
				// assume space replace for now
				if (currentStage != Stage.NONE)
				{
					throw new WildException("An import is already in progress");
				}

				currentStage = Stage.DIRECT;

				BeginExportArgs(exportArgs, parentId);
				exportArgs.SetString("documents", bimFilePath);

				this.onCompleted = onCompleted;
				pipeline.StartDirectPipeline(exportArgs, filePath, parentId, ImportType.SPACE, false, false, viewer);

				ui.ShowModalPopup("Creating your space",
					"This may take a few moments, thank you for your patience",
					pipeline.progress.channel,
					"Cancel Upload",
					CancelImport);
			}
			catch (Exception e)
			{
				currentStage = Stage.NONE;
				Debug.LogException(e);
				onCompleted?.Invoke(new ImportManager.ImportResult { error = e });
			}
		}

		/// <summary>
		/// Clears every key first. Callers add their create-content keys afterwards, because the
		/// reset would erase them.
		/// </summary>
		void BeginExportArgs(ImporterPipelineNode.RunArgs args, string contentId)
		{
			args.Reset();
			if (!string.IsNullOrEmpty(contentId))
			{
				AddFingerprint(contentId, args);
			}
		}

		// share file ownership with the parent
		///		teamid -- port.FindContent(parentid).teamid
		///     teamid -- port.FindTeamid()
		///     userid -- userid
		///
		void AddFingerprint(string contentId, ImporterPipelineNode.RunArgs args)
		{
			if (string.IsNullOrEmpty(contentId)) return ;

			// Example: a content whose teamid is empty, where FindTeamId returns "t7", gets the
			// fingerprint "t7". If all three sources are empty, no key is set.
			string owner = null;
			Content content = port.FindContent(contentId);
			if (content != null)
			{
				// this should look BeForE the parent because if this parent is a project the fingerprint is unlikely to
				// match the project the user is currently working in.
				owner = content.teamid;
			}

			if (string.IsNullOrEmpty(owner))
			{
				owner = port.FindTeamId(contentId);
			}

			if (string.IsNullOrEmpty(owner))
			{
				owner = port.userid;
			}

			if (!string.IsNullOrEmpty(owner))
			{
				args.SetString("uploaddata:fingerprint", owner);
			}
		}

		/// <summary>
		/// Used whenever messageFactory is null, which is after every Cleanup.
		/// </summary>
		readonly IMessageFactory defaultMessageFactory = new ContentMessageFactory();
		IMessageFactory messageFactory = null;

		/// <summary>
		/// Create wraps a struct value in a Ref&lt;T&gt; object that holds it in a mutable field.
		/// </summary>
		class Ref
		{
			public static Ref<T> Create<T>(T v) where T : struct
			{
				return new Ref<T> {value = v};
			}
		}

		class Ref<T> : Ref where T : struct
		{
			public T value;
		}
	}
}
