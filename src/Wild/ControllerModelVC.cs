/*
 * Holds a controller model's visual axis parts and tooltip anchor sites. UpdateData copies
 * trackpad, trigger and grip values from a ControllerModelSerializer into whichever axis parts are
 * assigned. Init should run first so the parts can capture their rest state.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Wild
{
	public class ControllerModelVC : DeviceModelVC
	{
		public Axis2VC primaryAxis;
		public Axis1VC primaryTrigger;
		public Axis1VC gripAxis;
		public Transform primaryAxisUI, joystickIconTransform;
		public Wild.VR.TrackpadMode primaryAxisUIMode;

		public Transform virtualMenuTransform;
		public Transform librarySwitchTransform, tooltipVideoSwitchTransform;
		public Transform offhandUITransform;
		public Transform clockTransform;

		public enum TooltipButton
		{
			Unknown,
			Trigger,
			GripInner,
			LibraryButton,
			WristTurn
		}
		[System.Serializable]
		public struct TooltipSite
		{
			public Vector2 pivot;
			public TooltipButton button;
			public Transform transform;
			public Transform target;
		}

		[SerializeField]
		[FormerlySerializedAs("_tooltipSites")]
		private TooltipSite[] tooltipSites;

		public override void Init()
		{
			primaryAxis?.Init();
			primaryTrigger?.Init();
			gripAxis?.Init();
		}

		public override void UpdateData(DeviceModelSerializer modelSerializer)
		{
			// Any other serializer type is ignored, and each axis part is optional.
			var serializer = modelSerializer as ControllerModelSerializer;
			if (serializer != null)
			{
				if (primaryAxis)
				{
					var axis = serializer.trackpadAxis;
					// If I'm a left hand, flip my input on X
					axis.x *= Mathf.Sign(transform.localScale.x);
					primaryAxis.axis = axis;
				}
				if (primaryTrigger)
				{
					primaryTrigger.axis = serializer.triggerAxis;
				}
				if (gripAxis)
				{
					gripAxis.axis = serializer.gripAxis;
				}
			}
		}

		/// <summary>
		/// Returns the first site whose button matches, so later duplicates are never found. When
		/// nothing matches, site is default and its transforms are null.
		/// </summary>
		public bool TryGetTooltipSite(TooltipButton button, out TooltipSite site)
		{
			for (var i = 0; i < tooltipSites.Length; i++)
			{
				if (tooltipSites[i].button == button)
				{
					site = tooltipSites[i];
					return true;
				}
			}
			site = default(TooltipSite);
			return false;
		}
	}
}
