namespace Wild
{
    //Gets UI buttons in HUD to inherit ClickBtn
    public class VRUIButtonVC : VCComponent
    {
        private VRUIAccordionButton buttonable;

        public override void Init(PersonVC person)
        {
            base.Init(person);
            // First match on this object or its active children; none found makes the next line
            // throw.
            buttonable = gameObject.GetComponentInChildren<VRUIAccordionButton>();
            buttonable.Init(person.id);
        }
    }
}
