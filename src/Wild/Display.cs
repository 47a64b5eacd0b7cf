using System;
using UnityEngine;

namespace Wild
{
	// Display is defined in core for other components to be agnostic
	// about whether they are being rendered to internally or externally.
	// This makes it easier to build multiple scenes from one codebase
	// And otherwise deals with the meaning of "internal" unambiguously.
	// - Scripts/General/InternalDisplay - backend implementation of display, rendering to world
	// - Drive debug rendering view in DesktopTool

	public class Display : IClient
	{
		public event Action<bool> OnActiveStateChanged;

		private bool enabled = false;
		public bool Enabled {
			get { return enabled; }
			set {
				// Only a real change raises OnActiveStateChanged, so assigning the current value
				// again fires nothing.
				if (value != enabled) {
					enabled = value;
					OnActiveStateChanged?.Invoke(value);
				}
			}
		}

		/// <summary>
		/// Read-only view of the same flag as Enabled.
		/// </summary>
		public bool Active { get { return enabled; } }
	}
}
