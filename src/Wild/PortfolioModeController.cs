/*
 * Base class for portfolio mode controllers. It holds the player and the shared port API, stamps
 * the mode type into the mode data, and keeps the callback that UpdateNetwork fires. It also sends
 * switch and mode events keyed by the player's id.
 */
using UnityEngine;
//using Wild.Packages;

namespace Wild {

	public abstract class PortfolioModeController {

		public delegate void OnUpdateNetwork();
		event OnUpdateNetwork UpdateNetworkEv;

		protected Port.Api port;
		protected PlayerController player;

		public abstract Portfolio.Mode type { get; }
		public abstract PortfolioModeSerializer modeData { get; }

		public virtual bool isSearchable { get { return false; } }

		public PortfolioModeController(PlayerController player, OnUpdateNetwork update) {
			this.player = player;
			port = Wildspace.port;

			// The abstract modeData is read inside the base constructor, before any subclass
			// constructor body runs. Subclasses must therefore return an object that already
			// exists, such as one from a field initializer.
			modeData.type = (int)this.type;

			UpdateNetworkEv = update;
		}

		// For destroying events
		public abstract void OnDestroy();

		//----------------------------------------
		// Initialization
		//----------------------------------------
		// Used to load data/tapes etc.
		public virtual void Show() { }
		// Unloading/closing files/etc
		public virtual void Hide() { }
		public virtual void Update() { }

		//----------------------------------------
		// Interactions
		//----------------------------------------
		public virtual void OnBack() { }
		public virtual void OnAccept() { }
		public virtual void OnCancel() { }
		public virtual void OnAdd() { }
		public virtual void OnDelete() { }

		//----------------------------------------
		// Search Queries
		//----------------------------------------
		public abstract bool ReadyForText();
		public abstract void OnText(string txt);

		protected void UpdateNetwork() {
			// Invokes the callback passed to the constructor; a null callback throws
			// NullReferenceException here.
			UpdateNetworkEv();
		}

		protected void ToggleSwitch(Portfolio.Switch type, bool show) {
			// Switch visibility changes are sent as messages for this player rather than applied
			// directly.
			port.msg.Send(Portfolio.GetEventKey(player.Id, Portfolio.Events.SHOW_SWITCH), type, show);
		}

		protected void GoTo(Portfolio.Mode mode) {
			port.msg.Send(Portfolio.GetEventKey(player.Id, Portfolio.Events.SHOW_MODE), mode);
		}
	}
}
