/*
 * Drives a person's portfolio view from synced serializer data. UpdateStateData opens or closes
 * it. Opening claims a render layer under the person's channel key, limits the portal and interior
 * light to that layer, and links the entrance and exit jumpables; closing releases the layer and
 * resets them. UpdateData shows the license gate, switches, filters, team list, texts and pose,
 * and swaps the active mode view. Awake instantiates the templates and records holder positions;
 * Init must then run before any data arrives so that modes, switches and the visibility handler
 * are registered.
 */
using System;
using System.Collections.Generic;
using Port;
//using PortSerialization;
using TMPro;
using UnityEngine;
using Color = UnityEngine.Color;
using Transform = UnityEngine.Transform;
using Wild.Assets;

namespace Wild
{
	[RequireComponent(typeof(GrabbableView))]
	public class PortfolioVC : VCComponent
	{
		private const bool EnableAudioComponents = false;

		[Header("References")]
		[SerializeField] private PortalView portal;
		[SerializeField] private GameObject interior;
		[SerializeField] private GameObject exterior;
		[SerializeField] private Transform voiceSpawn;
		[SerializeField] private Light interiorLight;
		[SerializeField] private Renderer frame;

		[SerializeField] private PortfolioJumpable  jumpableEntrance;
		[SerializeField] private PortfolioJumpable  jumpableExit;

		[SerializeField] private GameObject      filterHolder;
		[SerializeField] private TextMeshPro     filterTxt;
		[SerializeField] private GameObject      filterSwitch;
		[SerializeField] private TextMeshPro     pathTxt;
		[SerializeField] private PortfolioTeamOpenSwitchVC     teamSwitch;
		[SerializeField] private PortfolioHomeSwitchVC     homeSwitch;
		[SerializeField] private PortfolioModeSwitchVC     closeSwitch;
		[SerializeField] private PortfolioTeamListVC       teamList;
		[SerializeField] private GameObject      labelHolder;
		[SerializeField] private TextMeshPro     labelTxt;

		[SerializeField] private GameObject choicesHolder;
		[SerializeField] private GameObject deleteHolder;
		[SerializeField] private GameObject addHolder;
		[SerializeField] private GameObject backHolder;
		[SerializeField] private GameObject collectionsHolder;
		[SerializeField] private GameObject spacesHolder;
		[SerializeField] private GameObject objectsHolder;
		[SerializeField] private GameObject allHolder;
		[SerializeField] private GameObject closeHolder;
		[SerializeField] private GameObject searchHolder;
		[SerializeField] private GameObject audioSettingsHolder;

		[SerializeField] private GameObject licenseGate;
		[SerializeField] private TextMeshPro licensePrimaryText;
		[SerializeField] private TextMeshPro licenseSecondaryText;
		[SerializeField] private GameObject bypassSwitch;
		[SerializeField] private GameObject recentsSwitch;
		[SerializeField] private GameObject allProjectsSwitch;

		[SerializeField] private TooltipVideoVC portalVideo;
		[SerializeField] private PortfolioButtonVC scrollFwdButton;
		[SerializeField] private PortfolioButtonVC scrollBckButton;

		private Vector3 objectsHolderOrigin;
		private Vector3 spacesHolderOrigin;
		private Vector3 collectionsHolderOrigin;
		private Vector3 closeHolderOrigin;
		private Vector3 searchHolderOrigin;
		private Vector3 audioHolderOrigin;
		/// <summary>
		/// Slots for the bottom-right buttons, taken in Awake from the starting positions of the
		/// close, search and audio holders; visible buttons fill them in order.
		/// </summary>
		private Vector3[] bottomRightPositions;

		[Header("Variables")]
		[SerializeField] private Color hoverColor = new Color(0.2f, 0.2f, 0.2f);
		[SerializeField] private Color grabColor = new Color(0, 43/255f, 1);
		[SerializeField] private Color idleColor = Color.white;

		[Header("Templates")]
		[SerializeField] private GameObject[]         modeTemplates;

		[SerializeField] private VoiceBoxVC           voiceTemplate;
		private VoiceBoxVC            voice;

		[SerializeField] private AudioManager3DVC audioMenuTemplate;
		private AudioManager3DVC  audioMenu;

		private Dictionary<Portfolio.Mode, PortfolioModeVC> modes = new Dictionary<Portfolio.Mode, PortfolioModeVC>();

		/// <summary>
		/// Render layer of the portal interior; -1 until Open allocates one.
		/// </summary>
		private int                 pLayer                                      = -1;

		private PortfolioScrollable scroll;
		private GrabbableView gv;
		private PortfolioSerializer data;
		private Portfolio.State     state;

		/// <summary>
		/// Starts true, so a first update with switchesOpen false hides the switches.
		/// </summary>
		private bool                        switchesOpen                                = true;
		private List<PortfolioModeSwitchVC> switches;
		private PortfolioModeVC  mode;
		private string              layerKey                                    => Portfolio.GetChannelKey(person.id);

		private string selectedTeam = "";
		private bool teamListOpen = false;

		/// <summary>
		/// Tests bit number (int)s of switchesVisible; for a switch whose value is 3, the shifted
		/// value is masked with 1, which checks 0b1000.
		/// </summary>
		private bool SwitchVisible(Portfolio.Switch s) => (((data.switchesVisible >> (int)s)) & 1) != 0;
		/// <summary>
		/// True when bit 10 or bit 11 of switchesVisible is set.
		/// </summary>
		private bool choicesOpen => (data.switchesVisible & 0b1100_00000000) != 0;
		private bool addOpen => SwitchVisible(Portfolio.Switch.ADD);
		private bool deleteOpen => SwitchVisible(Portfolio.Switch.DELETE);
		private bool backOpen => SwitchVisible(Portfolio.Switch.BACK);
		private bool collectionsOpen => SwitchVisible(Portfolio.Switch.COLLECTION);
		private bool spacesOpen => SwitchVisible(Portfolio.Switch.SPACES);
		private bool objectsOpen => SwitchVisible(Portfolio.Switch.OBJECTS);
		private bool allOpen => SwitchVisible(Portfolio.Switch.ALL);
		private bool searchSwitchVisible => SwitchVisible(Portfolio.Switch.KEYBOARD);
		private bool recentsSwitchVisible => SwitchVisible(Portfolio.Switch.RECENTS);
		private bool projectsSwitchVisible => SwitchVisible(Portfolio.Switch.PROJECTS);
		public string targetContentId => data.targetContentId;
		
		private void Awake()
		{
			// SetActive does not stop the method, so the rest of Awake still runs without a
			// person.
			if (person == null) gameObject.SetActive(false);

			switches = new List<PortfolioModeSwitchVC>();
			foreach (PortfolioModeSwitchVC s in gameObject.GetComponentsInChildren<PortfolioModeSwitchVC>())
			{
				switches.Add(s);
			}

			// Mode templates go under the interior, where Init later finds them with
			// GetComponentsInChildren.
			foreach (var t in modeTemplates) Instantiate(t, interior.transform, false);
			voice = Instantiate(voiceTemplate, voiceSpawn, false);
			audioMenu = Instantiate(audioMenuTemplate, exterior.transform, false);

			UpdateVoiceTxt("");
			UpdateLabelTxt("");
			UpdatePathTxt("");
			UpdateChoices(false);
			UpdateDelete(false);
			UpdateAdd(false);
			UpdateBack(false);
			audioMenu.gameObject.SetActive(false);
			licenseGate.SetActive(false);
			
			bypassSwitch.SetActive(false);
			
			// Origins are stored before UpdateFilterButtonPositions moves any holder, so the
			// non-viewer layout can be restored.
			objectsHolderOrigin = objectsHolder.transform.localPosition;
			spacesHolderOrigin = spacesHolder.transform.localPosition;
			collectionsHolderOrigin = collectionsHolder.transform.localPosition;

			bottomRightPositions = new Vector3[3];
			bottomRightPositions[0] = closeHolder.transform.localPosition;
			bottomRightPositions[1] = searchHolder.transform.localPosition;
			bottomRightPositions[2] = audioSettingsHolder.transform.localPosition;
		}

		public override void Init(PersonVC person)
		{
			base.Init(person);

			gv = GetComponent<GrabbableView>();
			// Grab state changes go to OnGrabStateChange, which recolours the frame.
			gv.Init(Portfolio.GetChannelKey(person.id), OnGrabStateChange);

			GetComponentInChildren<PortfolioGrabbable>().Init(person.id, transform, person.head.transform);

			scroll = GetComponentInChildren<PortfolioScrollable>();
			scroll.Init(person.id);
			
			audioMenu.Init(person);
			homeSwitch.gameObject.SetActive(false);

			var switchId = person.id + "_pf";
			scrollFwdButton.Init(switchId, person, person);
			scrollBckButton.Init(switchId, person, person);
			foreach (PortfolioModeVC m in GetComponentsInChildren<PortfolioModeVC>())
			{
				// Modes are keyed by type; a second child with the same type replaces the first in
				// the dictionary.
				modes[m.type] = m;
				m.Init(this, person);
				try
				{
					// Scroll modes also get the scrollable and the entrance transform; an
					// exception here is logged so the remaining modes still initialise.
					if (m is PortfolioScrollVC scrollVC)
					{
						scrollVC.Init(scroll, jumpableEntrance.transform);
					}
				}
				catch (Exception e)
				{
					Debug.LogException(e, this);
				}
			}
			voice.Init(person);
			foreach (PortfolioModeSwitchVC s in switches)
			{
				s.Init(person);
			}

			// Visibility is checked again whenever the viewpoint state changes; OnDestroy removes
			// this handler.
			person.roomVC.OnViewpointStateChanged += UpdateVisibility;
			UpdateVisibility();
			
			teamList.Init(person);
			
			if (person.IsLocal)
			{
				// Only the local person's entrance gets collider data that lets pointer rays hit
				// it.
				jumpableEntrance.gameObject.AddComponent<ColliderData>().raycastMask = Wildspace.RaycastMask.Pointer;
			}
		}

		/// <summary>
		/// Switches added here take part in the switchesOpen toggling and in UpdateSwitches
		/// matching.
		/// </summary>
		public void AddSwitch(PortfolioModeSwitchVC newSwitch)
		{
			Debug.Log("Adding new switch: " + newSwitch.name);
			switches.Add(newSwitch);
		}

		public void RemoveSwitch(PortfolioModeSwitchVC oldSwitch)
		{
			Debug.Log("Removing switch: " + oldSwitch.name);
			switches.Remove(oldSwitch);
		}

		public void UpdateStateData(Port.ISerializer newData)
		{
			// The state arrives as an int inside an IntSerializer; Open or Close runs only when it
			// differs from the current state.
			Portfolio.State portfolioState = (Portfolio.State)((IntSerializer)newData).state;
			if (state != portfolioState)
			{
				if (portfolioState == Portfolio.State.OPEN)
				{
					// Open can return early without setting state, so a repeated OPEN update tries
					// again.
					Open();
				}
				else
				{
					Close();
				}
			}
		}

		public override void UpdateData(Port.ISerializer newData)
		{
			base.UpdateData(newData);
			// Data is stored even while inactive because Open reads data.isViewer.
			data = (PortfolioSerializer)newData;


			// Nothing else is applied while inactive; the next update received while active
			// applies its full state.
			if (!isActiveAndEnabled) return;

			// auth license blocker
			if(data.teamInactive){
				licenseGate.SetActive(true);
				bypassSwitch.SetActive(false);
				licensePrimaryText.text = "Your subscription is not currently active.";
				licenseSecondaryText.text = "Please contact the account owner";
			}
			else if (data.licenseGate)
			{
				licenseGate.SetActive(true);
				licensePrimaryText.text = "All of your team's licenses are currently in use.";
				licenseSecondaryText.text = "Please contact a team owner to add more licenses";
				if (data.licenseOverflow)
				{
					licenseSecondaryText.text = "Please contact a team owner to add more licenses.\nYou can use an exception.";
					bypassSwitch.SetActive(true);
				} else {
					bypassSwitch.SetActive(false);
				}
			} else {
				licenseGate.SetActive(false);
			}
				
			// Runs only when the flag changes, and leaves TEAM switches as they are.
			if (data.switchesOpen != switchesOpen) {
				switchesOpen = data.switchesOpen;
				foreach (PortfolioModeSwitchVC s in switches) {
					if (s.state!=Portfolio.Switch.TEAM) {
						s.gameObject.SetActive(switchesOpen);
					}
				}
			}

			if (switchesOpen) {
				UpdateSwitches(data.switches);
				recentsSwitch.SetActive(recentsSwitchVisible);
				allProjectsSwitch.SetActive(projectsSwitchVisible);
			}
			
			// Any team id marks the teams as collapsed, which hides the delete and back holders
			// below.
			bool teamsCollapsed = data.teams != null && data.teams.Count > 0;
			bool isTeamsSpace = false;
			// isTeamsSpace is false here, so ShowTeams keeps integration teams.
			UpdateTeams(teamsCollapsed, data.teams, data.currentTeam, isTeamsSpace);
			
			UpdateChoices(choicesOpen);
			UpdateDelete(deleteOpen && !teamsCollapsed);
			UpdateAdd(addOpen);
			UpdateBack(backOpen && !teamsCollapsed);
			
			UpdateFilterButtons(allOpen, collectionsOpen, spacesOpen, objectsOpen, data.audioMenu.open, data.isViewer);
			UpdateFilterButtonPositions(data.isViewer);
			portalVideo.gameObject.SetActive(false);
			// Passed false, so the close button shows whenever switches are open.
			UpdateBottomRightButtons(false);
			UpdateAudio(data.audioMenu);

			voice.UpdateData(data.voice);

			UpdateVoiceTxt(data.voice.text);
			UpdateLabelTxt(data.labelText);
			UpdatePathTxt(data.pathText);
			transform.localPosition = data.pos;
			transform.localRotation = data.rot;

			Portfolio.Mode mode = (Portfolio.Mode)data.mode.type;

			// Changing mode hides the old view and shows the one registered in Init for the new
			// type; the type must be registered or the dictionary lookup throws.
			if (this.mode == null || this.mode.type != mode)
			{
				if (this.mode != null)
				{
					this.mode.Hide();
				}

				this.mode = modes[mode];
				this.mode.Show();
				this.mode.gameObject.SetActive(true);
				// The layer may still be -1 here if Open has not run; Open sets it on the mode
				// again.
				this.mode.portalLayer = pLayer;
			}

			this.mode.UpdateData(data.mode);
			Portfolio.ModeButtons modeButtons = this.mode.buttons;
			// The scroll buttons follow the active mode's ScrollLeft and ScrollRight flags.
			scrollBckButton.gameObject.SetActive(modeButtons.HasFlag(Portfolio.ModeButtons.ScrollLeft));
			scrollFwdButton.gameObject.SetActive(modeButtons.HasFlag(Portfolio.ModeButtons.ScrollRight));
		}

		private void Open()
		{
			// The state stays unchanged when this returns.
			if (!person.head.activeInSpace) return; // viewer cannot open feed

			UpdateFilterButtonPositions(data.isViewer);

			// If AllocateRequest returns false for the current pLayer under layerKey, a new layer
			// is allocated and the interior hierarchy is moved onto it; otherwise the existing
			// layering is kept.
			if (!LayerManager.AllocateRequest(layerKey, pLayer))
			{
				pLayer = LayerManager.Allocate(layerKey);
				SetLayerRecursive(interior, pLayer);
			}

			if (mode != null)
				mode.portalLayer = pLayer;

			// The culling mask has one bit per layer: for pLayer 12 the mask is 1 << 12 = 4096, so
			// the portal renders only that layer.
			portal.destinationCullingMask = 1 << pLayer;

			// In the workshop, with renderBaseSpace set, the base space layer is added to the
			// portal's mask.
			if (person.inWorkshop && portal.renderBaseSpace)
			{
				portal.destinationCullingMask |= 1 << LayerManager.BASE_SPACE;
			}

			// The interior light is limited to the same layer, so it lights only the interior.
			interiorLight.cullingMask = 1 << pLayer;
				
			// The entrance gets the layer key and the exit gets the space id, and each is given
			// the other as its partner.
			jumpableEntrance.Init(this, person.id, layerKey, true, false, space.playerVC.head.transform, jumpableExit);
			jumpableExit    .Init(this, person.id, space.id, false, false, space.playerVC.head.transform, jumpableEntrance);

			state = Portfolio.State.OPEN;
			
			UpdateVisibility();
		}

		private void Close()
		{
			// The video is stopped but kept, and the layer is released so a later Open requests it
			// again.
			CloseVideoPlayer(false);
			jumpableEntrance.Reset();
			jumpableExit.Reset();
			LayerManager.Release(layerKey);

			state = Portfolio.State.CLOSED;
			
			
			// With state CLOSED, this deactivates the whole object.
			UpdateVisibility();
		}

		private void OnDestroy()
		{
			scrollFwdButton.DeInit();
			scrollBckButton.DeInit();
			
			// Unlike Close, destruction also destroys the video object.
			CloseVideoPlayer(true);

			// person can be unset if Init never ran.
			if (person != null && person.roomVC != null)
			{
				person.roomVC.OnViewpointStateChanged -= UpdateVisibility;
			}
		}

		private void CloseVideoPlayer(bool destroy)
		{
			if (portalVideo != null)
			{
				portalVideo.Stop();
				if (destroy)
				{
					Destroy(portalVideo.gameObject);
				}
			}
		}

		private void OnGrabStateChange(GrabbableView.State state, GrabToolVC grabToolVC)
		{
			switch (state)
			{
			    case GrabbableView.State.IDLE:
		            frame.material.color = idleColor;
		            break;

			    case GrabbableView.State.FOCUSED:
		            frame.material.color = hoverColor;
		            break;

			    case GrabbableView.State.GRABBED:
		            frame.material.color = grabColor;
		            break;
			}
		}

		private void UpdateSwitches(List<SwitchSerializer> data)
		{

			// Each entry is applied to every registered switch whose state value equals its type;
			// entries that match no switch are ignored.
			foreach (SwitchSerializer d in data) {
				foreach (PortfolioModeSwitchVC s in switches) {
					if ((int)s.state==d.type) {
						s.UpdateData(d);

					}
				}
			}
		}
		

		private void UpdateVoiceTxt(string voiceText)
		{
			filterTxt.text = voiceText;
			// The filter text and its switch show only for non-empty voice text.
			bool show = !string.IsNullOrEmpty(voiceText);
			filterHolder.SetActive(show);
			filterSwitch.SetActive(show);
		}

		private void UpdateLabelTxt(string label)
		{
			labelTxt.text = label;
			labelHolder.SetActive(!string.IsNullOrEmpty(label));
		}
		
		private void UpdatePathTxt(string label)
		{
			pathTxt.text = label;
		}
		
		private void UpdateChoices(bool open)
		{
			choicesHolder.gameObject.SetActive(open);
		}
		
		private void UpdateDelete(bool open)
		{
			deleteHolder.gameObject.SetActive(open);
		}
		
		private void UpdateAdd(bool open)
		{
			addHolder.gameObject.SetActive(open);
		}
		
		private void UpdateBack(bool open)
		{
			backHolder.gameObject.SetActive(open);
		}
		
		private void UpdateAudio(AudioManagerSerializer audioData)
		{
			audioMenu.gameObject.SetActive(false);
		}
		
		private void UpdateTeams(bool open, List<string> teamIds, string currentTeamId, bool isHomeSpace)
		{
			// The team switch is told to select only when the current team id changes.
			if (selectedTeam != currentTeamId)
			{
				selectedTeam = currentTeamId;
				teamSwitch.SelectTeam(currentTeamId);
			}
			// ShowTeams runs only when the open flag flips.
			if (teamListOpen != open)
			{
				teamListOpen = open;
				teamList.gameObject.SetActive(open);
				teamList.ShowTeams(teamIds, isHomeSpace);
			}
		}

		private void UpdateFilterButtons(bool allOpen, bool collectionsOpen, bool spacesOpen, bool objectsOpen, bool audioOpen, bool isViewer)
		{
			// An open audio menu hides all filters, and the objects filter is also hidden for
			// viewers.
			allHolder.gameObject.SetActive(switchesOpen && allOpen && !audioOpen);
			collectionsHolder.gameObject.SetActive(switchesOpen && collectionsOpen && !audioOpen);
			spacesHolder.gameObject.SetActive(switchesOpen && spacesOpen && !audioOpen);
			objectsHolder.gameObject.SetActive(!isViewer && switchesOpen && objectsOpen && !audioOpen);
		}

		private void UpdateFilterButtonPositions(bool isViewer)
		{
			// For viewers, collections moves into the spaces slot and spaces into the objects
			// slot, filling the gap left by the hidden objects filter.
			if (isViewer)
			{
				collectionsHolder.transform.localPosition = spacesHolderOrigin;
				spacesHolder.transform.localPosition = objectsHolderOrigin;
			}
			else
			{
				collectionsHolder.transform.localPosition = collectionsHolderOrigin;
				spacesHolder.transform.localPosition = spacesHolderOrigin;
			}
		}

		private void UpdateBottomRightButtons(bool isHomeSpace)
		{
			
			// no close button within homespace - we need close button everywhere else, but may lead to the close button being too close to the portfolio
			bool closeON = switchesOpen && !isHomeSpace;
			bool searchON = switchesOpen && searchSwitchVisible;
			bool audioON = switchesOpen;
			// i advances only for visible buttons: with close hidden and search shown, search
			// takes slot 0.
			int i = 0;
			closeHolder.SetActive(closeON);
			if (closeON) closeHolder.transform.localPosition = bottomRightPositions[i++];
			searchHolder.SetActive(searchON);
			if (searchON) searchHolder.transform.localPosition = bottomRightPositions[i++];
			audioSettingsHolder.SetActive(false);
		}
		

		private void UpdateVisibility()
		{
			// Visible only when open, and then either not a viewpoint participant or the person is
			// self.
			bool isVisible = state == Portfolio.State.OPEN && (!person.roomVC.IsViewpointParticipant || person.isSelf);
			gameObject.SetActive(isVisible);
		}
	}
}
