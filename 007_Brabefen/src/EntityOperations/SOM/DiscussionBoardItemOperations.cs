/*
 * Copies discussion board posts between lists. FillEntity reads a source item into a
 * DiscussionBoardItemEntity, recording whether it is a topic (a folder) and its folder path
 * relative to the list root. For versioned items at one fill level it also loads the parent post.
 * CreateEntity uses those values on the destination side: it creates or reuses the topic folder,
 * or creates a reply under the matched parent or under the topic folder found at the same path.
 * FolderPath carries the trailing slash that getListRelativePath adds, and CreateEntity strips it
 * before creating a new topic.
 */
using System;
using System.Xml;
using Brabefen.Entities;
using Brabefen.Replicator;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator.Entities;

namespace Brabefen.EntityOperations.SOM
{
    public class DiscussionBoardItemOperations : ListItemOperations
    {
        #region constructor

        public DiscussionBoardItemOperations()
        {
        }

        #endregion constructor

        #region overrides

        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag,
            string AdditionalData)
        {
            base.FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);

            var entity = (DiscussionBoardItemEntity) Entity;

            // Topics are stored as folders, so only items whose file system type is Folder count
            // as root posts.
            entity.IsRootPost = entity.GetSPListItem().FileSystemObjectType == SPFileSystemObjectType.Folder;

            if (entity.IsRootPost)
            {
                entity.FolderPath = getListRelativePath(entity.GetSPListItem().ParentList,
                    entity.GetSPListItem().Folder.ServerRelativeUrl);
            }

            // This is an equality test, not a flag check, so the parent is loaded only when the
            // level is exactly Contents plus ChildContainers. The recursive call below passes
            // Contents alone and never re-enters this branch, so only one level of parent is
            // loaded.
            if (FillLevel == (EntityFillLevel.Contents | EntityFillLevel.ChildContainers))
            {
                if (entity.PlatformEntity is SPListItemVersion &&
                    ((SPListItemVersion) entity.PlatformEntity).ListItem.Xml.Contains("ows_ParentItemID"))
                {
                    var parentList = ((DiscussionBoardItemEntity) Entity).ParentList;
                    var xml = ((SPListItemVersion) entity.PlatformEntity).ListItem.Xml;
                    var doc = new XmlDocument();
                    doc.LoadXml(xml);
                    // The parent ID is read as text from the item's raw XML and converted to int,
                    // so a non-numeric value makes Convert.ToInt32 throw.
                    var parentID = doc.DocumentElement.Attributes["ows_ParentItemID"].Value;
                    var newEntity = new DiscussionBoardItemEntity();
                    newEntity.SetSPListItem(parentList, parentList.GetSPList().GetItemById(Convert.ToInt32(parentID)));
                    FillEntity(newEntity, EntityFillLevel.Contents, EntityCustomFillLevelFlag, AdditionalData);
                    entity.ParentDiscussionBoardEntity = newEntity;
                }
            }
        }

        public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEnity, IEntity ParentEntity)
        {
            var oldEntity = (DiscussionBoardItemEntity) OldEntity;
            var newEntity = (DiscussionBoardItemEntity) NewEnity;
            DiscussionBoardItemEntity copyEntity = null;
            var parent = (ReplicatorListEntity) ParentEntity;
            // FolderPath is in getListRelativePath form, for example "Topic/", so destPath becomes
            // the destination root folder URL followed by "/Topic/".
            var destPath = parent.GetSPList().RootFolder.Url + "/" + newEntity.FolderPath;
            SPListItem item = null;

            if (newEntity.IsRootPost)
            {
                var folder = parent.ParentWeb.GetSPWeb().GetFolder(destPath);

                // A missing topic folder is created as a new discussion, and an existing one is
                // reused rather than duplicated.
                if (folder == null || (folder != null && !folder.Exists))
                {
                    var folderPath = newEntity.FolderPath;
                    // Drops the trailing slash that getListRelativePath adds, so "Topic/" becomes
                    // "Topic" before it names the new discussion.
                    if (folderPath != null && folderPath.Length > 0 && folderPath[folderPath.Length - 1] == '/')
                    {
                        folderPath = folderPath.Substring(0, folderPath.Length - 1);
                    }

                    item = SPUtility.CreateNewDiscussion(parent.GetAllItems(), folderPath);
                }
                else
                {
                    item = folder.Item;
                }
            }
            else if (newEntity.ParentDiscussionBoardEntity != null)
            {
                // Looks up the destination copy of the source parent so the reply attaches to it.
                var parentEntity = (DiscussionBoardItemEntity) FindEntity(parent, newEntity.ParentDiscussionBoardEntity,
                    newEntity.ParentDiscussionBoardEntity);
                item = SPUtility.CreateNewDiscussionReply((SPListItem) parentEntity.PlatformEntity);
                lockEntity(1, parentEntity, true, false);
            }
            else // child post without parent data: reply to the root post
            {
                var folder = parent.ParentWeb.GetSPWeb().GetFolder(destPath);

                // Without parent data, the reply goes under the topic folder at destPath, and if
                // that folder is absent a ReplicatorException is raised.
                if (folder.Exists)
                {
                    item = SPUtility.CreateNewDiscussionReply(folder.Item);
                }
                else
                {
                    throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_ROOT_DISCUSSION_ITEM"));
                }
            }

            if (item != null)
            {
                // The new item is saved before the copy entity is built and bound to it. If no
                // item was produced, the method returns null.
                item.Update();

                copyEntity = (DiscussionBoardItemEntity) createEntity(newEntity);
                copyEntity.SetSPListItem(parent, item);

                lockEntity(1, copyEntity, true, false);
            }

            return copyEntity;
        }

        /// <summary>
        /// Returns RelativePath with the list root prefix removed and a trailing slash added. For
        /// example, root "/sites/a/Lists/Talk" and path "/sites/a/Lists/Talk/Topic" give "Topic/".
        /// Empty and null input both return an empty string.
        /// </summary>
        private string getListRelativePath(SPList SourceList, string RelativePath)
        {
            if (RelativePath == string.Empty)
            {
                return string.Empty;
            }

            string serverRelativePath;
            string res = string.Empty;

            if (!string.IsNullOrEmpty(RelativePath))
            {
                // Paths starting with "HTTP" in any case are treated as absolute and compared against
                // the web URL instead of the server-relative root.
                if (RelativePath.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase))
                {
                    serverRelativePath = SourceList.ParentWeb.Url + "/" + SourceList.RootFolder.Url + "/";
                }
                else
                {
                    if (!RelativePath.StartsWith("/")) RelativePath = "/" + RelativePath;
                        serverRelativePath = SourceList.RootFolder.ServerRelativeUrl + "/";
                }

                if (!(RelativePath.EndsWith("/"))) RelativePath = RelativePath + "/";

                // A path outside the list root cannot be made relative, so it raises an error
                // instead of returning a wrong path.
                if (RelativePath.IndexOf(serverRelativePath) == -1)
                {
                    throw new ReplicatorException(ResourceText.GetString("UNABLE_DETERMINE_FLDR", new object[] {RelativePath}));
                }

                // Cuts by the prefix length, which relies on the prefix sitting at the start of
                // the path.
                res = RelativePath.Substring(serverRelativePath.Length);
            }

            return res;
        }

        #endregion
    }
}
