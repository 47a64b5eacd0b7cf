/*
 * Shows a tour's viewpoints as a pool of frame items backed by the "TO" view's thumbnail list,
 * along with an "n of m" selection label and a tour button whose text, icon and colors follow the
 * tour button state. Bind subscribes to three view properties and calls each handler once to show
 * the current values. When a controller exists, it also drives the frame radio group and the next,
 * previous and tour buttons. Frame items are created on demand and hidden rather than destroyed,
 * so radioItems only grows. Unbind unbinds the items from the view system and reverses each
 * subscription.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    internal class ToursUIBinding : UIViewBinder
    {
        [SerializeField, Header("Button Control Properties")]
        private TextMeshProUGUI selectionText;
        [SerializeField]
        private UIPanelButtonVC nextButton;
        [SerializeField]
        private UIPanelButtonVC prevButton;
        [SerializeField]
        private Image tourButtonBg;
        [SerializeField]
        private UIPanelButtonVC tourButton;
        [SerializeField]
        private TextMeshProUGUI tourButtonText;
        [SerializeField]
        private Image tourButtonIcon;
        [SerializeField]
        private Sprite startTourIcon;
        [SerializeField]
        private Sprite joinTourIcon;
        [SerializeField]
        private Sprite endTourIcon;
        [SerializeField]
        private Color defaultBgColor;
        [SerializeField]
        private Color playingBgColor;
        [SerializeField]
        private Color defaultFgColor;
        [SerializeField]
        private Color playingFgColor;    

        [SerializeField, Header("Group Properties")]
        private RadioGroupVC frameGroup;
        [SerializeField]
        private ScrollRectVC scrollVC;

        [SerializeField, Header("Frame Item Properties")]
        private Transform itemsTransform;
        [SerializeField]
        private FrameItem frameItem;
        [SerializeField]
        private GameObject emptyState;

        /// <summary>
        /// Handed to frameGroup as its RadioItems list in Bind, so items added here become radio
        /// options.
        /// </summary>
        private List<FrameItem> radioItems = new List<FrameItem>();

        // Bindings
        private IToursView tourView;
        private IToursController tourController;

        /// <summary>
        /// Fetched lazily on the first thumbnail change.
        /// </summary>
        private UIViewVC uiViewVC;

        /// <summary>
        /// Grows the pool to the thumbnail count, binds each needed item to its thumbnail by index,
        /// hides the rest, then updates the group count and the empty state. For example, with 5
        /// pooled items and 3 thumbnails, items 0 to 2 are activated and bound, items 3 and 4 are
        /// hidden, and the group count becomes 3.
        /// </summary>
        public void ViewThumbsOnChanged()
        {
            if (uiViewVC == null)
            {
                uiViewVC = GetComponent<UIViewVC>();
            }

            var newRadioItemsCount = tourView.viewThumbs.Count;

            for (var i = radioItems.Count; i < newRadioItemsCount; i++)
            {
                // New items are named "Item:i", given radio index i, and bound as sub-views under
                // "f_" plus i.
                var uiTourItem = Instantiate(frameItem, itemsTransform);
                uiTourItem.name = string.Format("Item:{0}", i);
                uiTourItem.Index = (uint)i;
                uiTourItem.GetComponent<UIViewPrefab>().BindInstance("f_" + i, uiViewVC);
                radioItems.Add(uiTourItem);
            }

            // Pool size after growth, used to hide the surplus items.
            var count = radioItems.Count;

            for (var i = 0; i < newRadioItemsCount; i++)
            {
                radioItems[i].gameObject.SetActive(true);
                radioItems[i].Bind(i, tourView.viewThumbs[i], tourController);
            }

            for (var i = newRadioItemsCount; i < count; i++)
            {
                radioItems[i].gameObject.SetActive(false);
            }

            frameGroup.Count = newRadioItemsCount;
            // The empty state is visible only when there are no thumbnails.
            emptyState.SetActive(newRadioItemsCount == 0);
        }

        /// <summary>
        /// Shows the 1-based position of the active view; for example, u = 0 with 4 thumbnails
        /// gives "1 of 4". An index equal to or past the count clears the text.
        /// </summary>
        public void ActiveViewOnChanged(uint u)
        {
            var frames = (uint)tourView.viewThumbs.Count;

            if (u < frames)
            {
                selectionText.text = string.Format("{0} of {1}", u + 1, frames);
            }
            else
            {
                selectionText.text = "";
            }
        }

        /// <summary>
        /// A state not listed in the switch keeps empty text, no icon and the default colors. Start
        /// and Join use the default colors, while End switches to the playing colors for both
        /// foreground and background.
        /// </summary>
        private void TourButtonStateOnChanged(Wildspace.TourButtonState state)
        {
            string text = string.Empty;
            Sprite icon = null;
            Color bgColor = defaultBgColor;
            Color foreGroundColor = defaultFgColor;

            switch (state)
            {
                case Wildspace.TourButtonState.Start:
                    text = "START GUIDED TOUR";
                    icon = startTourIcon;
                    break;
                case Wildspace.TourButtonState.Join:
                    text = "JOIN AS GUIDE";
                    icon = joinTourIcon;

                    bgColor = defaultBgColor;
                    foreGroundColor = defaultFgColor;
                    break;
                case Wildspace.TourButtonState.End:
                    text = "END GUIDED TOUR";
                    icon = endTourIcon;

                    bgColor = playingBgColor;
                    foreGroundColor = playingFgColor;
                    break;
            }

            tourButtonText.text = text;
            tourButtonText.color = foreGroundColor;
            tourButtonIcon.sprite = icon;
            tourButtonIcon.color = foreGroundColor;
            tourButtonBg.color = bgColor;
        }

        /// <summary>
        /// The next, previous and tour buttons get listeners only when the controller is found.
        /// Subscriptions and the initial handler calls happen whenever the view exists.
        /// </summary>
        public override void Bind(IUIViewContext context)
        {
            if(context.TryGetView("TO", out tourView))
            {
                if (context.TryGetController("TO", out tourController))
                {
                    frameGroup.Controller = tourController.activeView;

                    nextButton.onClick.AddListener(tourController.PresentNextViewpoint);
                    prevButton.onClick.AddListener(tourController.PresentPrevViewpoint);
                    tourButton.onClick.AddListener(tourController.DoTourButtonAction);
                }

                frameGroup.RadioItems = radioItems;
                tourView.viewThumbs.OnChanged += ViewThumbsOnChanged;
                tourView.activeView.OnChanged += ActiveViewOnChanged;
                tourView.tourButtonState.OnChanged += TourButtonStateOnChanged;
                frameGroup.View = tourView.activeView;

                ViewThumbsOnChanged();
                ActiveViewOnChanged(tourView.activeView.Value);
                TourButtonStateOnChanged(tourView.tourButtonState.Value);
            }
           
            // The scroll view is bound with context.interactable even when the tour view was not
            // found.
            scrollVC.Bind(context.interactable);
        }

        /// <summary>
        /// Pooled items are unbound from the view system but kept in radioItems rather than
        /// destroyed. The button listeners are removed using the same controller method references
        /// that Bind added.
        /// </summary>
        public override void Unbind()
        {
            scrollVC.UnBind();

            var count = radioItems.Count;
            for (var i = 0; i < count; i++)
            {
                radioItems[i].GetComponent<UIViewPrefab>().Unbind();
            }

            if (tourController != null)
            { 
                nextButton.onClick.RemoveListener(tourController.PresentNextViewpoint);
                prevButton.onClick.RemoveListener(tourController.PresentPrevViewpoint);
                tourButton.onClick.RemoveListener(tourController.DoTourButtonAction);
            }

            if (tourView != null)
            {
                tourView.viewThumbs.OnChanged -= ViewThumbsOnChanged;
                tourView.activeView.OnChanged -= ActiveViewOnChanged;
                tourView.tourButtonState.OnChanged -= TourButtonStateOnChanged;
            }
            frameGroup.View = null;
            frameGroup.Controller = null;
        }
    }
}
