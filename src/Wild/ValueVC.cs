/*
 * Shows a value as text and sizes its collider to that text. The value is resolved from the
 * "source" ref's "uri" in content updates; its OnChanged event keeps the text current, with "##"
 * shown while there is no value.
 */
using System;
using Port;
using TMPro;
using Wild.Utils;
using UnityEngine;

namespace Wild
{
    public class ValueVC : SpaceObjectVC
    {
        public BoxCollider collider;
        public TextMeshPro text;

        private IValue _value;

        public override SpaceObject.Type contentType => SpaceObject.Type.VALUE;

        public override Port.Content3d content
        {
            get; protected set;
        }

        /// <summary>
        /// Moves the OnChanged subscription from the old value to the new one and refreshes once;
        /// assigning the same instance does nothing.
        /// </summary>
        private IValue Value
        {
            get => _value;
            set
            {
                if (_value != value)
                {
                    if (_value != null) _value.OnChanged -= Value_OnChanged;
                    _value = value;
                    if (value != null) value.OnChanged += Value_OnChanged;
                    Value_OnChanged();
                }
            }
        }

        public override Bounds GetBounds()
        {
            return collider.bounds;
        }

        protected override Bounds ComputeLocalBounds()
        {
            return new Bounds(collider.center, collider.size);
        }

        public override void Init(SpaceVC space, Port.Content3d content, Port.Content3dUpdate update, Port.Content3d link3d, InitParams initParams = null)
        {
            base.Init(space, content, update, link3d, initParams);
            // Shows the placeholder and sizes the collider when no value has been resolved yet.
            if (_value == null) Value_OnChanged();
        }

        protected override void OnDestroy()
        {
            // Unsubscribing keeps the value from calling into a destroyed view.
            if (_value != null) {
                _value.OnChanged -= Value_OnChanged;
                _value = null;
            }
            base.OnDestroy();
        }

        private void Value_OnChanged()
        {
            if (_value != null)
            {
                text.text = _value.ToString();
            }
            else
            {
                text.text = "##";
            }

            // Text rect and collider take the text's preferred size with a fixed 0.01 depth;
            // ComputeLocalBounds then follows from the collider's center and size.
            var newSize = new Vector3(text.preferredWidth, text.preferredHeight, 0.01f);
            text.rectTransform.sizeDelta = new Vector2(newSize.x, newSize.y);
            collider.size = newSize;
        }

        protected override void UpdateContent(Port.Content co, ContentUpdate update)
        {
            base.UpdateContent(co, update);

            var @ref = update.FindRef("source");
            if (@ref != null)
            {
                var uri = @ref.metadata.Get("uri");
                // A missing ref or empty uri keeps the current value; if Resolve returns null the
                // placeholder is shown.
                if (!string.IsNullOrEmpty(uri))
                {
                    Value = WildspaceController.Instance.valueRegistry.Resolve(uri);
                }
            }
        }
    }
}
