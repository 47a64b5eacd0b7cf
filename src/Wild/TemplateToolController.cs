/*
 * Minimal tool head controller that exposes a TemplateToolSerializer to its view and adds nothing
 * to attaching.
 */
using Port;

namespace Wild
{
    internal sealed class TemplateToolController : ToolHeadController
    {
        public override ISerializer serializer
        {
            get { return data; }
        }

        public override void Attach(DeviceController device, CursorController cursor)
        {
            base.Attach(device, cursor);
        }

        private readonly TemplateToolSerializer data = new TemplateToolSerializer();
    }
}
