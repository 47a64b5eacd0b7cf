/*
 * Lets callers read and set the window's fullscreen state and mode.
 */
using System;
using FullScreenMode = UnityEngine.FullScreenMode;

namespace Wild.Unity {
public interface IWindowManager {
	FullScreenMode Mode { get; set; }
	bool FullScreen { get; set; }
	/// <summary>
	/// Raised with true for any non-windowed mode.
	/// </summary>
	event Action<bool> OnToggleFullScreen;
}
}
