/*
 * A portfolio mode switch that keys its facet by person id and state. It passes the state to a
 * child switchable at init and enables pointer-ray interaction only for the local person.
 */
using UnityEngine;
using TMPro;

namespace Wild
{
    public class PortfolioModeSwitchVC : SwitchVC
    {
        public Portfolio.Switch state;

        [SerializeField]
        protected TextMeshPro txt;
        [SerializeField]
        private Color textColor = Color.blue;

        protected override string switchFacetId
        {
            get { return Portfolio.GetSwitchKey(person.id, state); }
        }

        public override void Init(PersonVC person)
        {
            base.Init(person);
            var s = gameObject.GetComponentInChildren<PortfolioModeSwitchable>();
            s.Init(state);
            if (person.IsLocal)
            {
                SetupPointerRayAbility(s);
            }
        }

        public override void UpdateData(SwitchSerializer newData)
        {
            base.UpdateData(newData);
            // After each data update, the label is white while the switch is active and the
            // configured text color otherwise.
            if (txt != null)
            {
                txt.color = switchData.active ? Color.white : textColor;
            }
        }
    }
}
