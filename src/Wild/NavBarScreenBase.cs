/*
 * Implements the shared navigation bar: it shows the current space path, voice and settings state,
 * and forwards button presses as port messages. Init must run first. It stores the screen, adds a
 * timed lerp to the menu button, creates the audio manager under screenView, and subscribes to the
 * login, walkie, space-entry, push-to-talk, settings and player lifecycle events that OnDestroy
 * removes. The push-to-talk setting is saved per user. Subclasses extend the bar through the
 * virtual resize, push-to-talk and SetScreenActive hooks.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Port.Msg;
using Port;
//using PackageMode = Port.InputMode.PackageMode;
using Jalvofen;

namespace Wild {
	public class NavBarScreenBase : WildUIBehaviour {
		[Header("References")]
		public RectTransform screenView;

		[Header("Options")]
		public GameObject viewHolder;
		public GameObject menuOpenBtn;
		public GameObject voiceBtn;
		public RectTransform navBarT;
		public GameObject voiceOn, voiceOff;

		public GameObject settingsOn;

		public TextMeshProUGUI spaceTxt;

		public GameObject settingsButton;
		[SerializeField] private PlayerHud			playerHud;
		private PlayerController playerController;


		[Header("Templates")]
		public AudioManagerController audioManagerTemplate;
		private AudioManagerController audioManager;

		private ScreenUI screen;

		TimedLerp_Basic menuOpenLerp;

		protected bool navBarActive = true;

		protected bool pushToTalkSettingEnabled;

		public virtual void Init(ScreenUI screen)
		{
			this.screen = screen;

			// SetMenuState uses this lerp, so it requires Init to have run first.
			menuOpenLerp = menuOpenBtn.AddComponent<TimedLerp_Basic>();
			menuOpenLerp.rotationLengthInSeconds = 0.4f;

			audioManager = Instantiate(audioManagerTemplate, screenView);
			port.OnLoginStateChanged          += Port_OnLoginStateChange;

			port.msg.Add<bool>("ws_WalkieToggle", OnWalkieSwitch);
			port.msg.Add<Content>("ws_EntrSp", OnEnterSpace);
			port.msg.Add<bool>("ws_pushTalkSetting", OnPushTalkSetting);
			port.msg.Add<bool>("ws_show_settings", OnShowSettings);
			Jalvofen.Singleton<WildspaceController>.Instance.OnPlayerControllerLifecycle += OnPlayerControllerLifecycle;
		}

		protected override void OnDestroy() {
			port.OnLoginStateChanged -= Port_OnLoginStateChange;
			port.msg.Remove<bool>("ws_WalkieToggle", OnWalkieSwitch);
			port.msg.Remove<Content>("ws_EntrSp", OnEnterSpace);
			port.msg.Remove<bool>("ws_pushTalkSetting", OnPushTalkSetting);
			port.msg.Remove<bool>("ws_show_settings", OnShowSettings);
			Jalvofen.Singleton<WildspaceController>.Instance.OnPlayerControllerLifecycle -= OnPlayerControllerLifecycle;
		}

  	public RectTransform GetBarTransform() {
			return navBarT;
		}

	  public void SetMenuState(bool mainMenuOpen)
		{
			// Turns the menu button 180 degrees about z over 0.4 seconds when the main menu opens,
			// and back to 0 when it closes.
			menuOpenLerp.rotateTo(Quaternion.Euler(0, 0, (mainMenuOpen) ? 180 : 0));
		}

    public virtual void OnScreenUIResize(RectTransform screenUIRectTransform) {
    }

    public void ToggleShow(bool show)
	  {
		  gameObject.SetActive(show);
    }
    public void OpenNavigationURL()
    {
      Application.OpenURL("https://help.example/docs/navigating-a-space-from-your-pc-or-mac");
  	}

    protected virtual void OnPushTalkSetting(bool pttEnabled) {
	  	pushToTalkSettingEnabled = pttEnabled;
		PlayerController.SetSavedPushTalkSetting(pttEnabled, port.userid);
		// Sends the inverse of the setting: turning push-to-talk off sends pressed true, and
		// turning it on sends false until the button is held.
		TogglePushTalk(!pttEnabled);
    }

    private void ShowVoiceButton(bool show) {
	    if (voiceBtn)
	    {
      	voiceBtn.SetActive(show);
	    }
    }

    private void OnEnterSpace(Content space) {
			// Builds a breadcrumb from the parent spaces, each followed by " / ": parents A and B
			// with space C give "A / B / C".
			string name = "";
			var parents = port.spaceParents;
			if (parents != null && parents.Count > 0) {
				foreach (var p in parents) {
	  			name += p.name + " / ";	
				}
			}
      name += space.name;
      spaceTxt.text = name;
    }

    private void OnPlayerControllerLifecycle(PlayerController _playerController, bool created) {
    	if(created) {
	      _playerController.OnRoomSwitch += OnRoomSwitch;
	        // Only creation stores the controller; OnRoomSwitch later passes it to the HUD.
	        playerController = _playerController;
	    }
	    else {
	      _playerController.OnRoomSwitch -= OnRoomSwitch;
	    }

    	}
	    
    	private void OnRoomSwitch(RoomController oldRoom, RoomController newRoon) {
	      // Initializes the HUD once, on the first room switch where it is not yet initialized.
	      if (playerHud != null && !playerHud.initialized) {
	        playerHud.Init(playerController);
	      }
	    }



    private void Port_OnLoginStateChange(LoginState state) {
		  // On JOINED the saved setting is reapplied; on LEFT_SPACE the space name is cleared;
		  // other states are ignored.
		  if (state.state == LoginState.State.JOINED) {
		    // Client just logged in, reset push to talk settings and show ptt button if on
		    bool savedPushTalkSetting = PlayerController.GetSavedPushTalkSetting(port.userid);
		    OnPushTalkSetting(savedPushTalkSetting);
		  } else if (state.state == LoginState.State.LEFT_SPACE) {
			  spaceTxt.text = "";
		  }
		}

    private void OnWalkieSwitch(bool turnOn) {
      voiceOff.SetActive(!turnOn);
      voiceOn.SetActive(turnOn);
    }

	  public virtual void OnPushTalkButtonDown() {
		  // Press and release are sent only while push-to-talk is enabled; otherwise these do
		  // nothing.
		  if (pushToTalkSettingEnabled) {
			  TogglePushTalk(true);
		  }
		}

		public virtual void OnPushTalkButtonUp() {
		  if (pushToTalkSettingEnabled) {
			  TogglePushTalk(false);
		  }
		}

    public void ToggleVoice()
	  {
		  port.msg.Send("ws_voice");
    }

    public void ToggleSettings() {
	    // Requests the inverse of the audio manager's visibility; settingsOn is updated by
	    // OnShowSettings, which listens for this message.
	    port.msg.Send("ws_show_settings", !audioManager.showingManager);
    }

    private void OnShowSettings(bool enabled) {
      settingsOn.SetActive(enabled);
    }

		public void TogglePushTalk(bool pressed)
		{
		  port.msg.Send("ws_pushTalkButton", pressed);
		}

		public virtual void ExitSpace() {
			spaceTxt.text = "";
		  Wildspace.Events.SendSpaceRequestSwitch("");
		}

	  public void ToggleMenuOpen() {
		  screen.ToggleMenuOpen();
	  }

		protected virtual void SetScreenActive(bool active) {
			// While the main menu overlays the screen, the bar stays active even when asked to
			// hide, and navBarActive records the resulting state.
			active = ScreenUI.mainMenuOverlayed || active;
			gameObject.SetActive(active);
			navBarActive = active;
		}
	}
}
