/*
 * Shows and hides a header through the Animator triggers "Show" and "Hide", and exposes the child
 * TextMesh's text.
 */
namespace Wild
{
    using UnityEngine;

    [RequireComponent(typeof(Animator))]
    public class HeaderEffect : WildspaceComponent
    {
        Animator anim;
        TextMesh text;
        bool showing = false;

        void Awake()
        {
            anim = gameObject.GetComponent<Animator>();
            text = gameObject.GetComponentInChildren<TextMesh>();
        }

        public void SetText(string newText)
        {
            text.text = newText;
        }
        public string GetText()
        {
            return text.text;
        }

        public void Show()
        {
            // The showing flag keeps repeated calls from firing the same trigger again. The header
            // is treated as hidden at start.
            if (showing) { return; }
            showing = true;
            anim.SetTrigger("Show");
        }
        
        public void Hide()
        {
            if (!showing) { return; }
            showing = false;
            anim.SetTrigger("Hide");
        }
    }
}
