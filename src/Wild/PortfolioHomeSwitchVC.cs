/*
 * A home portfolio switch built on the team switch. Init finds a child switchable, hands it the
 * switch state, and enables pointer-ray interaction only when the person is local. SetLoggedIn
 * picks the icon sprite when connected: the logout icon inside the welcome space, and the home
 * icon elsewhere.
 */
using UnityEngine;

namespace Wild
{
    public class PortfolioHomeSwitchVC : PortfolioTeamSwitchVC
    {
        public Portfolio.Switch state = Portfolio.Switch.HOME;

        protected override string switchFacetId
        {
            // The facet key combines the person's id with the state, so each person and state pair
            // gets its own key.
            get { return Portfolio.GetSwitchKey(person.id, state); }
        }

        private PortfolioHomeSwitchable switchable;

        [SerializeField]
        private SpriteRenderer iconRenderer;

        [SerializeField]
        private Sprite homeIcon;
        [SerializeField]
        private Sprite logoutIcon;

        public override void Init(PersonVC person)
        {
            base.Init(person);
            switchable = gameObject.GetComponentInChildren<PortfolioHomeSwitchable>();
            switchable.Init(state);
            if (person.IsLocal)
            {
                SetupPointerRayAbility(switchable);
            }
        }

        internal void SetLoggedIn(bool connected)
        {
            // When not connected, or with no icon renderer assigned, the current sprite is left
            // unchanged.
            if (connected)
            {
                if (iconRenderer == null)
                {
                    return;
                }

                if (person.isInWelcomeSpace)
                {
                    iconRenderer.sprite = logoutIcon;
                }
                else
                {
                    iconRenderer.sprite = homeIcon;
                }
            }
        }
    }
}
