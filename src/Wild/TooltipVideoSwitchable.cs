/*
 * A switch with no facet id that, when activated, sends its inspector-chosen tooltip type over the
 * "ws_tooltipvid" channel. Init fetches that channel and must run before activation.
 */
using Port;
using Port.Msg;
using UnityEngine;

namespace Wild
{
    public class TooltipVideoSwitchable : Switchable
    {
        public enum TooltipVideoSwitchType { CONTROLLERTOOLTIP, LIBRARYTOOLTIP }

        private Router.Channel<TooltipVideoSwitchType> tooltipButtonChannel;
        public TooltipVideoSwitchType tooltipVidSwitchType;

        protected override string facetId
        {
            get
            {
                return null;
            }
        }

        public void Init()
        {
            tooltipButtonChannel = port.msg.GetChannel<TooltipVideoSwitchType>("ws_tooltipvid");
        }

        protected override void CallToAction()
        {
            tooltipButtonChannel.Send(tooltipVidSwitchType);
        }
    }
}
