namespace Wild
{
    using UnityEngine;

    public class TouchpointModelVC : Axis2VC
    {
        /// <summary>
        /// The renderer, if we want to hide it when no touch.
        /// </summary>
        public Renderer renderer;

        /// <summary>
        /// The position of the <c>x=1, y=0</c> position.
        /// Should match with the <c>TrackpadAxis.ToolTouchpad</c>.
        /// </summary>
        public Vector3 xAxis;

        /// <summary>
        /// The position of the <c>x=0, y=1</c> position.
        /// Should match with the <c>TrackpadAxis.ToolTouchpad</c>.
        /// </summary>
        public Vector3 yAxis;

        /// <summary>
        /// If we want a dead zone when not touching the trackpad..
        /// </summary>
        public float deadZone;

        private Vector2 _axis;
        private Vector3 origin;

        public override Vector2 axis
        {
            get => this._axis;
            set
            {
                this._axis = value;
                // Axis (0.5, -1) puts the point at origin + 0.5 * xAxis - yAxis.
                this.transform.localPosition = this.origin + (value.x * this.xAxis) + (value.y * this.yAxis);

                if (this.renderer)
                {
                    // Squared lengths are compared; with deadZone 0.1 the renderer hides while the
                    // axis length is 0.1 or less.
                    this.renderer.enabled = this._axis.sqrMagnitude > this.deadZone * this.deadZone;
                }
            }
        }

        public override void Init()
        {
            // The rest position must be captured before axis is first set, since every position is
            // an offset from it.
            this.origin = this.transform.localPosition;
            this.axis = Vector2.zero;
        }
    }
}
