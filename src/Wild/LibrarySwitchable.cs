/*
 * A switchable button with no facet id that keeps the switch id passed to Init and, when
 * activated, sends the "ws_portfolio" message with no payload.
 */
using UnityEngine;
using Port;
using Port.Msg;

namespace Wild
{
    public class LibrarySwitchable : Switchable
    {
        private Portfolio.Switch switchId;

        protected override string facetId
        {
            get
            {
                return null;
            }
        }

        public void Init(Portfolio.Switch switchId)
        {
            this.switchId = switchId;
        }

        protected override void CallToAction()
        {
            port.msg.Send("ws_portfolio");
        }
    }
}
