/*
 * Slider knob whose value is its local x within the parent, kept between 0 and 1; while held and
 * on release it jumps to the cursor's x measured in parent space. A null facetId means it adds no
 * focus and gives no rumble on ray enter.
 */
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// A slider button whose knob follows the cursor along its parent's x axis, clamped between 0 and 1.
    /// </summary>
    public class SliderButton : Buttonable {

        protected float delta;

        protected override string facetId { get { return null; } }

        void Awake() {
            delta = Mathf.Clamp( transform.localPosition.x, 0f, 1f );
        }

        public override void OnGrabHold(CursorController cursor) {
            base.OnGrabHold(cursor);
            UpdateSliderPos(cursor);
        }

        public override void OnGrabUp(CursorController cursor) {
            base.OnGrabUp(cursor);
            UpdateSliderPos(cursor);
        }

        /// <summary>
        /// A cursor at parent-space x 1.4 puts the knob and delta at 1, and one at -0.2 puts both
        /// at 0; y and z stay unchanged.
        /// </summary>
        void UpdateSliderPos(CursorController cursor) {
            Vector3 cursorPos = transform.parent.InverseTransformPoint(cursor.transform.position);
            delta = Mathf.Clamp(cursorPos.x, 0, 1);
            Vector3 trans = transform.localPosition;
            trans.x = delta;
            transform.localPosition = trans;
        }
    }
}
