using System;
using UnityEngine;
using FullScreenMode = UnityEngine.FullScreenMode;

namespace Wild.Unity {
public class GenericWindowManager : MonoBehaviour, IWindowManager {
	Resolution monitorResolution;
	Vector2Int savedResolution;
	bool expectedFullscreen;

	FullScreenMode trackedFullScreenMode;
	FullScreenMode mode = FullScreenMode.FullScreenWindow;

	public event Action<bool> OnToggleFullScreen;

	public bool FullScreen {
		// The player can toggle full screen mode without calling this function.
		// For example, note that pressing alt + enter triggers full screen mode.
		// We can't intercept that behaviour, so instead we'll check for it in Update
		// and send our callback.

		// Note that code outside this component can track the game window size
		// with a straightforward `Screen.width`
		get => Screen.fullScreen;
		set {
			expectedFullscreen = value;
			var v = GetResolution(value);

			Screen.SetResolution(v.x, v.y, value ? mode : FullScreenMode.Windowed);
		}
	}

	public FullScreenMode Mode {
		// We can also not detect changes in full screen mode.
		// Updated in Update, and when toggling fullScreen from false to true.
		get => Screen.fullScreenMode;
		set {
			// Windowed leaves mode untouched, so the previous full-screen mode is reused next
			// time.
			if (value != FullScreenMode.Windowed) {
				mode = value;
				FullScreen = true;
			} else {
				FullScreen = false;
			}
		}
	}

	void Start() {
		trackedFullScreenMode = Screen.fullScreenMode;
		monitorResolution = Screen.currentResolution;
		expectedFullscreen = Screen.fullScreen;
		if (!expectedFullscreen) {
			savedResolution = new Vector2Int(Screen.width, Screen.height);
		}
	}
	
	void Update() {
		var fsmode = Screen.fullScreenMode;
		if (trackedFullScreenMode != fsmode) {
			trackedFullScreenMode = fsmode;
			bool fs = fsmode != FullScreenMode.Windowed;

			OnToggleFullScreen?.Invoke(fs);
			// A change made outside FullScreen, such as alt + enter, is reapplied here to use the
			// saved or monitor resolution.
			if (fs != expectedFullscreen) {
				FullScreen = fs;
			}
		}

		// Sizes are recorded only while windowed, so a full-screen frame never overwrites the size
		// to restore.
		if (trackedFullScreenMode == FullScreenMode.Windowed) {
			monitorResolution = Screen.currentResolution;
			savedResolution = new Vector2Int(Screen.width, Screen.height);
		}
	}

	Vector2Int GetResolution(bool fullScreen) {
		if (fullScreen) {
			return new Vector2Int(monitorResolution.width, monitorResolution.height);
		} else {
			// Zero means no windowed size was recorded, e.g. after starting full screen; default
			// to four fifths of the monitor, so 1920x1080 gives 1536x864.
			if (savedResolution.x == 0) savedResolution.x = monitorResolution.width * 4/5;
			if (savedResolution.y == 0) savedResolution.y = monitorResolution.height * 4/5;
			return savedResolution;
		}
	}
}

public static class WindowManagerFactory {
	public static IWindowManager AddComponent(GameObject gameObject) {
		return gameObject.AddComponent<GenericWindowManager>();
	}
}
}
