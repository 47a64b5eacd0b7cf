/*
 * Runs a yes/no confirmation mode for the portfolio. Init stores a one-shot callback and the
 * prompt text, then pushes the text to the network for the view to show. Accept, cancel and spoken
 * words each resolve into the callback with true or false. Hiding the mode drops the callback.
 */
using System;
using Port;
using UnityEngine;
using static Wild.Portfolio;
namespace Wild
{
    public class PortfolioConfirmModeController : PortfolioModeController
    {
        public override Portfolio.Mode type
        {
            get
            {
                return Portfolio.Mode.CONFIRM;
            }
        }

        /// <summary>
        /// Holds the prompt text that is sent to the view through modeData.
        /// </summary>
        protected PortfolioConfirmSerializer data = new PortfolioConfirmSerializer();

        public PortfolioConfirmModeController(PlayerController player, OnUpdateNetwork update) : base(player, update)
        {
        }
        public override PortfolioModeSerializer modeData
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// Callback set by Init and cleared on Hide, so a later accept or cancel cannot reach a
        /// prompt that has already closed.
        /// </summary>
        private ConfirmResult OnResult;

        public override void OnDestroy()
        {

        }

        public override void Show()
        {
            base.Show();
            // Only the accept switch is turned on explicitly; cancel runs through OnCancel.
            ToggleSwitch(Portfolio.Switch.ACCEPT, true);
        }

        public override void Hide()
        {
            base.Hide();
            OnResult = null;
        }

        public void Init(ConfirmResult OnResult, string message)
        {
            this.OnResult = OnResult;
            this.data.message = message;
            // Sends the new message to the view; call Init after the mode is active so the prompt
            // shows the right text.
            UpdateNetwork();
        }

        public override void OnAccept()
        {
            if (OnResult != null) {
                OnResult(true);
            }
        }

        public override void OnCancel()
        {
        	// With no pending callback, cancel leaves the prompt through GoToLibrary instead of
        	// reporting false.
        	if (OnResult != null) {
                OnResult(false);
            }
            else {
                GoToLibrary();
			}
        }

        void GoToLibrary() {
        }

		public override bool ReadyForText()
		{
            return true;
		}

		public override void OnText(string txt)
		{
            // Text is lowercased and then compared to whole words, so "Yes" matches but "yes
            // please" does nothing.
            txt = txt.ToLower();
			if (txt == "no" || txt == "cancel" || txt == "stop" || txt == "back")
			{
				OnCancel();
			}
			else if (txt == "yes" || txt == "accept" || txt == "confirm" || txt == "uh huh")
			{
				OnAccept();
			}
		}
    }
}
