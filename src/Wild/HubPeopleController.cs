/*
 * Keeps the portfolio's people list in sync with team-management messages. The handler is
 * subscribed in the constructor and removed in OnDestroy. Each message adds or removes the listed
 * users according to its mode. Showing the mode turns on the add switch, and pressing add sends a
 * create event keyed by the player's id.
 */
using UnityEngine;

namespace Wild {

	public class PortfolioPeopleController : PortfolioScrollController {

		public override Portfolio.Mode type { get { return Portfolio.Mode.PEOPLE; } }

		public PortfolioPeopleController(PlayerController player, OnUpdateNetwork update) : base(player, update) {
			port.msg.Add<Port.TeamManaged>("_teamman", OnTeamManaged);
		}

		public override void OnDestroy() {
			base.OnDestroy();
			port.msg.Remove<Port.TeamManaged>("_teamman", OnTeamManaged);
		}

		void OnTeamManaged(Port.TeamManaged team) {
			// Any mode other than Add is handled as removal, keyed by each user's id.
			if (team.mode == Port.TeamManaged.Mode.Add) {
				foreach (var user in team.users) {
					AddItem(user);
				}
			} else {
				foreach (var user in team.users) {
					RemoveItem(user.userId);
				}
			}
		}

		protected override bool RefreshItems() {
			return false;
		}

		void AddItem(Port.User item) {
			if (item.userId == player.Id) {
				RemoveItem(item.userId);
				return;
			}
		}

		public override void Show() {
			base.Show();
			ToggleSwitch(Portfolio.Switch.ADD, true);
		}

		public override void OnAdd() {
			base.OnAdd();
			port.msg.Send(Portfolio.GetEventKey(player.Id, Portfolio.Events.CREATE));
		}
	}
}
