/*
 * Restarts the attached Cloth whenever the object's world scale changes or the component is
 * enabled, by switching the Cloth off and straight back on.
 */
using UnityEngine;

namespace Wild
{

    public class CapeVC : VCComponent
    {
        private Vector3 lastScale = Vector3.one;
        public Cloth cloth;

        private void Update()
        {
            if (lastScale != transform.lossyScale)
            {
                lastScale = transform.lossyScale;
                Reset();
            }
        }

        private void OnEnable()
        {
            Reset();
        }

        private void Reset()
        {
            cloth.enabled = false;
            cloth.enabled = true;
        }
        
    }
}
