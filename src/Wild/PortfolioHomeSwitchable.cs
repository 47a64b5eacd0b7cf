/*
 * Portfolio switch that reports on the owner's SWITCH channel. Each frame the owner sends the
 * switch id and value with false, and activation sends them with true.
 */
namespace Wild
{
    class PortfolioHomeSwitchable : PortfolioSwitchable
    {
        Port.Msg.Router.Channel<Portfolio.Switch, bool, float> ch;

        public override void Init(Portfolio.Switch switchId)
        {
            base.Init(switchId);

            ch = port.msg.GetChannel<Portfolio.Switch, bool, float>(Portfolio.GetEventKey(personId, Portfolio.Events.SWITCH));
        }

        protected override void Update()
        {
            base.Update();

            if (!isMine) { return; }
            ch.Send(switchId, false, switchValue);
        }

        protected override void CallToAction()
        {
            ch.Send(switchId, true, switchValue);
        }
    }
}
