/*
 * Switchable whose facet id is the portfolio switch key built from personId and the switch given
 * to Init, so Init must run first.
 */
using Port;

namespace Wild {
	internal class PortfolioSwitchable : Switchable {
		protected Portfolio.Switch switchId { get; private set; }

		private string _facetId;
		protected override string facetId => _facetId;

		public virtual void Init(Portfolio.Switch switchId) {
			this.switchId = switchId;
			_facetId = Portfolio.GetSwitchKey(personId, switchId);
		}
	}
}
