/*
 * Shows the people list as one item per device id, keeping self at the top and sorting the rest by
 * full name, with a header reading "People (n)". Bind looks up the self view and controller and
 * the people list view, subscribes to list changes and runs an initial sync. Each sync creates
 * items only for device ids not yet cached, then sorts the current ids, reorders the siblings and
 * hides the leftover children. Items are cached by device id and are destroyed only in Unbind,
 * which also unsubscribes from the list.
 */
using Jalvofen;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Wild
{
    internal class CollaboratorsUIBinding : UIViewBinder
    {
        private const string HeaderText = "People";

        [SerializeField]
        private TextMeshProUGUI headerText;
        [SerializeField]
        private RectTransform itemsTransform;
        /// <summary>
        /// Prefab that is instantiated once for each new device id.
        /// </summary>
        [SerializeField]
        private CollaboratorItem collaboratorItem;
        [SerializeField]
        private ScrollRectVC scrollVC;

        /// <summary>
        /// Item cache keyed by device id. Sync adds entries but never removes them, so items of
        /// people no longer listed stay here until Unbind.
        /// </summary>
        private Dictionary<string, CollaboratorItem> collaboratorItems = new Dictionary<string, CollaboratorItem>();

        // Comparing and sorting
        private List<string> currentUsers = new List<string>();
        /// <summary>
        /// Created in Bind once the people list is found, capturing the self device id at that
        /// moment.
        /// </summary>
        private PersonComparer personComparer;

        // Bindings
        private IPersonView personView;
        private IPeopleListView peopleListView;
        private IPersonController personController;

        /// <summary>
        /// Orders device ids in this sequence: self first, then ids the list can resolve ordered by
        /// full name (current culture, ignoring case), with ties broken by comparing the ids
        /// themselves.
        /// </summary>
        private class PersonComparer : IComparer<string>
        {
            private readonly string selfId;
            private readonly IPeopleListView peopleList;

            public PersonComparer(string selfId, IPeopleListView peopleList)
            { 
                this.selfId = selfId;
                this.peopleList = peopleList;
            }

            public int Compare(string x, string y)
            {
                if (x == selfId)
                {
                    return -1; // Self always goes first
                }

                if (y == selfId)
                {
                    return 1; // Self always goes first. Compliment of comparison order, 
                        // otherwise comparing M[1], M[2] doesn't reflect comparing M[2], M[1]
                }

                // An id the list cannot resolve sorts after one it can. For example, an unknown x
                // against a known y returns 1, so x is placed later.
                if (!peopleList.TryGetPerson(x, out var xPerson))
                {
                    return 1;
                }

                if (!peopleList.TryGetPerson(y, out var yPerson))
                {
                    return -1;
                }

                var xName = xPerson.FullName;
                var yName = yPerson.FullName;

                var nameDif = string.Compare(xName, yName, System.StringComparison.CurrentCultureIgnoreCase);
                if (nameDif != 0)
                {
                    return nameDif;
                }

                // When two people have the same name, comparing the ids still gives them a
                // deterministic order.
                return string.Compare(x, y);
            }
        }

        /// <summary>
        /// SELF is looked up before PEOPLE because the comparer built in the PEOPLE branch takes
        /// the self device id from personView.
        /// </summary>
        public override void Bind(IUIViewContext context)
        {
            if (context.TryGetView("SELF", out personView))
            {
                context.TryGetController("SELF", out personController);
            }
            else
            {
                Debug.LogError("Missing IPersonView interface at SELF");
            }

            if (context.TryGetView("PEOPLE", out peopleListView))
            {
                peopleListView.peopleList.OnChanged += SyncCollaboratorsItems;
                personComparer = new PersonComparer(personView.DeviceId, peopleListView);
                SyncCollaboratorsItems();
            }
            else
            {
                Debug.LogError("Missing IPeopleList interface at PEOPLE");
            }

            // Scrolling is made interactable only when a SELF controller was found.
            var userInteractable = personController != null;

            scrollVC.Bind(userInteractable);
        }

        /// <summary>
        /// Tears down the scroll view, then the list subscription, then each cached item: the item
        /// is unbound from the view system before its GameObject is destroyed. The cache is then
        /// cleared so a later Bind recreates the items.
        /// </summary>
        public override void Unbind()
        {
            scrollVC.UnBind();

            if (peopleListView != null)
            {
                peopleListView.peopleList.OnChanged -= SyncCollaboratorsItems;
            }

            foreach(var kvp in collaboratorItems)
            {
                kvp.Value.GetComponent<UIViewPrefab>().Unbind();
                Destroy(kvp.Value.gameObject);
            }

            collaboratorItems.Clear();
        }

        /// <summary>
        /// Walks the current list and, for each device id not yet cached, instantiates an item,
        /// initializes it and binds it under "col_" plus the device id. Every id present in this
        /// pass is recorded in currentUsers before sorting and updating the header.
        /// </summary>
        private void SyncCollaboratorsItems()
        {
            if(peopleListView.peopleList == null)
            {
                return;
            }

            currentUsers.Clear();

            var uIViewVC = GetComponent<UIViewVC>();

            for (var i = 0; i < peopleListView.peopleList.Count; i++)
            {
                if(!collaboratorItems.TryGetValue(peopleListView.peopleList[i].DeviceId, out var collaborator))
                {
                    var collaboratorItemGo = Instantiate(collaboratorItem, itemsTransform);
                    collaboratorItemGo.Init(peopleListView.peopleList[i], personController);

                    // IsSelf is set only when a SELF view exists; otherwise the item keeps its
                    // default.
                    if(personView != null)
                    {
                        collaboratorItemGo.IsSelf = personView.DeviceId == peopleListView.peopleList[i].DeviceId;
                    }
                    
                    var uiViewPrefab = collaboratorItemGo.GetComponent<UIViewPrefab>();
                    uiViewPrefab.BindInstance("col_" + peopleListView.peopleList[i].DeviceId, uIViewVC);
                    
                    collaboratorItems.Add(peopleListView.peopleList[i].DeviceId, collaboratorItemGo);
                }
                
                currentUsers.Add(peopleListView.peopleList[i].DeviceId);
            }

            SortHierarchy();
            UpdateHeaderText(peopleListView.peopleList.Count);
        }

        /// <summary>
        /// Sorts the current ids with the comparer and moves each cached item to its sorted
        /// position; the self item is also pinned to index 0 explicitly. Because the listed items
        /// are moved to the front, the children from currentUsers.Count onward are then
        /// deactivated.
        /// </summary>
        private void SortHierarchy()
        {
            currentUsers.Sort(personComparer);

            var siblingIndex = 0;

            for(var i = 0; i < currentUsers.Count; i++)
            {
                if(collaboratorItems.TryGetValue(currentUsers[i], out var item))
                {    
                    var itemTransform = item.transform;

                    if (personView.DeviceId == item.DeviceId)
                    {
                        itemTransform.SetSiblingIndex(0);
                    }
                    else
                    {
                        itemTransform.SetSiblingIndex(siblingIndex);
                    }        

                    itemTransform.gameObject.SetActive(true);
                }

                // Advances even when an id has no cached item, so it always equals i.
                siblingIndex++;
            }

            // With 5 children and 3 current users, children 3 and 4 are deactivated.
            var count = itemsTransform.childCount;
            for (var i = currentUsers.Count; i < count; i++)
            {
                itemsTransform.GetChild(i).gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Four entries in the list give "People (4)".
        /// </summary>
        private void UpdateHeaderText(int count)
        {
            headerText.text = string.Format("{0} ({1})", HeaderText, count.ToString());
        }
    }
}
