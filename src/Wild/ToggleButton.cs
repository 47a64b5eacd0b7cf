/*
 * Button whose action flips its on flag, which starts false, each time it fires; it sets no focus
 * id.
 */
using UnityEngine;

namespace Wild {
    public class ToggleButton : Buttonable {

        protected bool on;

        public bool startOn = false;
        protected override string facetId { get { return null; } }

        // toggle states
        protected override void CallToAction() {
            base.CallToAction();
            on = !on;
        }
    }
}
