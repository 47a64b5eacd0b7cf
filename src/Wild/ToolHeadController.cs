namespace Wild
{
    using System;
    using UnityEngine;

    /// <summary>
    /// Tool head that forwards its attachment through a ToolBodyController; it can only be attached
    /// to the body's own device and cursor.
    /// </summary>
    public abstract class ToolHeadController : ToolController
    {
        protected ToolBodyController toolBody { get; private set; }

        /// <summary>
        /// Applies a ToolBodyController to have interactions proxied through.
        /// Must be applied if you want an input gesture to apply to this tool for discrete and continued.
        /// This function is NOT thread-safe.
        /// </summary>
        /// <param name="toolBody"></param>
        public void AttachToToolBody(ToolBodyController toolBody)
        {
            this.toolBody = toolBody;

            // If the body is already attached, the head attaches at once to the same device and
            // cursor; otherwise it stays detached here.
            if (toolBody.attached)
            {
                Attach(toolBody.device, toolBody.rootCursor);
            }
        }

        /// <summary>
        /// Disconnects BodyController for interaction proxying.  For example, if a hand goes out of tracking range.
        /// This function is NOT thread-safe.
        /// </summary>
        public void DetachFromToolBody()
        {
            if (attached)
            {
                Detach();
            }

            // Cleared only after Detach, so the head is never left attached without a body.
            toolBody = null;
        }

        public override void Attach(DeviceController device, CursorController rootCursor)
        {
            if (toolBody == null)
            {
                throw new System.InvalidOperationException("ToolHeadControllers should be attached by calling AttachToToolBody");
            }

            // Both device and cursor must be the body's own, or the head could attach to a
            // different input source.
            if (toolBody.device != device || toolBody.rootCursor != rootCursor)
            {
                throw new System.InvalidOperationException("ToolBodyController does not match attached device");
            }

            base.Attach(device, rootCursor);
        }
    }
}
