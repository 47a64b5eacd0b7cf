/*
 * Login-type toggle view whose label text is set by LoginVC and whose switch area follows the
 * label's width.
 */
using UnityEngine;
using TMPro;

namespace Wild
{
    class LoginTypeSwitchVC : RectSwitchVC
    {
        [SerializeField]
        LoginTypeSwitchable LoginTypeButton;
        [SerializeField]
        TextMeshPro textMesh;

        public string Text
        {
            get
            {
                return textMesh.text;
            }
            set
            {
                // Resize runs only on a real change, so setting the same label twice does no
                // layout work.
                if (value != textMesh.text)
                {
                    textMesh.text = value;
                    Resize();
                }
            }
        }

        protected override LoginSwitchable loginSwitchable
        {
            get { return LoginTypeButton; }
        }

        /// <summary>
        /// Size is the text's preferred width and rect height, scaled by the text's local scale.
        /// For example, width 3, height 1 and scale (0.5, 0.5) give (1.5, 0.5). The text rect
        /// itself gets the unscaled values.
        /// </summary>
        [ContextMenu("Resize")]
        void Resize()
        {
            float width = textMesh.preferredWidth;
            float height = textMesh.rectTransform.rect.height;
            Vector2 colliderDimensions = new Vector2(width, height);
            Size = Vector2.Scale(colliderDimensions, textMesh.transform.localScale);

            textMesh.rectTransform.sizeDelta = colliderDimensions;
        }
    }
}
