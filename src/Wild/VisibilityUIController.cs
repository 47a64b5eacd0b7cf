/*
 * Mirrors a tree of VisibilityNode objects (a root, its child groups and their child rows) into
 * serializers for the visibility panel. Binding gives a serializer a fresh id, records it in idMap
 * (id to node) and nodeMap (node to serializer), copies the node's name and visibility, and
 * subscribes to the node's events. Adding or removing a child binds or unbinds its serializer,
 * re-sorts by sort key then name, and renumbers indices. SetVisibility writes back to a node by
 * serializer id, and root or group changes set rootDirty and groupsDirty, which nothing here
 * clears.
 */
using System.Collections.Generic;
using Port;

namespace Wild
{
    /// <summary>
    /// Keeps the source node beside the row data so the comparers can sort by the node's sort key
    /// and name.
    /// </summary>
    class VisibilityRowSerializerEx : VisibilityRowSerializer
    {
        public VisibilityNode node;
    }

    class VisibilityGroupSerializerEx : VisibilityGroupSerializer
    {
        public VisibilityNode node;
    }

    public class VisibilityUIController
    {
        string spaceId;

        /// <summary>
        /// Id 0 is never handed out; rootId is reset to it on unbind.
        /// </summary>
        const int INVALID_SERIALIZER_ID = 0;

        int nextSerializerId = 1;

        /// <summary>
        /// The two maps are kept in step: every bind adds to both and every unbind removes from
        /// both.
        /// </summary>
        Dictionary<VisibilityNode, ISerializer> nodeMap = new Dictionary<VisibilityNode, ISerializer>();
        Dictionary<int, VisibilityNode> idMap = new Dictionary<int, VisibilityNode>();

        /// <summary>
        /// The root's id is kept here rather than on its serializer, and UnbindVisibilityRoot looks
        /// the root up by it.
        /// </summary>
        int rootId;
        public bool rootDirty;
        public bool groupsDirty;

        /// <summary>
        /// Hands out the current counter value and advances it, skipping 0. It loops until it finds
        /// an id that is not held in idMap.
        /// </summary>
        private int AllocSerializerId()
        {
            do {
                // Get the next ID
                int id = nextSerializerId;

                // Increment and wrap at int.maxValue + 1
                nextSerializerId++;
                if (nextSerializerId == INVALID_SERIALIZER_ID)
                {
                    nextSerializerId++;
                }

                // Make sure the ID has not been used
                if (!idMap.ContainsKey(id))
                {
                    // Ids still in idMap are passed over, which can only happen after the counter
                    // has wrapped back to them.
                    return id;
                }
            } while (true);
        }

        int NodeCompare(VisibilityNode n0, VisibilityNode n1)
        {
            // Sort key first: keys 2 and 5 give -3, so the first node sorts earlier. With equal
            // keys the names decide through string.Compare.
            int sk = (int)n0.sortKey - (int)n1.sortKey;
            if (sk != 0)
            {
                return sk;
            }

            return string.Compare(n0.name, n1.name);
        }

        int RowCompare(VisibilityRowSerializer r0, VisibilityRowSerializer r1)
        {
            // The casts require the Ex subclasses; every row and group serializer created in this
            // class is one.
            return NodeCompare(((VisibilityRowSerializerEx)r0).node, ((VisibilityRowSerializerEx)r1).node);
        }

        int GroupCompare(VisibilityGroupSerializer g0, VisibilityGroupSerializer g1)
        {
            return NodeCompare(((VisibilityGroupSerializerEx)g0).node, ((VisibilityGroupSerializerEx)g1).node);
        }

        void SortRows(List<VisibilityRowSerializer> rowList)
        {
            rowList.Sort(RowCompare);
            // Only rowIndex is renumbered here; groupIndex is left as it is.
            UpdateRowIndices(rowList);
        }

        void SortGroups(List<VisibilityGroupSerializer> groupList)
        {
            groupList.Sort(GroupCompare);
            // After sorting, groups whose position changed get a new groupIndex, and their rows
            // get it too.
            UpdateGroupIndices(groupList);
        }

        void UpdateRowIndices(List<VisibilityRowSerializer> rowList, int groupIndex)
        {
            for (int i = 0; i < rowList.Count; i++)
            {
                rowList[i].groupIndex = groupIndex;
                rowList[i].rowIndex = i;
            }
        }

        void UpdateRowIndices(List<VisibilityRowSerializer> rowList)
        {
            for (int i = 0; i < rowList.Count; i++)
            {
                rowList[i].rowIndex = i;
            }
        }

        void UpdateGroupIndices(List<VisibilityGroupSerializer> groupList)
        {
            // Scan the group list, updating any entries that have changed positions in the array.
            for (int i = 0; i < groupList.Count; i++)
            {
                VisibilityGroupSerializer gs = groupList[i];
                // Groups already at the right index are skipped together with their rows.
                if (gs.groupIndex != i)
                {
                    groupList[i].groupIndex = i;
                    if (gs.rows != null)
                    {
                        // Update all indices for this entire row if the group id has changed.
                        UpdateRowIndices(gs.rows, i);
                    }
                }
            }
        }

        void UpdateRowFromNode(VisibilityNode node, VisibilityRowSerializer serializer)
        {
            serializer.name = node.name;
            serializer.visible = node.visible;
        }

        void OnRowNodeUpdated(VisibilityNode node)
        {
            // nodeMap must contain the node; an unbound node makes this lookup throw
            // KeyNotFoundException.
            VisibilityRowSerializer vrs = (VisibilityRowSerializer)nodeMap[node];
            UpdateRowFromNode(node, vrs);
        }

        /// <summary>
        /// Row binding sets no dirty flag, and later row updates only overwrite the name and
        /// visibility.
        /// </summary>
        void BindVisibilityRow(VisibilityNode node, VisibilityRowSerializer serializer)
        {
            // Allocate an ID
            serializer.id = AllocSerializerId();

            // Build maps
            idMap[serializer.id] = node;
            nodeMap[node] = serializer;

            // Init
            UpdateRowFromNode(node, serializer);

            // Hook updates
            node.OnNodeUpdated += OnRowNodeUpdated;
        }

        void UnbindVisibilityRow(VisibilityRowSerializer serializer)
        {
            VisibilityNode node;
            // An id that is not bound is ignored.
            if (idMap.TryGetValue(serializer.id, out node))
            {
                idMap.Remove(serializer.id);
                nodeMap.Remove(node);
                node.OnNodeUpdated -= OnRowNodeUpdated;
            }
        }

        void UpdateGroupFromNode(VisibilityNode node, VisibilityGroupSerializer serializer)
        {
            serializer.name = node.name;
            serializer.SetVisible(node.visible);
            // Group changes raise groupsDirty; row updates set no flag.
            groupsDirty = true;
        }

        void UpdateRootFromNode(VisibilityNode node, VisibilityUISerializer serializer)
        {
            serializer.name = node.name;
            // The serializer's spaceId comes from the root node's id, so the panel rebuilds when
            // the bound root changes.
            serializer.spaceId = node.id;
            rootDirty = true;
        }

        void OnRootNodeUpdated(VisibilityNode node)
        {
            VisibilityUISerializer vrus = (VisibilityUISerializer)nodeMap[node];
            UpdateRootFromNode(node, vrus);
        }

        void OnRootChildrenUpdated(VisibilityNode node, VisibilityNode child, bool added)
        {
            VisibilityUISerializer vrus = (VisibilityUISerializer)nodeMap[node];
            if (added)
            {
                // The new group is appended with its index equal to the current count; the sort
                // below decides its final index.
                var groupSerializer = new VisibilityGroupSerializerEx { groupIndex = vrus.groups.Count, node = child };
                groupSerializer.groupIndex = vrus.groups.Count;
                vrus.groups.Add(groupSerializer);
                BindVisibilityGroup(child, groupSerializer);
            }
            else
            {
                VisibilityGroupSerializer groupSerializer = (VisibilityGroupSerializer)nodeMap[child];
                UnbindVisibilityGroup(groupSerializer);
                vrus.groups.Remove(groupSerializer);
            }
            // Runs after both adding and removing, so group indices stay contiguous from 0.
            SortGroups(vrus.groups);
        }

        /// <summary>
        /// Public entry point: binds the root, each of its children as a group, and each group's
        /// children as rows, all in one pass.
        /// </summary>
        public void BindVisibilityRoot(VisibilityNode node, VisibilityUISerializer serializer)
        {
            // Allocate an ID
            rootId = AllocSerializerId();

            // Build maps
            idMap[rootId] = node;
            nodeMap[node] = serializer;

            // Init
            UpdateRootFromNode(node, serializer);

            // Hook updates
            node.OnNodeUpdated += OnRootNodeUpdated;
            node.OnChildrenUpdated += OnRootChildrenUpdated;

            // Add Space objects
            if (node.children != null)
            {
                foreach (VisibilityNode child in node.children)
                {
                    var groupSerializer = new VisibilityGroupSerializerEx { node = child };
                    // Provisional index by append order; SortGroups below renumbers any group that
                    // moved.
                    groupSerializer.groupIndex = serializer.groups.Count;
                    BindVisibilityGroup(child, groupSerializer);
                    serializer.groups.Add(groupSerializer);
                }
                SortGroups(serializer.groups);
            }
        }

        public void UnbindVisibilityRoot()
        {
            VisibilityNode node;
            // Does nothing when no root is bound.
            if (idMap.TryGetValue(rootId, out node))
            {
                VisibilityUISerializer vrus = (VisibilityUISerializer)nodeMap[node];
                idMap.Remove(rootId);
                nodeMap.Remove(node);
                node.OnNodeUpdated -= OnRootNodeUpdated;
                node.OnChildrenUpdated -= OnRootChildrenUpdated;
                rootId = INVALID_SERIALIZER_ID;

                List<VisibilityGroupSerializer> groupList = vrus.groups;
                for (int i = 0; i < groupList.Count; i++)
                {
                    // Each group is unbound before the list is cleared.
                    UnbindVisibilityGroup(groupList[i]);
                }
                groupList.Clear();
            }
        }

        void OnGroupNodeUpdated(VisibilityNode node)
        {
            VisibilityGroupSerializer vrus = (VisibilityGroupSerializer)nodeMap[node];
            UpdateGroupFromNode(node, vrus);
        }

        void OnGroupChildrenUpdated(VisibilityNode node, VisibilityNode child, bool added)
        {
            VisibilityGroupSerializer vrgs = (VisibilityGroupSerializer)nodeMap[node];
            if (added)
            {
                var rowSerializer = new VisibilityRowSerializerEx { node = child };
                // Appended at the end with the group's current index, then re-sorted below with
                // the other rows.
                rowSerializer.rowIndex = vrgs.rows.Count;
                rowSerializer.groupIndex = vrgs.groupIndex;
                vrgs.rows.Add(rowSerializer);
                BindVisibilityRow(child, rowSerializer);
            }
            else
            {
                VisibilityRowSerializer rowSerializer = (VisibilityRowSerializer)nodeMap[child];
                UnbindVisibilityRow(rowSerializer);
                vrgs.rows.Remove(rowSerializer);
            }
            // Re-sorting after a removal also closes the gap left in rowIndex.
            SortRows(vrgs.rows);
        }

        void BindVisibilityGroup(VisibilityNode node, VisibilityGroupSerializer serializer)
        {
            // Allocate an ID
            serializer.id = AllocSerializerId();

            // Build maps
            idMap[serializer.id] = node;
            nodeMap[node] = serializer;

            // Init
            UpdateGroupFromNode(node, serializer);

            // Hook updates
            node.OnNodeUpdated += OnGroupNodeUpdated;
            node.OnChildrenUpdated += OnGroupChildrenUpdated;

            // Add Space objects
            if (node.children != null)
            {
                foreach (VisibilityNode child in node.children)
                {
                    var rowSerializer = new VisibilityRowSerializerEx { node = child };
                    // The row is bound before its indices are set; SortRows below renumbers
                    // rowIndex anyway.
                    BindVisibilityRow(child, rowSerializer);
                    rowSerializer.rowIndex = serializer.rows.Count;
                    // Rows take the group's index at bind time; UpdateGroupIndices rewrites it if
                    // the group later moves.
                    rowSerializer.groupIndex = serializer.groupIndex;
                    serializer.rows.Add(rowSerializer);
                }
                SortRows(serializer.rows);
            }
        }

        void UnbindVisibilityGroup(VisibilityGroupSerializer serializer)
        {
            VisibilityNode node;
            // An unknown id is ignored, so unbinding twice does nothing.
            if (idMap.TryGetValue(serializer.id, out node))
            {
                idMap.Remove(serializer.id);
                nodeMap.Remove(node);
                node.OnNodeUpdated -= OnGroupNodeUpdated;
                node.OnChildrenUpdated -= OnGroupChildrenUpdated;
                // Removal also marks the groups dirty so the change is noticed.
                groupsDirty = true;
            }
        }

        /// <summary>
        /// Write path from the panel: sets the node's visible flag by serializer id. Ids that are
        /// not bound, including 0, are ignored.
        /// </summary>
        public void SetVisibility(int serializerId, bool visible)
        {
            VisibilityNode node;
            if (idMap.TryGetValue(serializerId, out node))
            {
                node.visible = visible;
            }
        }
    }
}
