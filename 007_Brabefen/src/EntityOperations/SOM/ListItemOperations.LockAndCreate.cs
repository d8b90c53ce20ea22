/*
 * Registers event locks for list items with the operation host and creates list items in a target
 * list. LockEntity picks a set of event numbers from the incoming EventId. In its general branch
 * it locks keys for the list, its web, related users, the new entity's lock string, the target
 * item and companion master-page files. The four-argument lockEntity turns an item into two keys,
 * one a user or item id and one a URL or name, and locks both under the item's parent list id.
 * CreateEntity validates the incoming entity, then either builds a folder and list item or adds a
 * file to a document library. CreateCheckedOutFieldUpdated rebuilds one field from the latest item
 * as seen by the user who has the file checked out.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Text;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Security;

using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;

using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Microsoft.SharePoint.Meetings;
using Brabefen.Replicator.Utilities;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Brabefen.EntityOperations.SOM
{
    public partial class ListItemOperations : OperationBase
    {
        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            ReplicatorListItemEntity lOldEntity = (ReplicatorListItemEntity)OldEntity;
            ReplicatorListItemEntity lNewEntity = (ReplicatorListItemEntity)NewEntity;
            ReplicatorListItemEntity lTargetEntity = (ReplicatorListItemEntity)TargetEntity;
            ReplicatorListEntity lListEntity = (ReplicatorListEntity)ParentEntity;
            ReplicatorWebEntity lWebEntity = lListEntity == null ? null : lListEntity.ParentWeb;

            // queueEvent ends up true only when the host allows queued events and IgnoreEvent is
            // false. It is passed negated as IgnoreEvent for the event 7 locks below, so those
            // locks ignore the event whenever it will not be queued.
            bool queueEvent = !IgnoreEvent && OperationHost.AllowQueueEvents;
            if (OperationHost.AllowQueueEvents)
                queueEvent = !IgnoreEvent;

            // Event 8 locks the target under events 2 and 8 without ignoring them; nothing is
            // locked when there is no target.
            if (EventId == 8 )
            {
                if (lTargetEntity != null)
                {
                    lockEntity( 2, lTargetEntity, false, ForceAdded);
                    lockEntity(8, lTargetEntity, false, ForceAdded);
                }
            }
            else if( EventId == 2 || EventId == 7 || EventId == 950 )
            {
                // For events 2, 7 and 950 only events 2 and 7 are locked; a null target is
                // tolerated because lockEntity returns early on null.
                lockEntity( 2, lTargetEntity, !queueEvent, ForceAdded);
                lockEntity( 7, lTargetEntity, !queueEvent, ForceAdded);
            }
            else
            {
                // In the general branch lListEntity and lWebEntity are dereferenced without
                // checks, so this branch needs a parent list. The first add lock is keyed by the
                // id of the web's current user.
                OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemAdd, lListEntity.EntityId, lWebEntity.GetSPWeb().CurrentUser.ID.ToString(), true, ForceAdded);

                SPUser lUser = null;
                try
                {
                    // Author lookup failures are swallowed and leave lUser null.
                    lUser = lNewEntity.GetAuthor(lWebEntity.ParentSite, OperationHost).PlatformEntity as SPUser;
                }
                catch { }
                // With ReMapUserToContainerOwner set, a missing author falls back to the site
                // owner, so the add lock below is keyed by the owner's id.
                if( OperationHost.ReMapUserToContainerOwner && lUser == null )
                {
                    try { lUser = lWebEntity.GetSPWeb().Site.Owner; }
                    catch { }
                }
                try
                {
                    // If lUser is still null, the resulting NullReferenceException is caught and
                    // this lock is skipped.
                    OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemAdd, lListEntity.EntityId, lUser.ID.ToString(), true, ForceAdded);
                }
                catch { }

                // Items in meeting workspace webs are also locked by their meeting instance id;
                // failures are ignored.
                if (SPMeeting.IsMeetingWorkspaceWeb(lWebEntity.GetSPWeb()))
                {
                    try
                    {
                        OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemAdd, lListEntity.EntityId, lNewEntity.MeetingInstanceId, true, ForceAdded);
                    }
                    catch { }
                }

                if( lNewEntity != null )
                {
                    // The new entity's lock string is locked under the add, update and folder-add
                    // events on the list.
                    OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemAdd, lListEntity.EntityId, lNewEntity.LockString, true, ForceAdded);
                    OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemUpdate, lListEntity.EntityId, lNewEntity.LockString, true, ForceAdded);
                    OperationHost.LockEntity((int)EventIds.ListItemEvents.FolderAdd, lListEntity.EntityId, lNewEntity.LockString, true, ForceAdded);
                }

                string lNT = string.Empty;
                // lNT is the Windows account name of the running process, not the SharePoint
                // current user.
                using( WindowsIdentity lWI = WindowsIdentity.GetCurrent() ) lNT = lWI.Name;
                try
                {
                    SPListItemCollection lOwnerItems = null;
                    SPList lUserGroupList = lWebEntity.GetSPWeb().Lists["User Information List"];
                    if( lUserGroupList != null )
                    {
                        SPQuery lQuery = new SPQuery();
                        // Contains matches substrings, so every user entry whose Name includes the
                        // account name gets a lock. The name is XML-escaped before it goes into
                        // the CAML.
                        lQuery.Query = @"   <Where>
                                        <Contains>
                                            <FieldRef Name='Name' />
                                            <Value Type='Text'>" + System.Security.SecurityElement.Escape( lNT ) + @"</Value>
                                        </Contains>
                                     </Where>";

                        lOwnerItems = lUserGroupList.GetItems( lQuery );
                    }

                    // Each matching user entry's ID is locked under event 1 on the list. An
                    // ArgumentException from the list lookup or the query skips this step without
                    // failing the whole lock.
                    if( lOwnerItems != null && lOwnerItems.Count > 0 )
                        for( int i = 0; i < lOwnerItems.Count; i++ )
                            OperationHost.LockEntity( 1, lListEntity.EntityId, lOwnerItems[i].ID.ToString(), true, ForceAdded );
                }
                catch( ArgumentException ) { }

                if( lTargetEntity != null )
                {
                    // The target is locked under the incoming EventId with the caller's
                    // IgnoreEvent, then under 1, 5, 6 and 9030 as ignored. Event 7 is ignored only
                    // when the event will not be queued.
                    lockEntity(EventId, lTargetEntity, IgnoreEvent, ForceAdded);
                    lockEntity( 1, lTargetEntity, true, ForceAdded);
                    lockEntity(5, lTargetEntity, true, ForceAdded);
                    lockEntity(6, lTargetEntity, true, ForceAdded);
                    lockEntity(7, lTargetEntity, !queueEvent, ForceAdded);
                    lockEntity(9030, lTargetEntity, true, ForceAdded);
                    // Files are identified by entity name and other items by title; that name is
                    // locked as a web part page update on the web.
                    string lName = lTargetEntity.GetSPListItem().File != null ? lTargetEntity.EntityName : lTargetEntity.Title;
                    if (lName != null)
                        OperationHost.LockEntity((int)EventIds.LookAndFeelEvents.WebPartPageUpdate, lWebEntity.EntityId, lName, true, ForceAdded);
                    //lock on file name
                    if (lTargetEntity.GetSPListItem().File != null)
                        OperationHost.LockEntity((int)EventIds.ListItemEvents.ListItemAdd, lListEntity.EntityId, lTargetEntity.EntityName, true, ForceAdded); 
                    
                    // In the master page catalog an .htm or .html file and a .js file with the
                    // same base name are paired, so locking one also locks the other.
                    if( lListEntity != null && lListEntity.GetSPList().BaseTemplate == SPListTemplateType.MasterPageCatalog && lTargetEntity.GetSPListItem().File != null )
                    {
                        SPFile lXailFile = lTargetEntity.GetSPListItem().File;
                        string sSearchFileExtension = string.Empty;

                        // Example: 'home.html' or 'home.htm' searches for 'home.js', and 'home.js'
                        // searches for 'home.html'. The switch is case-sensitive, so '.HTML' finds
                        // no partner.
                        switch( Path.GetExtension( lXailFile.Name ) )
                        {
                            case ".htm":
                            case ".html":
                                sSearchFileExtension = "js";
                                break;
                            case ".js":
                                sSearchFileExtension = "html";
                                break;
                        }

                        if( !string.IsNullOrEmpty( sSearchFileExtension ) )
                        {
                            ReplicatorListItemEntity lMatch = null;
                            try
                            {
                                // If the lookup throws ArgumentException before lMatch is
                                // assigned, lMatch stays null and no partner lock is made.
                                SPFile lCheckFile = lXailFile.ParentFolder.Files[string.Format( "{0}.{1}", Path.GetFileNameWithoutExtension( lXailFile.Name ), sSearchFileExtension )];
                                lMatch = new ReplicatorListItemEntity();
                                lMatch.SetSPListItem( lListEntity, lCheckFile.Item );
                            }
                            catch( ArgumentException ) { }

                            if( lMatch != null )
                                lockEntity(1, lMatch, true, ForceAdded);
                        }
                    }

                    // Final locks go under 3, 4 and 1; event 1 was already locked above and is
                    // locked again here.
                    lockEntity(3, lTargetEntity, true, ForceAdded);
                    lockEntity(4, lTargetEntity, true, ForceAdded);
                    lockEntity(1, lTargetEntity, true, ForceAdded);
                }

                if( lListEntity != null )
                {
                    bool lXml = lListEntity.GetSPList().BaseTemplate == SPListTemplateType.MasterPageCatalog;
                    // For an empty list or the master page catalog, the list update and list add
                    // events are locked on the web, keyed by the list title.
                    if( lListEntity.GetSPList().ItemCount == 0 || lXml )
                    {
                        OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, lWebEntity.EntityId, lListEntity.Title, true, ForceAdded);
                        OperationHost.LockEntity((int)EventIds.ListEvents.ListAdd, lWebEntity.EntityId, lListEntity.Title, true, ForceAdded);
                    }

                    if (lXml)
                    {
                        // The view add and update locks for the master page catalog use an empty
                        // key.
                        OperationHost.LockEntity((int)EventIds.ViewEvents.ViewAdd, lListEntity.EntityId, string.Empty, true, ForceAdded);
                        OperationHost.LockEntity((int)EventIds.ViewEvents.ViewUpdate, lListEntity.EntityId, string.Empty, true, ForceAdded);
                    }

                    if (lListEntity.GetSPList().BaseTemplate == SPListTemplateType.DiscussionBoard && lListEntity.GetSPList().ItemCount == 0 && lListEntity.GetSPList().ItemCount == 1)
                        OperationHost.LockEntity((int)EventIds.ListEvents.ListUpdate, lWebEntity.EntityId, lListEntity.Title, true, ForceAdded);
                }
            }
        }

        /// <summary>
        /// Returns a field only when fieldName matches an entry of CheckedOutUpdatedFields,
        /// ignoring case, and the item's file has a checked-out user; otherwise returns null.
        /// </summary>
        protected SOM.FieldTypes.Field CreateCheckedOutFieldUpdated(string fieldName, ReplicatorListItemEntity listItemEntity )
        {
            SOM.FieldTypes.Field lField = null;

            foreach( string fld in CheckedOutUpdatedFields )
            {
                try
                {
                    // ToLower on both sides makes the match case-insensitive; a null entry or a
                    // null fieldName throws, and the catch moves on to the next name.
                    if( fld.ToLower() == fieldName.ToLower() )
                    {
                        SPListItemVersion lLatestListItemVersion = listItemEntity.GetSPListItemVersion();
                        SPFile lFile = lLatestListItemVersion.ListItem.File;
                        SPUser lCheckedOutUser = null;

                        // On WSS 3.0 the user comes from CheckedOutBy; other versions read a
                        // CheckedOutByUser property through WSSVersionHelper.
                        if( WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30 )
                            lCheckedOutUser = lFile.CheckedOutBy;
                        else
                            lCheckedOutUser = WSSVersionHelper.GetPropertyValue<SPUser>( lFile, "CheckedOutByUser" );

                        // The site is opened with the checked-out user's token, and the item is
                        // reloaded there by list title and unique id, so the field is read in that
                        // user's context. Both site and web are disposed after the field is built.
                        if( lCheckedOutUser != null )
                            using( SPSite lSite = new SPSite( listItemEntity.GetSPListItem().Web.Url, lCheckedOutUser.UserToken ) )
                                using( SPWeb lListItemWeb = lSite.OpenWeb() )
                                {
                                    ReplicatorWebEntity lWeb = listItemEntity.ParentList.ParentWeb;
                                    SPListItem lLatestListItem = lListItemWeb.Lists[lLatestListItemVersion.ListItem.ParentList.Title].GetItemByUniqueId( listItemEntity.GetSPListItem().UniqueId );
                                    SPField lListItemField = lLatestListItem.Fields[fieldName];

                                    ReplicatorListItemEntity lUpdatedItem = new ReplicatorListItemEntity();
                                    lUpdatedItem.PlatformEntity = lLatestListItem;

                                    lField = FieldFactory.Create( OperationHost.Connection, lWeb, lListItemField, lUpdatedItem, false, OperationHost );
                                }

                        // The loop stops at the first matching name even when no field was built;
                        // an exception instead continues with the later names.
                        break;
                    }
                }
                catch
                {
                    //If we can't get the the field we want to update we will just move on.
                    continue;
                }
            }

            return lField;
        }

        /// <summary>
        /// Used For for locking parts of the Entity.  SPListItems do not have fields accessible until they are
        /// added to SharePoint.  Since SOM lock's first and then adds, it must check to see if the list item
        /// is added to SPListItem and then lock accordingly
        /// </summary>
        /// <summary>
        /// Locks the item under the event so that the change being made is ignored when it comes
        /// back as an event; the lock is not force-added.
        /// </summary>
        public void lockEntity(int EventId, IEntity TargetEntity)
        {
            lockEntity(EventId, TargetEntity, true, false);
        }

        public void lockEntity(int EventId, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded )
        {
            if( TargetEntity != null )
            {
                // The target must be a ReplicatorListItemEntity; a null target or one without a
                // platform list item makes no lock.
                SPListItem lTargetPlatformEntity = ((ReplicatorListItemEntity)TargetEntity).GetSPListItem();

                if( lTargetPlatformEntity != null )
                {
                    string id = string.Empty;
                    // Events 0 and 5 key the first lock by the user id resolved from the item's
                    // Editor value, and by '0' if that fails. Other events use the item ID, or an
                    // empty key if reading it throws.
                    if( EventId == 0 || EventId == 5 )
                    {
                        try
                        {
                            ReplicatorUserEntity lUserEntity = new ReplicatorUserEntity();
                            lUserEntity.SetSPUser( ((ReplicatorListItemEntity)TargetEntity).ParentList.ParentWeb.ParentSite, (string)lTargetPlatformEntity["Editor"] );
                            id = lUserEntity.Id;
                        }
                        catch 
                        {
                            id = "0";
                        }
                    }
                    else
                    {
                        try
                        {
                            id = lTargetPlatformEntity.ID.ToString();
                        }
                        catch { }
                    }

                    // Each call makes two locks under the parent list id. The second uses the item
                    // URL for event 5, otherwise the entity name, otherwise it repeats the first
                    // key; failures in the second lock are ignored.
                    OperationHost.LockEntity(EventId, lTargetPlatformEntity.ParentList.ID, id, IgnoreEvent, ForceAdded);

                    try
                    {
                        if (EventId == 5)
                            id = lTargetPlatformEntity.Url;
                        else if (TargetEntity.EntityName != null)
                            id = TargetEntity.EntityName;

                        OperationHost.LockEntity(EventId, lTargetPlatformEntity.ParentList.ID, id, IgnoreEvent, ForceAdded);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Validates the new entity against the list, then creates it and returns the target
        /// entity; the new entity and the parent list must be non-null.
        /// </summary>
        public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEnity, IEntity ParentEntity)
        {            
            ReplicatorListItemEntity lOldEntity = (ReplicatorListItemEntity)OldEntity;
            ReplicatorListItemEntity lNewEntity = (ReplicatorListItemEntity)NewEnity;
            ReplicatorListItemEntity lTargetEntity = null;

            ReplicatorListEntity lListEntity = (ReplicatorListEntity)ParentEntity;

            ReplicatorWebEntity lWebEntity = lListEntity.ParentWeb;

            // A named content type that the list lacks stops the add with an error naming the item
            // and the content type.
            if( !string.IsNullOrEmpty( lNewEntity.ContentTypeName ) && lListEntity.GetSPList().ContentTypes[lNewEntity.ContentTypeName] == null )
                throw new ReplicatorException( ResourceText.GetString( "LIST_ITEM_ADD_CONTENT_TYPE_DNE", lNewEntity.Title, lNewEntity.ContentTypeName ) );

            // Outside document libraries, the meeting instance is replaced by the matching entity
            // found under the parent. If that entity has no list item, the add fails with a
            // warning.
            if( lNewEntity.MeetingInstance != null && lListEntity.GetSPList().BaseType != SPBaseType.DocumentLibrary)
            {
                lNewEntity.MeetingInstance = (ReplicatorListItemEntity)FindEntity(ParentEntity, lNewEntity.MeetingInstance, lNewEntity.MeetingInstance);

                if( ((ReplicatorListItemEntity)lNewEntity.MeetingInstance).GetSPListItem() == null )
                    throw new ReplicatorException( ResourceText.GetString( "MEETING_INSTANCE_MISSING" ), ReplicatorException.Level.Warning );
            }

            // An entity carrying only replicator keys has no content to add, so it is rejected.
            if( lNewEntity.OnlyContainsKeys )
                throw new ReplicatorException( ResourceText.GetString( "List item cannot be added because the event only contains Replicator Keys." ), false );

            //Validate attachment
            if( lNewEntity.Type == ListItemEntityType.Attachment && lNewEntity.Attachments == null )
                throw new ReplicatorException( ResourceText.GetString( "ATTACHMENT_IS_MISSING" ), false, true );

            //Validate Survey Entities
            string strAuthor = string.Empty;
            try
            {
                // Only single-response surveys are checked. When both Author and Editor are
                // present they are resolved to SPUser, and strAuthor holds the name being resolved
                // so the warning names the failing user. Otherwise a missing author or editor
                // entity defaults to the site owner.
                if( !lListEntity.GetSPList().AllowMultiResponses && lListEntity.GetSPList().BaseType == SPBaseType.Survey )
                {
                    if( lNewEntity.Author != null && lNewEntity.Editor != null )
                    {
                        strAuthor = lNewEntity.AuthorEntity.EntityName;
                        SPUser splAuthor = (SPUser)lNewEntity.GetAuthor( lWebEntity.ParentSite, OperationHost ).PlatformEntity;
                        strAuthor = lNewEntity.EditorEntity.EntityName;
                        SPUser splEditor = (SPUser)lNewEntity.GetEditor( lWebEntity.ParentSite, OperationHost ).PlatformEntity;
                    }
                    else
                    {
                        if( lNewEntity.AuthorEntity == null )
                        {
                            lNewEntity.AuthorEntity = new ReplicatorUserEntity();
                            ((ReplicatorUserEntity)lNewEntity.AuthorEntity).SetSPUser( lWebEntity.ParentSite, lWebEntity.ParentSite.GetSPSite().Owner );
                        }

                        if( lNewEntity.EditorEntity == null )
                        {
                            lNewEntity.EditorEntity = new ReplicatorUserEntity();
                            ((ReplicatorUserEntity)lNewEntity.EditorEntity).SetSPUser( lWebEntity.ParentSite, lWebEntity.ParentSite.GetSPSite().Owner );
                        }
                    }
                    checkForItemsFromAppPoolUser( lListEntity );
                }
            }
            catch
            {
                // Any failure in the survey checks, including a non-SPUser result in the casts,
                // becomes a warning; strAuthor is empty if the failure came before a name was
                // read.
                throw new ReplicatorException( ResourceText.GetString( "UNABLE_TO_ADD_SURVEY_ITEM", strAuthor, lListEntity.Title ), ReplicatorException.Level.Warning );
            }

            if( lListEntity.GetSPList().BaseType != SPBaseType.DocumentLibrary )
            {
                // Non-library items are placed in the folder from FolderPath;
                // createMissingParentFolders decides whether missing parent folders are created.
                SPFolder lSPFolder = createFolder( lWebEntity, lOldEntity, lNewEntity.FolderPath, lListEntity, createMissingParentFolders, false );

                try
                {
                    lTargetEntity = CreateListItem( lWebEntity, lSPFolder, lListEntity, lOldEntity, lNewEntity, SPFileSystemObjectType.File, lNewEntity.Title, true, true );
                }
                catch( Exception e )
                {
                    bool lThrowException = true;
                    // Only an inner COMException with code -2147217873 triggers one retry with the
                    // first CreateListItem flag set to false; any other error is rethrown
                    // unchanged.
                    if( e.InnerException != null && e.InnerException is COMException && ((COMException)e.InnerException).ErrorCode == -2147217873 )
                    {
                        lTargetEntity = CreateListItem( lWebEntity, lSPFolder, lListEntity, lOldEntity, lNewEntity, SPFileSystemObjectType.File, lNewEntity.Title, false, true );
                        lThrowException = false;
                    }

                    if( lThrowException ) throw;
                }
            }
            else
            {
                // Document library items are added as files, and the result is locked under event
                // 1 as ignored and not force-added.
                lTargetEntity = addFileToDocLib( lListEntity, lOldEntity, lNewEntity );
                lockEntity( 1, lTargetEntity, true, false );
            }
            return lTargetEntity;            
        }
    }
}
