/*
 * Tilts the stick from its rest rotation by an angle that grows with the axis magnitude, up to
 * angleLimit.
 */
using UnityEngine;
namespace Wild
{
	public class JoystickModelVC : Axis2VC
	{
		public float angleLimit;

		private Vector2 _axis;
		public override Vector2 axis
		{
			get
			{
				return _axis;
			}
			set
			{
				_axis = value;
				transform.localRotation = restRot * JoystickRotation(value);
			}
		}
		private Quaternion restRot;

		private Quaternion JoystickRotation(Vector2 axis)
		{
			float magSq = axis.magnitude;
			Vector3 right = new Vector3(-axis.y, Mathf.Sqrt(Mathf.Max(1.0f - magSq * magSq, 0.0f)), axis.x);

			// With magnitude 0.5 and angleLimit 20, the tilt is 10 degrees. An axis of (0,0) gives
			// identity, which leaves restRot.
			return Quaternion.AngleAxis(axis.magnitude * angleLimit, right);
		}

		public override void Init()
		{
			restRot = transform.localRotation;
		}
	}
}
