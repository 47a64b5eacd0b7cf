/*
 * Tile view for collections. After each data update it shows a child count badge when the content
 * is known, is not a project folder and has no integration id. It also keeps a small buffer, sized
 * to the child renderers, for loading child thumbnails, and maps id prefixes to system thumbnail
 * assets.
 */
using System;

using UnityEngine;
using Port;

namespace Wild
{
#pragma warning disable 0649
	public class PortfolioTileCollectionVC : PortfolioTileVC
	{
		[Header("Collection")]
		[SerializeField] TMPro.TextMeshPro countTxt;
		[SerializeField] SpriteRenderer[] childRenderers;
		/// <summary>
		/// Counts against the length of wrefs in LoadChildrenThumbnails.
		/// </summary>
		int wrefCount = 0;
		string[] wrefs;
		bool homeSpaceHack = false;

		string currentId = "";
		bool loaded = false;

		public override void Init(
			PersonVC person,
			int portalLayer,
			Portfolio.Mode mode,
			PortfolioItemSerializer data,
			PortfolioScrollable scrollable)
		{
			base.Init(person, portalLayer, mode, data, scrollable);
			if (childRenderers != null && childRenderers.Length > 0) {
				// Hides the parent of the first child renderer, which holds the child thumbnails,
				// right after setup.
				childRenderers[0].transform.parent.gameObject.SetActive(false);
			}
		}

		public override void UpdateData(ISerializer newData)
		{
            // The base call runs first so data holds the new item before its id is compared.
            base.UpdateData(newData);
            if (data.id != currentId || !loaded) {
                currentId = data.id;
                loaded = true;
            }
            SetChildCount();
		}

        private void SetChildCount()
        {
            string count = null;
			Content content = port.FindContent(data.id);
			// The count shows only for found content that is neither a project folder nor an
			// integration id; otherwise count stays null and the badge is hidden.
			if (content != null && !content.IsProjectFolder() && !Port.Exp.Id.HasIntegration(content.id)) {
				count = content.childCount.ToString();
			}
			if (string.IsNullOrEmpty(count)) {
				countTxt.transform.parent.gameObject.SetActive(false);
			} else {
				countTxt.text = count;
				countTxt.transform.parent.gameObject.SetActive(true);
			}
        }

        /// <summary>
        /// Returns a fixed system thumbnail asset name for ids that start with the collection or
        /// project prefix, and null for any other id or an empty one.
        /// </summary>
        static string SystemAssetFor(string contentid) {
			if (string.IsNullOrEmpty(contentid)) {
				return null;
			}
            // The collection prefix "f." is checked first.
            if (contentid.StartsWith(CollectionStart)) {
                return "a.sys002.png";
            } else if (contentid.StartsWith(ProjectStart)) {
                return "a.sys001.png";
            }
            return null;
        }
		const string ProjectStart = "pf.";
		const string CollectionStart = "f.";

        void LoadChildrenThumbnails(Content content) {
            wrefCount = 0;
            // The buffer is created once at the size of childRenderers; later calls clear it to
            // nulls instead of reallocating.
            if (wrefs == null) {
                wrefs = new string[childRenderers.Length];
            } else {
                Array.Fill<string>(wrefs, null);
			}
            foreach (Content child in content.children) {
                // Loading stops once wrefCount reaches the buffer size.
                if (wrefCount >= wrefs.Length) {
                    return;
                }
                LoadImage(child.id);
            }
        }
	}
}
