/*
 * Panel controller whose base data is a UIPanelSerializer created per instance with vcid "UIP".
 */
using Jalvofen;

namespace Wild
{
    class UIPanelController: UIPanelControllerBase
    {
        readonly UIPanelSerializer panelData;
        protected override UIPanelSerializer baseData => panelData;
        
        public UIPanelController()
        {
            panelData = new UIPanelSerializer() {vcid = "UIP"};
        }
    }
}
