/*
 * The sharing view adds a title that shows the synced space name, and it asks every item view to
 * refresh its role when the view is shown.
 */
using Port;
//using Port.Avatar;
using TMPro;

namespace Wild
{
    public class PortfolioSharingModeVC : PortfolioScrollVC
    {
        public TextMeshPro titleTxt;

        protected override void Awake()
        {
            base.Awake();
        }

        void OnDestroy()
        {
        }

        public override void UpdateData(Port.ISerializer newData)
        {
            base.UpdateData(newData);
            PortfolioShareSerializer data = newData as PortfolioShareSerializer;
            // The data must be a PortfolioShareSerializer. The item sync in the base call happens
            // first.
            titleTxt.text = "Sharing Space " + data.spaceName;
        }

        void OnSharingManaged(params object[] args)
        {
            UpdateRoles();
        }

        public override void Show()
        {
            base.Show();
            UpdateRoles();
        }

        protected override PortfolioItemVC CreateItem(PortfolioItemSerializer item)
        {
            // The cast throws if the base creates a different item view type, so the configured
            // item view for this mode must be a PortfolioShareItemVC.
            return (PortfolioShareItemVC)base.CreateItem(item);
        }

        void UpdateRoles()
        {
            foreach (var kvp in itemLookup)
            {
                // The casts assume every item view here was created through CreateItem as a share
                // item view.
                PortfolioShareItemVC i = (PortfolioShareItemVC)kvp.Value;
                if (i != null)
                {
                    i.UpdateRole();
                }
            }
        }
    }
}
