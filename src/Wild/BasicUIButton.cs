/*
 * Labels a clickable UI element and, on click, hands the id stored by Init to the callback given
 * there. Init must run first, since a click before it reports nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Wild {
    public class BasicUIButton : MonoBehaviour {
        public Text titleTxt;
        public Image image;

        private string id;
        private OnButtonClick onButtonClick;

        public void Init(string id, string title, Texture2D image, OnButtonClick onButtonClick) {
            this.id = id;
            this.onButtonClick = onButtonClick;
            titleTxt.text = title.ToUpper();

            // A null texture leaves the Image's current sprite in place. Otherwise the new sprite
            // spans the whole texture, with its pivot at the center.
            if (image != null) {
                this.image.sprite = Sprite.Create(
                    image,
                    new Rect(0f, 0f, image.width, image.height),
                    new Vector2(0.5f, 0.5f)
                );
            }
        }

        public void OnClick() {
            if (onButtonClick != null) {
                onButtonClick(id);
            }
        }

        public delegate void OnButtonClick(string buttonId);
    }
}
