/*
 * Base view for one portfolio mode. Init hides the view and collects the switch views found in its
 * children. Show and Hide toggle the game object and register or unregister those switches with
 * the owning portfolio. Incoming data is stored as the mode serializer.
 */
using UnityEngine;
using TMPro;

namespace Wild {

	public abstract class PortfolioModeVC : PortfolioObjVC {

		protected PortfolioModeSwitchVC[] switches = new PortfolioModeSwitchVC[0];

		protected PortfolioVC portfolio;
		protected PortfolioModeSerializer modeData { get; set; }

		public abstract Portfolio.Mode type { get;  }
		public virtual Portfolio.ModeButtons buttons { get { return Portfolio.ModeButtons.None; } }

		[Header("Generic References")]
		public TextMeshPro voiceTxt;

		public virtual void Init(PortfolioVC portfolio, PersonVC person) {
			Init(person);
			this.portfolio = portfolio;
			// Hide needs portfolio to be assigned on the line above.
			this.Hide();
			SetVoiceText("");

			switches = gameObject.GetComponentsInChildren<PortfolioModeSwitchVC>();
			foreach (var item in switches) {
				item.Init(person);
			}
		}

		public override void UpdateData(Port.ISerializer newData) {
			// Throws InvalidCastException for data that is not a mode serializer.
			modeData = (PortfolioModeSerializer)newData;
		}

		public virtual void Show() {
			gameObject.SetActive(true);
			foreach (var item in switches) {
				// Switches are handed to the portfolio on every show and taken back on every hide,
				// so the portfolio only holds the switches of modes that are visible.
				portfolio.AddSwitch(item);
			}
		}

		public virtual void Hide() {
			gameObject.SetActive(false);
			foreach (var item in switches) {
				portfolio.RemoveSwitch(item);
			}
		}

		public void SetVoiceText(string text) {
			if (voiceTxt != null) {
				voiceTxt.text = text;
			}
		}
	}
}
