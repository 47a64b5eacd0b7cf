namespace Wild
{
    using UnityEngine;

    public class TriggerModelVC : Axis1VC
    {
        /// <summary>
        /// The axis around which the trigger moves.
        /// </summary>
        public Vector3 rotationAxis;

        /// <summary>
        /// The angle limit of the trigger.
        /// </summary>
        [SerializeField]
        public float angleLimit;

        private Quaternion restRot;
        private float _axis;

        public override float axis
        {
            get => _axis;
            set
            {
                _axis = value;
                // Value 0.5 with angleLimit 20 turns 10 degrees from rest about rotationAxis.
                transform.localRotation = restRot * Quaternion.AngleAxis(angleLimit * value, rotationAxis);
            }
        }

        public override void Init()
        {
            // Rest rotation is captured once; axis changes are applied relative to it.
            this.restRot = this.transform.localRotation;
        }
    }
}
