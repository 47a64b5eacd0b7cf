/*
 * Shows a pointer cursor whose transform can be moved under another parent, positioned in that
 * parent's space and oriented from an encoded normal. The normal vector also carries scale as its
 * length, and a zero vector hides the cursor. The cursor object is active only while it is marked
 * visible and this component is enabled, and it is destroyed explicitly along with this component.
 */
using UnityEngine;
using System;

namespace Wild
{
    class PointerCursorView : MonoBehaviour
    {
        [SerializeField]
        private Transform cursorTransform;
        [SerializeField]
        private float cursorScale = 1;
        private bool cursorVisible;

        bool CursorVisible
        {
            set
            {
                // Visibility is reapplied only on change, combined with the component's current
                // enabled state.
                if (cursorVisible != value) {
                    cursorVisible = value;
                    UpdateVisibility(enabled);
                }
            }
        }

        public Transform CursorParent
        {
            // Passing false for worldPositionStays keeps the cursor's local pose, so Position is
            // read in the new parent's space.
            set { cursorTransform.SetParent(value, false); }
        }

        public Vector3 Position
        {
            set { cursorTransform.localPosition = value; }
        }

        public Vector3 EncodedNormal
        {
            set
            {
                // Zero means no cursor; returning here also keeps Decode from dividing by a zero
                // length.
                if (value == Vector3.zero) {
                    CursorVisible = false;
                    return;
                }
                CursorVisible = true;
                // Example: encoded (0, 0, 2) gives scale 2 and normal (0, 0, 1); with the
                // serialized cursorScale of 1, the cursor is scaled 2 on each axis.
                DecodeCursorNormal(value, out float cursorScale, out Vector3 normal);
                cursorScale *= this.cursorScale;
                // The cursor's forward axis points against the normal, into the surface.
                cursorTransform.localRotation = Quaternion.LookRotation(-normal);
                cursorTransform.localScale = new Vector3(cursorScale, cursorScale, cursorScale);
            }
        }

        void Start()
        {
            UpdateVisibility(enabled);
        }

        void OnEnable()
        {
            UpdateVisibility(true);
        }

        void OnDisable()
        {
            UpdateVisibility(false);
        }

        void OnDestroy()
        {
            // Once CursorParent has moved it elsewhere, the cursor is no longer a child of this
            // object, so it is destroyed here.
            UnityEngine.Object.Destroy(cursorTransform.gameObject);
        }

        private void UpdateVisibility(bool behaviorEnabled)
        {
            // Both flags must hold; on bools, & is a plain logical AND.
            cursorTransform.gameObject.SetActive(cursorVisible & behaviorEnabled);
        }

        /// <summary>
        /// Packs scale as the vector's length; Decode reverses this for any positive scale, while a
        /// zero scale encodes to the zero vector that hides the cursor.
        /// </summary>
        public static Vector3 EncodeCursorNormal(float scale, Vector3 normal)
        {
            return scale * normal;
        }

        public static void DecodeCursorNormal(Vector3 encoded, out float scale, out Vector3 normal)
        {
            scale = encoded.magnitude;
            normal = encoded / scale;
        }
    }
}
