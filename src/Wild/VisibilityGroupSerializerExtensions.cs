/*
 * Named get and set helpers over the packedState integer of VisibilityGroupSerializer, using the
 * PackedFlags bits that VRUIVisibilityGroup.ApplyPackedFlags reads back. Setting ORs the bits in,
 * and clearing ANDs with their complement: packedState 9 with SetExpanded(false) becomes 9 & ~1 =
 * 8. Each named helper covers one flag and passes it to the shared SetPackedFlags and
 * GetPackedFlags.
 */
using Port;
using UnityEngine;

namespace Wild {
	public static class VisibilityGroupSerializerExtensions {
		public static void SetPackedFlags(this VisibilityGroupSerializer data, VRUIVisibilityGroup.PackedFlags flags, bool set) {
			if (set) {
				// Setting with None (0) leaves packedState unchanged.
				data.packedState |= (int) flags;
			} else {
				data.packedState &= ~(int) flags;
			}
		}

		public static bool GetPackedFlags(this VisibilityGroupSerializer data, VRUIVisibilityGroup.PackedFlags flags) {
			// True if any bit of the mask is set, unlike Enum.HasFlag which needs all of them:
			// with packedState 8, Visible | Expanded gives true; None always gives false.
			return ((data.packedState & (int)flags) != 0);
		}

		public static bool GetVisible(this VisibilityGroupSerializer data) {
			return data.GetPackedFlags(VRUIVisibilityGroup.PackedFlags.Visible);
		}

		public static void SetVisible(this VisibilityGroupSerializer data, bool val) {
			data.SetPackedFlags(VRUIVisibilityGroup.PackedFlags.Visible, val);
		}


		public static bool GetVisButtonHighlight(this VisibilityGroupSerializer data) {
			return data.GetPackedFlags(VRUIVisibilityGroup.PackedFlags.VisButtonHighlight);
		}

		public static void SetVisButtonHighlight(this VisibilityGroupSerializer data, bool val) {
			data.SetPackedFlags(VRUIVisibilityGroup.PackedFlags.VisButtonHighlight, val);
		}



		public static bool GetExpanded(this VisibilityGroupSerializer data) {
			return data.GetPackedFlags(VRUIVisibilityGroup.PackedFlags.Expanded);
		}

		public static void SetExpanded(this VisibilityGroupSerializer data, bool val) {
			data.SetPackedFlags(VRUIVisibilityGroup.PackedFlags.Expanded, val);
		}


		public static bool GetExpandButtonHighlight(this VisibilityGroupSerializer data) {
			return data.GetPackedFlags(VRUIVisibilityGroup.PackedFlags.ExpandButtonHighlight);
		}

		public static void SetExpandButtonHighlight(this VisibilityGroupSerializer data, bool val) {
			data.SetPackedFlags(VRUIVisibilityGroup.PackedFlags.ExpandButtonHighlight, val);
		}

		/// <summary>
		/// HasRows is the same bit, so this also marks the group as having rows.
		/// </summary>
		public static void SetExpandEnabled(this VisibilityGroupSerializer data, bool val) {
			data.SetPackedFlags(VRUIVisibilityGroup.PackedFlags.ExpandButtonEnabled, val);
		}


		public static void SetHeaderHighlight(this VisibilityGroupSerializer data, bool val) {
			data.SetPackedFlags(VRUIVisibilityGroup.PackedFlags.HeaderHighlight, val);
		}
	}
}
