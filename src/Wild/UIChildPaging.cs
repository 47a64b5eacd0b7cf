/*
 * Splits a parent's children into fixed-size pages and shows one page at a time. Start counts the
 * pages and applies the default page through the selection component. PageSelected, the public
 * entry for later page changes, syncs the children and rewrites the page label. The next, previous
 * and label objects appear only when there are more children than fit on one page.
 */
using UnityEngine;
using TMPro;

namespace Wild
{
    public class UIChildPaging : MonoBehaviour
    {
        /// <summary>
        /// Must be positive; zero would divide by zero in Start.
        /// </summary>
        [SerializeField] private int childrenPerPage = 12;
        [SerializeField] 
        string pageTextFormat = "{0} of {1}";
        
        [Header("Prefab References")]
        [SerializeField]
        UISelectionSerializable uiSelectionSerializableRoot;
        [SerializeField]
        GameObject nextPage;
        [SerializeField]
        GameObject prevPage;
        [SerializeField]
        TextMeshProUGUI pageText;
        [Header("Non-Prefab References")]
        [SerializeField]
        Transform childrenRoot;
        [Header("Values")]
        [SerializeField]
        int defaultPageValue;

        int pages;

        void Start() {
            // Ceiling division: 25 children at 12 per page gives (25+11)/12 = 3 pages. It is
            // counted once, so children added later do not change the page count.
            pages = (childrenRoot.childCount+childrenPerPage-1) / childrenPerPage;
            if(null != uiSelectionSerializableRoot)
            {
                uiSelectionSerializableRoot.SetSelection(defaultPageValue);
                SyncChildren(uiSelectionSerializableRoot.ViewValue);
            }
        }

        public void PageSelected(int p) {
            SyncChildren(p);
            // Pages are zero-based inside but shown one-based: p = 1 with 3 pages reads "2 of 3"
            // with the default format.
            string page = (p + 1).ToString();
            pageText.text = string.Format(pageTextFormat, page, pages);
        }

        void SyncChildren(int page) {
            var multiple = false;
            var parent = childrenRoot;
            if (parent.childCount > childrenPerPage) {
                multiple = true;
            }
            // Page 1 at 12 per page shows children 12 to 23; children outside that range are
            // deactivated.
            var start = page * childrenPerPage;
            var end = start + childrenPerPage;
            for (int i = 0; i < parent.childCount; i++) {
                parent.GetChild(i).gameObject.SetActive(i >= start && i < end);
            }
            // On the last page, page + 1 equals pages, which hides the next button.
            nextPage.SetActive(multiple && page + 1 < pages);
            prevPage.SetActive(multiple && page > 0);
            pageText.gameObject.SetActive(multiple);
        }
    }
}
