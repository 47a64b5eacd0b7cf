/*
 * Simple menu whose open state is just whether the graphics object is active. It starts closed in
 * Awake, and toggle switches between Open and Close; subclasses may override each member.
 */
using UnityEngine;

namespace Wild
{
    public class Menu : WildspaceComponent
    {
        public GameObject graphics;

        public virtual bool isOpen
        {
            get { return graphics.activeSelf; }
        }

        protected virtual void Awake()
        {
            Close();
        }

        public virtual void Open()
        {
            graphics.SetActive(true);
        }

        public virtual void holdOpen()
        {
        }

        public virtual void Close()
        {
            graphics.SetActive(false);
        }

        public virtual void toggle()
        {
            if (isOpen)
            {
                Close();
                return;
            }

            Open();
        }
    }
}
