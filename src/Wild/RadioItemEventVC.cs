/*
 * Radio item that reports its selected state through a serialized BoolEvent, and raises
 * WantsSelection with its index on ControllerSelect.
 */
using System;
using UnityEngine;

namespace Wild
{
	internal class RadioItemEventVC : RadioButtonWidgetVC
	{
		[SerializeField]
		BoolEvent radioGroupValueChange;
		/// <summary>
		/// Until Index is set, ControllerSelect reports UInt32.MaxValue.
		/// </summary>
		uint index = UInt32.MaxValue;

		public override uint Index { set { index = value; } }
		public override event Action<uint> WantsSelection;
		public override bool Selected {
			set {
				radioGroupValueChange.Invoke(value);
			}
		}
		public void ControllerSelect() {
			WantsSelection?.Invoke(index);
		}
	}
}
