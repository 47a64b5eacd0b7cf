using UnityEngine;

using Port.Msg;

namespace Wild {
	public class AxisConstraints : WildspaceComponent {
		bool _constraintsOn;

		public bool constraintsOn {
			get {
				return this._constraintsOn;
			}
		}

		public void SetConstraintsOn(bool value) {
			this._constraintsOn = value;
		}

		void OnEnable() {
			port.msg.Add<bool>( "ws_AxisToggle", this.OnToggle );
		}

		void OnDestroy() {
			port.msg.Remove<bool>( "ws_AxisToggle", this.OnToggle );
		}

		void OnToggle( bool on ) {
			this._constraintsOn = on;
		}

		// Takes a startPos and newPos and snaps one axis of the delta to align to startPos
		public bool Snap( Vector3 startPos, Quaternion startRot, ref Vector3 newPos ) {
			// When off, newPos is left unchanged and false tells the caller that no snap happened.
			if ( !this._constraintsOn ) { return false; }

			// Remove the rotation so the locking follows the rotation of the object it's contorling
			newPos = Quaternion.Inverse( startRot ) * ( newPos - startPos );

			// Axis locking
			var lockedPos = Vector3.zero;
			// Strict comparisons break ties away from x: a local delta of (2,0,2) keeps z, and
			// (1,1,1) keeps y. A zero delta snaps back to startPos.
			if ( Mathf.Abs( newPos.x ) > Mathf.Abs( newPos.z ) ) {
				if ( Mathf.Abs( newPos.x ) > Mathf.Abs( newPos.y ) ) {
					lockedPos.x = newPos.x;
				} else {
					lockedPos.y = newPos.y;
				}
			} else {
				if ( Mathf.Abs( newPos.z ) > Mathf.Abs( newPos.y ) ) {
					lockedPos.z = newPos.z;
				} else {
					lockedPos.y = newPos.y;
				}
			}

			// Add a rotation so it tracks with the object again
			newPos = startRot * lockedPos + startPos;

			return true;
		}
	}
}
