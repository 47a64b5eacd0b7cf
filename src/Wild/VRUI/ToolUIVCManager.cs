//using Pose = Port.Pose;

namespace Wild.VRUI {
    /// <summary>
    /// Updates the layout and button icons of tool UIs based on tool state data.
    /// Not a MonoBehavior.
    /// </summary>
    public class ToolUIVCManager {
        /// <summary>
        /// Creates a <see cref="ToolUIVCManager"/>.
        /// </summary>
        /// <param name="mode">The tool's trackpad mode, important for the layout topology of the buttons</param>
        /// <param name="maxLayerCount">The maximum number of tool overlays/layers that can be updated. </param>
        public static ToolUIVCManager Create(VR.TrackpadMode mode, int maxLayerCount) {
            return new ToolUIVCManager(mode, maxLayerCount);
        }

        /// <summary>
        /// Picks the mode's static tables: how many physical buttons each logical count needs,
        /// which layout that physical count uses, and which region each logical button maps to.
        /// Icon info starts as Empty for all four slots, and any other mode throws.
        /// </summary>
        private ToolUIVCManager(VR.TrackpadMode mode, int layerCount) {
            toolUIVCs = new ToolUI2VC[layerCount];

            buttonIconInfo = new ToolUI2VC.IconInfoPacked[MAX_BUTTON_COUNT];
            logicalButtons = new ToolUIButtonVC[MAX_BUTTON_COUNT];
            for (var index = 0; index < MAX_BUTTON_COUNT; ++index) {
                buttonIconInfo[index] = ToolUI2VC.IconInfoPacked.Empty;
            }

            switch (mode) {
                case VR.TrackpadMode.Trackpad:
                    logicalToPhysicalButtonCount = trackpadLogicalToPhysicalButtonCount;
                    logicalToPhysicalButtonMaps = trackpadLogicalToPhysicalButtonMaps;
                    physicalButtonsIndexMap = trackpadPhysicalButtonsIndexMap;
                    break;
                case VR.TrackpadMode.Joystick:
                    logicalToPhysicalButtonCount = joystickLocigalToPhysicalButtonCount;
                    logicalToPhysicalButtonMaps = joystickLogicalToPhysicalButtonMaps;
                    physicalButtonsIndexMap = joystickPhysicalButtonsIndexMap;
                    break;
                default:
                    throw new System.NotImplementedException("Unhandled trackpad mode: " + mode);
            }
        }

        /// <summary>
        /// Registers a tool UI overlay/layer with the ToolUIVCManager.
        /// </summary>
        /// <param name="layer">Layer index of the overlay</param>
        /// <param name="vc">The tool UI overlay view controller</param>
        /// <exception cref="System.InvalidOperationException">Thrown when the given layer is invalid or the tool UI
        /// layout at layer 0 isn't valid.</exception>
        public void RegisterToolUIVC(int layer, ToolUI2VC vc) {
            // Each layer holds one view controller at a time. Layer 0 also supplies the button
            // layouts that UpdateLogicalButtons picks from, so it must have at least one. A layer
            // outside the array throws IndexOutOfRangeException.
            if(null != toolUIVCs[layer]) {
                throw new System.InvalidOperationException("ToolUIVC layer already registered at " + layer);
            }
            if(0 == layer) {
                if(null == vc.ButtonLayouts || vc.ButtonLayouts.Length == 0) {
                    throw new System.InvalidOperationException("ToolUIVC layer 0 must contain base buttons");
                }
                buttonSets = vc.ButtonLayouts;
            }
            toolUIVCs[layer] = vc;
            // Icons already assigned to this layer are looked up again now that its view
            // controller exists.
            RefreshIcons(layer);
        }

        /// <summary>
        /// Unregisters a tool UI overlay/layer from the ToolUIVCManager.
        /// </summary>
        /// <param name="layer">Layer index of the overlay</param>
        /// <param name="vc">The tool UI overlay view controller</param>
        /// <exception cref="System.InvalidOperationException">Thrown when the given layer is invalid or isn't used by
        /// the given ToolUI2VC</exception>
        public void UnregisterToolUIVC(int layer, ToolUI2VC vc) {
            // Passing a different controller than the one registered throws and leaves the layer
            // unchanged.
            if(toolUIVCs[layer] != vc) {
                throw new System.InvalidOperationException("ToolUI2VC layer was not registered at " + layer);
            }
            toolUIVCs[layer] = null;
            ClearIcons(layer);
        }

        /// <summary>
        /// Only buttons whose stored icon info points at this layer are touched; buttons backed by
        /// other layers keep their icons.
        /// </summary>
        private void RefreshIcons(int layer) {
            for(var btn = 0; btn < logicalButtonCount; ++btn) {
                if(buttonIconInfo[btn].Layer == layer) {
                    logicalButtons[btn].Icon = LookupIcon(logicalButtonCount, btn, buttonIconInfo[btn]);
                }
            }
        }

        private void ClearIcons(int layer) {
            for(var btn = 0; btn < logicalButtonCount; ++btn) {
                if(buttonIconInfo[btn].Layer == layer) {
                    logicalButtons[btn].Icon = null;
                }
            }
        }

        private IToolUIButtonIconVC LookupIcon(int logicalButtonCount, int logicalButtonIndex, ToolUI2VC.IconInfoPacked iconInfo) {
            // Resolves packed icon info in order. Empty info, an unregistered or out-of-range
            // layer, or an out-of-range overlay each give null. An overlay whose icon count
            // differs from the logical button count logs an error and gives null. Otherwise the
            // result is the icon at the button's index.
            if(ToolUI2VC.IconInfoPacked.Empty == iconInfo) {
                return null;
            }
            var layer = iconInfo.Layer;
            ToolUI2VC vc = (layer >= 0 && layer < toolUIVCs.Length) ? toolUIVCs[layer] : null;
            if(null == vc) {
                return null;
            }
            var overlay = iconInfo.Overlay;
            var overlays = vc.Overlays;
            ToolUIModeVC modeUI = (overlay >= 0 && overlay < overlays.Length) ? overlays[overlay] : null;
            if(modeUI == null) {
                return null;
            }
            if(modeUI.icons.Length != logicalButtonCount) {
                UnityEngine.Debug.LogError(string.Format("ToolUI overlay mismatch.  Expected {0} icons, found {1}", logicalButtonCount, modeUI.icons.Length));
                return null;
            }
            return modeUI.icons[logicalButtonIndex];
        }

        private void UpdateLogicalButtons(int packedState, System.Collections.Generic.IReadOnlyList<int> packedLogicalIconInfo) {
            // Repopulate logical buttons if the count has changed from the last frame:
            var newLogicalButtonCount = packedLogicalIconInfo.Count;
            // Counts 0 to 4 are accepted, bounded by the length of the count table; a longer list
            // logs a warning and the frame is skipped.
            if(newLogicalButtonCount < 0 || newLogicalButtonCount >= logicalToPhysicalButtonCount.Length) {
                UnityEngine.Debug.LogWarning("Unhandled logical button count: " + newLogicalButtonCount);
                return;
            }

            ToolUIButtonVCSet oldLayout = activeButtonSet;
            // The layout is rebuilt only when the count changes. Old icon info is reset to Empty,
            // so any non-empty icon is looked up again below, and the old layout is hidden with
            // its icons removed.
            if(logicalButtonCount != newLogicalButtonCount) {
                // Reset the previous layout's buttons
                for (int i = 0; i < logicalButtonCount; ++i) {
                    buttonIconInfo[i] = ToolUI2VC.IconInfoPacked.Empty;
                }
                if(oldLayout != null) {
                    foreach(var btn in oldLayout.Buttons) {
                        btn.Icon = null;
                    }
                    oldLayout.Visible = false;
                    oldLayout.TooltipsVisible = false;
                }

                // Set up button layout and button mapping
                var newPhysicalCount = logicalToPhysicalButtonCount[newLogicalButtonCount];
                // A count of 0 needs no physical buttons, so no layout is active.
                if(0 == newPhysicalCount) {
                    activeButtonSet = null;
                    logicalButtonCount = newLogicalButtonCount;
                    return;
                }

                // Trackpad example: 3 logical buttons need 4 physical ones, so buttonSets[2] is
                // used, with the logical buttons on regions 0, 1 and 2. Joystick example: 2
                // logical buttons use the four-button layout buttonSets[0], on regions 0 and 2.
                var newPhysicalIndex = physicalButtonsIndexMap[newPhysicalCount];
                var newLayout = buttonSets[newPhysicalIndex];
                // The new layout takes the stored visibility, since the setters below only reach
                // the layout that is active when they are called.
                newLayout.Visible = visible;
                newLayout.TooltipsVisible = tooltipsVisible;
                activeButtonSet = newLayout;

                logicalButtonCount = newLogicalButtonCount;
                var logicalMap = logicalToPhysicalButtonMaps[newLogicalButtonCount];
                var regionVCs = newLayout.Buttons;
                for(var i = 0; i < logicalMap.Length; ++i) {
                    logicalButtons[i] = regionVCs[logicalMap[i]];
                }
            }

            var state = (ToolUI2PackedState)packedState;
            var hoverIndex = state.highlightIndex;
            // Icons are looked up only when a button's packed info differs from the last applied
            // info. Focus, selection and enabled state are set on every call from the packed
            // state.
            for(var btn = 0; btn < packedLogicalIconInfo.Count; ++btn) {
                ToolUIButtonVC control = logicalButtons[btn];
                ToolUI2VC.IconInfoPacked iconInfo = (ToolUI2VC.IconInfoPacked)packedLogicalIconInfo[btn];
                if(iconInfo != buttonIconInfo[btn]) {
                    buttonIconInfo[btn] = iconInfo;
                    control.Icon = LookupIcon(newLogicalButtonCount, btn, iconInfo);
                }
                control.hasFocus = btn == hoverIndex;
                control.isSelected = state.GetSelected(btn);
                control.isEnabled = !state.GetDisabled(btn);
            }
        }

        /// <summary>
        /// Updates the tool UI
        /// </summary>
        /// <param name="serializer">VR tool UI serializer state</param>
        public void UpdateData(Port.ISerializer serializer) {
            if(serializer is VRToolUIButtonsSerializer vrButtons) {
                UpdateLogicalButtons(vrButtons.packedState, vrButtons.actionIds);
            }
        }

        /// <summary>
        /// Sets the visibility of the tool UI
        /// </summary>
        public bool Visible {
            set {
                // Repeated values are ignored. The value is stored so that the next layout chosen
                // in UpdateLogicalButtons also gets it.
                if(value == visible) return;
                visible = value;
                if(activeButtonSet) {
                    activeButtonSet.Visible = value;
                }
            }
        }

        public bool TooltipsVisible {
            set {
                if(value == tooltipsVisible) return;
                tooltipsVisible = value;
                if(activeButtonSet) {
                    activeButtonSet.TooltipsVisible = value;
                }
            }
        }

        /// <summary>
        /// Upper bound on logical buttons; it sizes the icon-info and logical-button arrays.
        /// </summary>
        const int MAX_BUTTON_COUNT = 4;

        private readonly ToolUI2VC[] toolUIVCs;
        readonly int[] physicalButtonsIndexMap;
        readonly int[] logicalToPhysicalButtonCount;
        readonly int[][] logicalToPhysicalButtonMaps;
        /// <summary>
        /// logicalButtons[i] is the region view controller that logical button i currently drives;
        /// only the first logicalButtonCount entries are in use.
        /// </summary>
        readonly ToolUIButtonVC[] logicalButtons;
        /// <summary>
        /// Icon info last applied to each logical button, compared against incoming data to skip
        /// unchanged lookups.
        /// </summary>
        ToolUI2VC.IconInfoPacked[] buttonIconInfo;
        ToolUIButtonVCSet[] buttonSets;

        // Visibility state
        bool visible;
        bool tooltipsVisible;

        int logicalButtonCount;
        ToolUIButtonVCSet activeButtonSet;

        /// <summary>
        /// Indexed by physical button count, giving the index into buttonSets. The -1 sits at count
        /// 0, which is never looked up because a count of 0 returns early.
        /// </summary>
        static int[] trackpadPhysicalButtonsIndexMap = new int[] { -1, 0, 1, 2, 2 };
        /// <summary>
        /// Indexed by logical button count, giving the physical button count of the layout to use.
        /// </summary>
        static int[] trackpadLogicalToPhysicalButtonCount = new int[] { 0, 1, 2, 4, 4 };
        /// <summary>
        /// Indexed by logical button count; entry i lists, for each logical button, its region
        /// index in the chosen layout.
        /// </summary>
        static int[][] trackpadLogicalToPhysicalButtonMaps = new int[][] {
            null,
            new int[] { 0 },
            new int[] { 0, 1 },
            new int[] { 0, 1, 2 },
            new int[] { 0, 1, 2, 3 },
        };

        /// <summary>
        /// The joystick uses the first layout, with four physical buttons, for any non-zero count.
        /// </summary>
        static int[] joystickPhysicalButtonsIndexMap = new int[] { -1, 0, 0, 0, 0 };
        static int[] joystickLocigalToPhysicalButtonCount = new int[] { 0, 4, 4, 4, 4 };
        static int[][] joystickLogicalToPhysicalButtonMaps = new int[][] {
            null,
            new int[] { 0 },
            new int[] { 0, 2 },
            new int[] { 0, 1, 2 },
            new int[] { 0, 1, 2, 3 },
        };
    }

    sealed class TrackpadUIBuilder : ToolUIBuilder {
    }
}
