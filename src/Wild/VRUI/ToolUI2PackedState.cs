/*
 * Packs a tool UI's highlight index, plus selected and disabled flags for up to four buttons, into
 * one unsigned integer that converts to and from int.
 */
using UnityEngine;

namespace Wild.VRUI {
	// Interim struct for migrating old ToolUI2VCState asset references
	public struct ToolUI2PackedState {
		/// <summary>
		/// Bits 0 to 3 hold the highlight index, 4 to 7 the selected flags and 8 to 11 the disabled
		/// flags; only the constructor and the int cast reach higher bits.
		/// </summary>
		const int HIGHLIGHT_SHIFT = 0;
		const int HIGHLIGHT_BITS  = 4;
		const uint HIGHLIGHT_MASK = 0xF;
		
		const int SELECTED_SHIFT = HIGHLIGHT_SHIFT + HIGHLIGHT_BITS;
		const int SELECTED_BITS  = 4;
		const uint SELECTED_MASK = 0xF0;
		
		const int DISABLED_SHIFT = SELECTED_SHIFT + SELECTED_BITS;
		const int DISABLED_BITS  = 4;
		const uint DISABLED_MASK = 0xF00;

		public const int MODE_INVALID = -1;
		public const int HIGHLIGHT_OFF = -1;
		

		uint packedVal;

		public ToolUI2PackedState(uint packedVal = 0) {
			this.packedVal = packedVal;
		}

		/// <summary>
		/// Stored offset by one, so a zero field reads as HIGHLIGHT_OFF. Value 2 stores 3, while 15
		/// wraps to 0 and reads back as -1, so the usable range is -1 to 14.
		/// </summary>
		public int highlightIndex {
			get { return (int)(packedVal & HIGHLIGHT_MASK) - 1; }
			set { packedVal = (packedVal & ~HIGHLIGHT_MASK) | ((uint)(value + 1) & HIGHLIGHT_MASK); }
		}

		public void SetSelected(int index, bool set) {
			// Indexes 0 to 3 map to bits 4 to 7. Index 4 shifts to bit 8, which the mask drops, so
			// that call changes nothing.
			var flag = (1u << (index + SELECTED_SHIFT)) & SELECTED_MASK;
			if (set) { packedVal |= flag; }
			else     { packedVal &= ~flag; }
		}

		public bool GetSelected(int index) {
			var flag = (1u << (index + SELECTED_SHIFT)) & SELECTED_MASK;
			return (packedVal & flag) != 0;
		}

		public void SetDisabled(int index, bool set) {
			var flag = (1u << (index + DISABLED_SHIFT)) & DISABLED_MASK;
			if (set) { packedVal |= flag; }
			else     { packedVal &= ~flag; }
		}

		public bool GetDisabled(int index) {
			var flag = (1u << (index + DISABLED_SHIFT)) & DISABLED_MASK;
			return (packedVal & flag) != 0;
		}

		public static implicit operator int(ToolUI2PackedState s) { return (int)s.packedVal; }
		public static explicit operator ToolUI2PackedState(int i) { return new ToolUI2PackedState() { packedVal = (uint)i }; }
	}
}
