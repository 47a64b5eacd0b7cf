using System;
using System.Collections.Generic;
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;
using Wild;
using Wild.Utils;

namespace Wild
{
    // Container for all of the static utility functions having to do with grouping and ungrouping
    public class Group : WildspaceComponent
    {
        public class GroupResults
        {
            public string groupId = "";
            public List<Content3dUpdate> oldContent = new List<Content3dUpdate>();
            public List<Content3dUpdate> newContent = new List<Content3dUpdate>();
        }

        // Calculates the average position of the selected items
        public static Vec3 GetSelectedCentroid(IReadOnlyList<Content3d> contentList)
        {
            // Starts at the origin, so an empty list or one with only nulls returns (0,0,0).
            Vec3 centroid = new Vec3(0, 0, 0);

            // Get a simple average of all the positions
            int count = 0;
            int selectedCount = contentList.Count;
            for (int i = 0; i < selectedCount; i++)
            {
                Content3d selectedItem = contentList[i];

                // Null entries are skipped and not counted, so they do not pull the average toward
                // the origin.
                if (selectedItem != null)
                {
                    centroid += selectedItem.position;
                    count++;
                }
            }

            // If there are multiple items, divide by the count
            if (count > 1)
            {
                // With zero or one counted item the sum is already the answer, so it is divided
                // only when count is above one. Example: (0,0,0) and (2,4,6) sum to (2,4,6), and
                // dividing by 2 gives (1,2,3).
                float invCount = count;
                centroid.X /= invCount;
                centroid.Y /= invCount;
                centroid.Z /= invCount;
            }

            return centroid;
        }

        /// <summary>
        /// Get the list of the SpaceObjectVCs for the provided content ids
        /// </summary>
        public static List<SpaceObjectVC> GetChildren(WorkspaceVC currentSpace, List<string> contentIds)
        {
            // Ids with no matching object are logged and dropped, so the result can be shorter
            // than contentIds.
            List<SpaceObjectVC> children = new List<SpaceObjectVC>(contentIds.Count);

            // For each of the content ids, get the SpaceObjectVC and add it to the children list
            foreach (string contentId in contentIds)
            {
                SpaceObjectVC child;
                if (currentSpace.objects.TryGetValue(contentId, out child))
                {
                    children.Add(child);
                }
                else
                {
                    Debug.LogWarning("Trying to group an item that doesn't exist");
                }
            }
            return children;
        }

        public static GroupResults GroupContent(WorkspaceVC currentSpace, List<IGroupable> contentGroupables)
        {
            List<string> contentIds = new List<string>(contentGroupables.Count);
            foreach (IGroupable contentGroupable in contentGroupables)
            {
                // groupableContent is the link when one is present, so the link's id is what gets
                // grouped.
                Content3d content = contentGroupable.groupableContent;
                contentIds.Add(content.id);
            }

            return GroupContent(currentSpace, contentIds);
        }

        public static GroupResults GroupContent(WorkspaceVC currentSpace, List<string> contentIds)
        {
            List<SpaceObjectVC> children = GetChildren(currentSpace, contentIds);

            return GroupContent(currentSpace.id,
                new ReadOnlyListFunctor<SpaceObjectVC, Content3d>(children, (vc) => vc.groupableContent));
        }


        // Create a new group with the specified children. Returns the group results.
        public static GroupResults GroupContent(string groupParentsId, IReadOnlyList<Content3d> contentList)
        {
            GroupResults groupResults = new GroupResults();
            Group3dUpdate groupUpdate = new Group3dUpdate();
            CommandBuilder commands = new CommandBuilder();
            List<Content3dUpdate> oldContent = new List<Content3dUpdate>(contentList.Count);
            List<Content3dUpdate> newContent = new List<Content3dUpdate>(contentList.Count);

            // Get where the group will be located
            Vec3 groupPosition = GetSelectedCentroid(contentList);

            // Set up the container for all the selected objects we will add
            groupUpdate.parentid = groupParentsId;
            groupUpdate.position = groupPosition;
            // The group has identity rotation and unit scale, so subtracting the group position
            // alone converts a child into group-local space.
            groupUpdate.rotation = PortSdk.PortVec(Quaternion.identity);
            groupUpdate.scale = PortSdk.PortVec(Vector3.one);

            // Create the node for all the grouped content
            commands.AddCreateContent((ContentUpdate)groupUpdate);

            // For each of the selected content, create a command to parent it and move it
            for (int i = 0; i < contentList.Count; i++)
            {
                Content3d content = contentList[i];

                // Record the group results
                Content3dUpdate oldContentUpdate = new Content3dUpdate(content.id);
                // These are the values from before any command runs, so a caller can put each item
                // back where it was.
                oldContentUpdate.position = content.position;
                oldContentUpdate.rotation = content.rotation;
                oldContentUpdate.scale = content.scale;
                oldContentUpdate.parentid = content.parentid;

                // Create the update content to parent the content into the group
                Content3dUpdate newContentUpdate = new Content3dUpdate(content.id);
                // Example: content at (3,0,0) with a centroid of (1,0,0) becomes (2,0,0) inside a
                // group placed at (1,0,0), so it keeps the same position.
                newContentUpdate.position = content.position - groupPosition;
                newContentUpdate.rotation = content.rotation;
                newContentUpdate.scale = content.scale;
                // This references the same id that is returned as groupId.
                newContentUpdate.parentid = groupUpdate.id;
                commands.AddUpdateAtomicContent(newContentUpdate);

                oldContent.Add(oldContentUpdate);
                newContent.Add(newContentUpdate);
            }

            // Run the commands
            PortSdk.Instance.port.RunCommands(commands);

            // Return the ids of all the stuff
            groupResults.groupId = groupUpdate.id;
            groupResults.oldContent = oldContent;
            groupResults.newContent = newContent;
            return groupResults;
        }
        /// <summary>
        /// groupTransform must have a parent, because each child is mapped into that parent's
        /// space. Children that are not Content3d get no update, but the group is deleted all the
        /// same.
        /// </summary>
        public static GroupResults UngroupContent(Group3d group, Transform groupTransform)
        {
            GroupResults groupResults = new GroupResults();
            Group3dUpdate newSpace = new Group3dUpdate();
            CommandBuilder commands = new CommandBuilder();
            List<Content3dUpdate> oldContent = new List<Content3dUpdate>(group.children.Count);
            List<Content3dUpdate> newContent = new List<Content3dUpdate>(group.children.Count);

            // Go through all the children and parent them, transforming them as needed
            foreach (Content child in group.children)
            {
                Content3d child3d = child as Content3d;
                if (child3d != null)
                {
                    // Record the old content
                    Content3dUpdate oldChildInfo = new Content3dUpdate(child3d.id);
                    oldChildInfo.parentid = child3d.parentid;
                    oldChildInfo.position = child3d.position;
                    oldChildInfo.rotation = child3d.rotation;
                    oldChildInfo.scale = child3d.scale;

                    // Transform the new child into the parents space
                    Content3dUpdate newChildInfo = new Content3dUpdate(child3d.id);
                    newChildInfo.parentid = group.parentid;

                    // Calculate the location the new child should be at
                    Vector3 newWorldPosition = groupTransform.TransformPoint(PortSdk.PortVec(child3d.position));
                    newChildInfo.position = PortSdk.PortVec(groupTransform.parent.InverseTransformPoint(newWorldPosition));

                    // Calculate the new rotation
                    Quaternion newWorldRotation = groupTransform.TransformRotation(PortSdk.PortVec(child3d.rotation));
                    newChildInfo.rotation = PortSdk.PortVec(groupTransform.parent.InverseTransformRotation(newWorldRotation));

                    // Calculate the new scale
                    newChildInfo.scale = PortSdk.PortVec(Vector3.Scale(PortSdk.PortVec(child3d.scale), groupTransform.localScale));

                    // Record the commands
                    commands.AddUpdateAtomicContent(newChildInfo);
                    oldContent.Add(oldChildInfo);
                    newContent.Add(newChildInfo); ;
                }
            }

            // Delete the group
            commands.AddDeleteContent(group.id);

            // Run all the commands
            PortSdk.Instance.port.RunCommands(commands);

            // Return the group results
            groupResults.groupId = group.id;
            groupResults.oldContent = oldContent;
            groupResults.newContent = newContent;
            return groupResults;
        }
        // Create a temporary object to parent the objects to while the position is updated.
        // This handles parents and their children and all of the corrections that need to be made when the object is moved.
        public static List<Content3dUpdate> UnparentContentFromGroup(Content3d groupContent, Transform spaceT)
        {
            // Create a temporary object to hold the new position of the children of the group
            GameObject tempGo = new GameObject("Temp");
            Transform groupT = tempGo.transform;
            // worldPositionStays is false, so the group's stored local pose is read relative to
            // spaceT.
            groupT.SetParent(spaceT, false);
            groupT.localPosition = PortSdk.PortVec(groupContent.position);
            groupT.localRotation = PortSdk.PortVec(groupContent.rotation);
            groupT.localScale = PortSdk.PortVec(groupContent.scale);

            // Transform all of the children of the group so they don't move when the group moves
            List<Content3dUpdate> updatedContent = TransformContentOutOfGroup(groupContent, groupT);

            // Delete the temporary group object
            UnityEngine.Object.Destroy(groupT.gameObject);
            return updatedContent;
        }
        private static List<Content3dUpdate> TransformContentOutOfGroup(Content3d groupContent, Transform groupT)
        {
            List<Content3dUpdate> updatedContent = new List<Content3dUpdate>();

            // Loop through all the children and there position from the oldParentTransform to the newParentTransform
            foreach (Content child in groupContent.children)
            {
                Content3d content = child as Content3d;
                if (content != null)
                {
                    Content3dUpdate childUpdate = new Content3dUpdate(child.id);

                    // Transform the position, rotation, and position of the new object into the space the group is moving to
                    Vector3 worldPosition = groupT.TransformPoint(PortSdk.PortVec(content.position));
                    childUpdate.position = PortSdk.PortVec(groupT.parent.InverseTransformPoint(worldPosition));

                    Quaternion worldRotation = groupT.TransformRotation(PortSdk.PortVec(content.rotation));
                    childUpdate.rotation = PortSdk.PortVec(groupT.parent.InverseTransformRotation(worldRotation));

                    childUpdate.scale = PortSdk.PortVec(Vector3.Scale(PortSdk.PortVec(content.scale), groupT.localScale));

                    updatedContent.Add(childUpdate);
                }
            }
            return updatedContent;
        }

        /// <summary>
        /// The delete for removedChildId is always queued, even when no child has that id.
        /// undoCommands is optional, and when it is given it gets the inverse of every forward
        /// edit.
        /// </summary>
        public static void DeleteChildAndRecenter(Group3d groupContent, string removedChildId, bool ungroupIfSingleChild,
            CommandBuilder commands, CommandBuilder undoCommands = null)
        {
            // Move the group to the center of everything else again
            var children = groupContent.children;
            var removedChildren = 0;
            Vec3 centroid = new Vec3(0, 0, 0);
            var childCount = children.Count;
            int content3dCount = 0;
            Quaternion rotation;
            Vector3 scale;
            int i;
            for (i = 0; i < childCount; ++i)
            {
                var content = children[i];
                // Every child with the removed id is counted, so duplicate ids all drop out of
                // remainingChildren.
                if (content.id == removedChildId)
                {
                    ++removedChildren;
                    continue;
                }

                // The centroid is in the group's local space and includes only the remaining
                // Content3d children.
                if (content is Content3d content3d)
                {
                    centroid += content3d.position;
                    ++content3dCount;
                }
            }

            int remainingChildren = childCount - removedChildren;
            commands.AddDeleteContent(removedChildId);
            // If nothing remains, the empty group is kept and only the child delete is undone.
            if (remainingChildren == 0)
            {
                // Account for last child being deleted
                if (undoCommands != null)
                    undoCommands.AddUndeleteContent(removedChildId);
                return;
            }

            rotation = PortSdk.PortVec(groupContent.rotation);
            scale = PortSdk.PortVec(groupContent.scale);

            // Should we delete the group and just have the child object?
            if (ungroupIfSingleChild && remainingChildren == 1)
            {
                // Exactly one child other than the removed one is left, so the loop returns on the
                // first one it finds.
                for (i = 0; i < childCount; ++i)
                {
                    var removeChildPartnet = children[i].id;
                    if (removeChildPartnet == removedChildId)
                        continue;
                    
                    
                    Content3d child = children[i] as Content3d;
                    ContentUpdate updatedParent;
                    if (undoCommands != null)
                    {
                        if (child is Content3d child3d)
                        {
                            Content3dUpdate newUpdate = new Content3dUpdate(removeChildPartnet);
                            newUpdate.parentid = groupContent.id;
                            newUpdate.position = child3d.position;
                            newUpdate.rotation = child3d.rotation;
                            newUpdate.scale = child3d.scale;
                            updatedParent = newUpdate;
                        }
                        else
                        {
                            updatedParent = new ContentUpdate(removeChildPartnet)
                            {
                                parentid = groupContent.id
                            };
                        }

                        // Undo order: bring back the group, then the removed child, then put the
                        // survivor back into the group with its old local pose.
                        undoCommands.AddUndeleteContent(groupContent.id);
                        undoCommands.AddUndeleteContent(removedChildId);
                        undoCommands.AddUpdateAtomicContent(updatedParent);
                    }

                    if (child is Content3d typedChild)
                    {
                        Content3dUpdate newUpdate = new Content3dUpdate(removeChildPartnet);
                        newUpdate.parentid = groupContent.parentid;

                        // Transform the local position/rotation/scale to parents coordinate system
                        newUpdate.position =
                            PortSdk.PortVec(rotation * Vector3.Scale(scale, PortSdk.PortVec(typedChild.position))) +
                            groupContent.position;
                        newUpdate.rotation = PortSdk.PortVec(rotation * PortSdk.PortVec(typedChild.rotation));
                        newUpdate.scale = PortSdk.PortVec(Vector3.Scale(scale, PortSdk.PortVec(typedChild.scale)));

                        updatedParent = newUpdate;
                    }
                    else
                    {
                        updatedParent = new ContentUpdate(removeChildPartnet)
                        {
                            parentid = groupContent.parentid
                        };
                    }

                    commands.AddUpdateAtomicContent(updatedParent);
                    // The survivor is reparented before the group is deleted.
                    commands.AddDeleteContent(groupContent.id);
                    return;
                }
            }

            // Calculate avg position of the children
            if (content3dCount > 1)
            {
                float count = content3dCount;
                centroid.X /= count;
                centroid.Y /= count;
                centroid.Z /= count;
            }

            // The local centroid is converted into the parent's space. Example: with scale 2, no
            // rotation and a centroid of (1,0,0), the group moves by (2,0,0).
            Vec3 worldCentroid = PortSdk.PortVec(rotation * Vector3.Scale(scale, PortSdk.PortVec(centroid)));

            // Move index group to that position
            Group3dUpdate newGroupPosition;
            if (undoCommands != null)
            {
                newGroupPosition = new Group3dUpdate(groupContent.id);
                newGroupPosition.position = groupContent.position;
                // The original positions are recorded before the forward updates, so undo restores
                // the pre-recenter layout.
                undoCommands.AddUpdateAtomicContent(newGroupPosition);
                undoCommands.AddUndeleteContent(removedChildId);
            }

            newGroupPosition = new Group3dUpdate(groupContent.id);
            newGroupPosition.position = groupContent.position + worldCentroid;
            commands.AddUpdateAtomicContent(newGroupPosition);

            // Recenter children
            for (int j = 0; j < childCount; ++j)
            {
                if (!(children[j] is Content3d content3d) || content3d.id == removedChildId)
                    continue;

                Content3dUpdate diff;
                if (undoCommands != null)
                {
                    diff = new Content3dUpdate(content3d.id);
                    diff.position = content3d.position;
                    undoCommands.AddUpdateAtomicContent(diff);
                }

                diff = new Content3dUpdate(content3d.id);
                // Shifting each child by the local centroid cancels the group's move, so the
                // children stay where they are in the world.
                diff.position = content3d.position - centroid;
                commands.AddUpdateAtomicContent(diff);
            }
        }
    }
}
