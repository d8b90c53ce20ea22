/*
 * Applies a replicated list item's changes to its matching target item and builds the CAML queries
 * used to find target items. UpdateEntity reloads the target, first deals with any existing
 * checkout, and then copies attachments, fields, metadata, content type and permissions onto the
 * in-memory item. It then saves: with versioning on, it saves and checks in repeatedly until the
 * target's version ID reaches the source's, then deletes the in-between versions it produced.
 * After saving it restores or releases the checkout and locks entity properties.
 * GenerateEntityDescription builds a display label; the query builders and findFile locate a
 * target item by key fields, parent item ID, unique ID or file path.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Xml;

using Brabefen.Entities;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint.Utilities;
using Lorvevex.Replicator.Utilities;
using System.IO;
using Brabefen.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM
{
    public partial class ListItemOperations : OperationBase
    {
        #region IEntityOperation Members

        /// <summary>
        /// Casts each argument to a replicator list item; an entity of another type throws
        /// InvalidCastException before any change. TargetEntity's parent must be a list, because
        /// the web and site are reached through it. A keys-only update and an approval-workflow
        /// match both return early with nothing saved. Otherwise every field, permission and
        /// version change is applied to the target's SPListItem before any save. That item is
        /// reloaded several times, so later steps always read the saved state rather than a stale
        /// copy.
        /// </summary>
        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
        {
            ReplicatorListItemEntity rstOldListItemEntity = (ReplicatorListItemEntity)OldEntity;
            ReplicatorListItemEntity rstNewListItemEntity = (ReplicatorListItemEntity)NewEntity;
            ReplicatorListItemEntity rstTargetListItemEntity = (ReplicatorListItemEntity)TargetEntity;

            ReplicatorListEntity rstListEntity = (ReplicatorListEntity)TargetEntity.ParentEntity;
            ReplicatorWebEntity rstWebEntity = rstListEntity.ParentWeb;
            ReplicatorSiteEntity rstSiteEntity = rstWebEntity.ParentSite;
            // Set only when the target file was already checked out on arrival. The item is
            // checked out again at the end in that case, and the final check-in skips it, so the
            // existing checkout survives the update.
            bool isCheckedOut = false;
            try
            {
                // Reloads the target before anything is read, so the checkout, version and
                // moderation checks below see its current stored state.
                rstTargetListItemEntity.Refresh();
                // A keys-only entity carries no content. Only the replicator keys are written
                // (last argument true) and nothing else is saved or versioned.
                if (rstNewListItemEntity.OnlyContainsKeys)
                {
                    setReplicatorKeys(rstNewListItemEntity, rstTargetListItemEntity, int.MinValue, true);
                    return rstTargetListItemEntity;
                }
                if (!IsNew)
                {
                    // When this check reports an approval workflow match, the target is returned
                    // unchanged and none of the later steps run.
                    if (checkForApprovalWorkFlow(rstNewListItemEntity, rstTargetListItemEntity))
                    {
                        return rstTargetListItemEntity;
                    }

                    // A target file that is already checked out is left checked out. The only
                    // possible change here is reassigning the checkout through revertCheckoutUser.
                    if ((rstTargetListItemEntity.GetSPListItem().File != null) && (rstTargetListItemEntity.GetSPListItem().File.CheckOutStatus != Microsoft.SharePoint.SPFile.SPCheckOutStatus.None))
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("UpdateEntity",
                                "File Checked Out");
                        }
                        isCheckedOut = true;
                        Microsoft.SharePoint.SPUser checkoutUser = null;
                        try
                        {
                            // Any failure while resolving the source editor is ignored and leaves
                            // checkoutUser null, which skips the checkout reassignment entirely.
                            checkoutUser = (Microsoft.SharePoint.SPUser)rstNewListItemEntity.GetEditor(rstWebEntity.ParentSite, OperationHost).PlatformEntity;
                        }
                        catch
                        {
                        }
                        if (checkoutUser != null)
                        {
                            bool hasPermissions = false;
                            try
                            {
                                // Asks whether the editor holds every base permission (FullMask).
                                // An SPException leaves hasPermissions false, so reassignment then
                                // depends only on the login match.
                                hasPermissions = rstTargetListItemEntity.GetSPListItem().DoesUserHavePermissions(checkoutUser,
                                    Microsoft.SharePoint.SPBasePermissions.FullMask);
                            }
                            catch (Microsoft.SharePoint.SPException)
                            {
                            }
                            // Logins are compared upper-cased, so the test ignores case.
                            // Reassignment happens only when someone other than the web's current
                            // user holds the checkout, and that holder is either the source editor
                            // or the editor has full permissions.
                            if ((rstTargetListItemEntity.GetSPListItem().File.CheckedOutBy.LoginName.ToUpper() != rstWebEntity.GetSPWeb().CurrentUser.LoginName.ToUpper()) &&
                                ((rstTargetListItemEntity.GetSPListItem().File.CheckedOutBy.LoginName.ToUpper() == checkoutUser.LoginName.ToUpper()) || (hasPermissions)))
                            {
                                if (GeneralSettings.TraceInfo)
                                {
                                    GeneralSettings.TraceExecution("Apply Event",
                                        "Reverting CheckOut User");
                                }
                                revertCheckoutUser(rstWebEntity, rstTargetListItemEntity);
                            }
                        }
                    }
                    else if ((rstTargetListItemEntity.GetSPListItem().File != null) && (rstListEntity.GetSPList().ForceCheckout))
                    {
                        // Under forced checkout, a file is checked out before it is edited unless
                        // the source marks it Customized as true. A null Customized counts as not
                        // customized.
                        if ((rstNewListItemEntity.Customized == null) || (!(bool)rstNewListItemEntity.Customized))
                        {
                            rstTargetListItemEntity.GetSPListItem().File.CheckOut();
                        }
                    }
                    // Reloads the item after any checkout change, so the attachment and field
                    // updates below act on the checked-out state.
                    rstTargetListItemEntity.Refresh();
                }

                // Attachments, fields and then permissions and metadata are applied to the
                // in-memory item. Nothing is stored until a saveListItem call below, so an
                // exception here leaves the target unsaved.
                updateItemAttachments(rstNewListItemEntity, rstTargetListItemEntity, IsNew);
                updateItemFields(rstNewListItemEntity, rstTargetListItemEntity);
                updatePermissions(IsNew, rstNewListItemEntity, rstTargetListItemEntity, rstListEntity, rstWebEntity, rstSiteEntity);

                // Writes the replicator keys as part of a full update (last argument false),
                // before the save that stores them.
                setReplicatorKeys(rstNewListItemEntity, rstTargetListItemEntity, int.MinValue, false);
                if (rstListEntity.GetSPList().BaseType ==
                Microsoft.SharePoint.SPBaseType.DocumentLibrary)
                {
                    // Only document libraries get the check-in comment as an item property. A null
                    // comment is stored as given.
                    rstTargetListItemEntity.GetSPListItem().Properties[CHECK_IN_COMMENT_PROPERTY_NAME] = rstNewListItemEntity.CheckInComment;
                }
                if (rstListEntity.GetSPList().EnableVersioning)
                {
                    // long.MinValue is the value kept when reading Versions fails. Because it is
                    // not above zero, the first save below still runs in that case.
                    long versionCount = long.MinValue;
                    try
                    {
                        versionCount = rstTargetListItemEntity.GetSPListItem().Versions.Count;
                    }
                    catch
                    {
                    }
                    if (rstNewListItemEntity.Version != null)
                    {
                        //if the baseItem has versions and it contains the version of the new Item the version is higher the the base version id then skip
                        if ((versionCount <= 0) || (rstTargetListItemEntity.GetSPListItem().Versions[0].VersionId < generateVersionID(rstNewListItemEntity.Version)))
                        {
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("ListItemEvent::updateItem",
                                    "Start - Update Item (Version Found)");
                            }
                            if (ShouldItemBeUpdated(rstWebEntity, rstNewListItemEntity, rstTargetListItemEntity.GetSPListItem()))
                            {
                                // Folders, targets whose moderation status differs from the
                                // source, and new items in lists with base template 1100 are saved
                                // with SystemOverwrite. Every other item uses Overwrite.
                                if (rstTargetListItemEntity.GetSPListItem().FileSystemObjectType == Microsoft.SharePoint.SPFileSystemObjectType.Folder)
                                {
                                    saveListItem(rstNewListItemEntity, rstWebEntity, rstTargetListItemEntity, true, true, false, ListItemUpdateType.SystemOverwrite, IsNew);
                                }
                                else
                                {
                                    if (!IsNew && rstListEntity.GetSPList().EnableModeration && ((int)rstTargetListItemEntity.GetSPListItem().ModerationInformation.Status != rstNewListItemEntity.ModerationStatus))
                                    {
                                        saveListItem(rstNewListItemEntity, rstWebEntity, rstTargetListItemEntity, true, true, false, ListItemUpdateType.SystemOverwrite, IsNew);
                                    }
                                    else if (IsNew && ((int)rstListEntity.GetSPList().BaseTemplate) == 1100)
                                    {
                                        saveListItem(rstNewListItemEntity, rstWebEntity, rstTargetListItemEntity, true, true, false, ListItemUpdateType.SystemOverwrite, IsNew);
                                    }
                                    else
                                    {
                                        saveListItem(rstNewListItemEntity, rstWebEntity, rstTargetListItemEntity, true, true, false, ListItemUpdateType.Overwrite, IsNew);
                                    }
                                }
                                // Locks the Created property after the save, and only when
                                // ShouldItemBeUpdated allowed that save.
                                lockEntity(Constants.EntityProperty.Created, rstTargetListItemEntity, true, false);
                            }
                        }
                    }
                    try
                    {
                        // Reads the version count again, because the save above may have added a
                        // version.
                        versionCount = rstTargetListItemEntity.GetSPListItem().Versions.Count;
                    }
                    catch
                    {
                    }
                    // The stepping loop runs only if the target still sits below the source
                    // version after the first save. When the first save already reached it, no
                    // intermediate versions are made.
                    if ((rstNewListItemEntity.Version != null) && (versionCount > 0) && (rstTargetListItemEntity.GetSPListItem().Versions[0].VersionId < generateVersionID(rstNewListItemEntity.Version)))
                    {
                        int version = generateVersionID(rstNewListItemEntity.Version);
                        int currVersion = generateVersionID(rstTargetListItemEntity.GetSPListItem().Versions[0].VersionLabel);
                        // int.MinValue stands for no previous version, so the previous-version
                        // exclusions below match nothing when the source has none.
                        int previousVersion = int.MinValue;
                        if (!string.IsNullOrEmpty(rstNewListItemEntity.PreviousVersion))
                        {
                            previousVersion = generateVersionID(rstNewListItemEntity.PreviousVersion);
                        }
                        // Holds the labels of versions created on the way up that are neither the
                        // source version nor its previous version. They are deleted once the loop
                        // ends.
                        ArrayList draftVersions = new ArrayList();
                        int lastVersion = int.MinValue;
                        //get major version
                        while (currVersion < version)
                        {
                            int maxMajorVersion = int.MinValue;
                            int currMajorVersion = int.MinValue;
                            maxMajorVersion = version / 512;
                            currMajorVersion = currVersion / 512;
                            // The quotient by 512 is used as the major number. For a target ID of
                            // 513 and a source ID of 1024, 513/512 = 1 is less than 1024/512 = 2.
                            // That makes this a major step even when the source is flagged minor.
                            bool isMajorVersion = rstNewListItemEntity.IsMajorVersion || (currMajorVersion < maxMajorVersion);
                            ListItemUpdateType listItemUpdateType = ListItemUpdateType.Update;

                            if (rstListEntity.GetSPList().EnableMinorVersions)
                            {
                                //test if we are performing undo publish state or undo check-out
                                if (isMajorVersion && !String.IsNullOrEmpty(rstNewListItemEntity.PreviousVersion) && generateVersionID(rstNewListItemEntity.PreviousVersion) != currVersion)
                                {
                                    listItemUpdateType = ListItemUpdateType.Overwrite;
                                }
                            }
                            // Re-reads the current version before saving. A label that is neither
                            // the target nor the previous version is recorded for deletion.
                            currVersion = generateVersionID(rstTargetListItemEntity.GetSPListItem().Versions[0].VersionLabel);
                            if (currVersion != version && currVersion < version && currVersion != previousVersion)
                            {
                                draftVersions.Add(rstTargetListItemEntity.GetSPListItem().Versions[0].VersionLabel);
                            }

                            saveListItem(rstNewListItemEntity, rstWebEntity, rstTargetListItemEntity, true, true, false, listItemUpdateType, IsNew);
                            // Fetches the item again by its Id after the save, so Versions[0]
                            // reflects the version that save created.
                            rstTargetListItemEntity.SetSPListItem(rstListEntity, rstListEntity.GetSPList().GetItemById(rstTargetListItemEntity.Id));

                            currVersion = generateVersionID(rstTargetListItemEntity.GetSPListItem().Versions[0].VersionLabel);

                            if (currVersion != version && currVersion < version && currVersion != previousVersion)
                            {
                                draftVersions.Add(rstTargetListItemEntity.GetSPListItem().Versions[0].VersionLabel);
                            }
                            // Leaves the loop before any check-in once the save alone reached or
                            // passed the source version.
                            if (currVersion >= version)
                            {
                                break;
                            }
                            // With minor versions on, a checked-out file is checked in, after
                            // locking Modified, as a major or minor check-in. A file that was not
                            // checked out is published instead when the source is a major version.
                            if (rstListEntity.GetSPList().EnableMinorVersions)
                            {
                                bool updateFile = true;
                                Microsoft.SharePoint.SPCheckinType checkInType = Microsoft.SharePoint.SPCheckinType.MajorCheckIn;
                                if (isMajorVersion)
                                {
                                    checkInType =
                                        Microsoft.SharePoint.SPCheckinType.MajorCheckIn;
                                }
                                else
                                {
                                    checkInType =
                                        Microsoft.SharePoint.SPCheckinType.MinorCheckIn;
                                }

                                if ((rstTargetListItemEntity.GetSPListItem().File != null) && (rstTargetListItemEntity.GetSPListItem().File.CheckOutStatus != Microsoft.SharePoint.SPFile.SPCheckOutStatus.None))
                                {
                                    lockEntity(Constants.EntityProperty.Modified, rstTargetListItemEntity, true, false);
                                    // The check-in type follows isMajorVersion, which also becomes
                                    // true when the major number still lags. A minor source step
                                    // can therefore be checked in as major to catch up.
                                    rstTargetListItemEntity.GetSPListItem().File.CheckIn(rstNewListItemEntity.CheckInComment, checkInType);
                                    updateFile = false;
                                }
                                if ((rstTargetListItemEntity.GetSPListItem().File != null) && updateFile)
                                {
                                    if (rstListEntity.GetSPList().EnableMinorVersions && rstNewListItemEntity.IsMajorVersion)
                                    {
                                        if (rstNewListItemEntity.CheckInComment == null)
                                        {
                                            // Publish receives an empty string in place of a null
                                            // check-in comment.
                                            rstNewListItemEntity.CheckInComment = string.Empty;
                                        }
                                        rstTargetListItemEntity.GetSPListItem().File.Publish(rstNewListItemEntity.CheckInComment);
                                    }
                                }
                                rstTargetListItemEntity.Refresh();
                                // For moderated lists, each major step is approved. The item is
                                // reloaded by its unique ID, its status is set to Approved, and it
                                // is saved with Update and no full field copy.
                                if (rstListEntity.GetSPList().EnableModeration && isMajorVersion)
                                {
                                    if (GeneralSettings.TraceInfo)
                                    {
                                        // These status reads exist only for tracing. Any failure
                                        // falls back to Draft and does not affect the update.
                                        Microsoft.SharePoint.SPModerationStatusType TargetStatus = Microsoft.SharePoint.SPModerationStatusType.Draft;
                                        Microsoft.SharePoint.SPModerationStatusType SourceStatus = Microsoft.SharePoint.SPModerationStatusType.Draft;
                                        try
                                        {
                                            TargetStatus = rstTargetListItemEntity.GetSPListItem().ModerationInformation.Status;
                                            SourceStatus = (Microsoft.SharePoint.SPModerationStatusType)rstNewListItemEntity.ModerationStatus;
                                        }
                                        catch
                                        {
                                        }
                                        GeneralSettings.TraceExecution("ListItemEvent::updateItem",
                                            "Setting Check",
                                            "Pre-Approval Status", string.Format("{0}:{1}", TargetStatus, SourceStatus), null);
                                    }
                                    rstTargetListItemEntity.SetSPListItem(rstListEntity, rstListEntity.GetSPList().GetItemByUniqueId(rstTargetListItemEntity.EntityId));
                                    rstTargetListItemEntity.GetSPListItem().ModerationInformation.Status = Microsoft.SharePoint.SPModerationStatusType.Approved;
                                    saveListItem(rstNewListItemEntity, rstWebEntity, rstTargetListItemEntity, false, false, false, ListItemUpdateType.Update, IsNew);
                                    if (GeneralSettings.TraceInfo)
                                    {
                                        Microsoft.SharePoint.SPModerationStatusType SourceStatus = Microsoft.SharePoint.SPModerationStatusType.Draft;
                                        try
                                        {
                                            SourceStatus = (Microsoft.SharePoint.SPModerationStatusType)rstNewListItemEntity.ModerationStatus;
                                        }
                                        catch
                                        {
                                        }
                                        GeneralSettings.TraceExecution("ListItemEvent::updateItem",
                                            "Setting Check",
                                            "Post-Approval Status", string.Format("{0}", SourceStatus), null);
                                    }
                                }
                            }
                            else
                            {
                                // Without minor versions, a checked-out file is only checked in;
                                // nothing is published or approved.
                                Microsoft.SharePoint.SPCheckinType checkInType = Microsoft.SharePoint.SPCheckinType.MajorCheckIn;
                                if (isMajorVersion)
                                {
                                    checkInType =
                                        Microsoft.SharePoint.SPCheckinType.MajorCheckIn;
                                }
                                else
                                {
                                    checkInType =
                                        Microsoft.SharePoint.SPCheckinType.MinorCheckIn;
                                }


                                if ((rstTargetListItemEntity.GetSPListItem().File != null) && (rstTargetListItemEntity.GetSPListItem().File.CheckOutStatus != Microsoft.SharePoint.SPFile.SPCheckOutStatus.None))
                                {
                                    lockEntity(Constants.EntityProperty.Modified, rstTargetListItemEntity, true, false);
                                    rstTargetListItemEntity.GetSPListItem().File.CheckIn(rstNewListItemEntity.CheckInComment, checkInType);
                                }
                            }
                            // Reloads the item by Id after the check-in and reads its newest
                            // version ID for the progress test.
                            rstTargetListItemEntity.SetSPListItem(rstListEntity, rstListEntity.GetSPList().GetItemById(rstTargetListItemEntity.Id));
                            currVersion = generateVersionID(rstTargetListItemEntity.GetSPListItem().Versions[0].VersionLabel);

                            // No progress since the previous pass ends the loop. For example, two
                            // passes both ending on ID 1024 while the target is 1536 stop here.
                            if (lastVersion == currVersion)
                            {
                                break;
                            }
                            lastVersion = currVersion;
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("ListItemEvent::updateItem",
                                    "End - Update Item Increment Version", currVersion + " - " + version, null);
                            }
                        }

                        // Deletes each recorded intermediate version. An exception for one label
                        // is ignored, so the remaining labels are still tried.
                        for (int draftCounter = 0; draftCounter < draftVersions.Count; draftCounter++)
                        {
                            string draftVersion = (string)draftVersions[draftCounter];
                            try
                            {
                                if (rstTargetListItemEntity.GetSPListItem().File != null)
                                {
                                    Microsoft.SharePoint.SPFileVersion fv = rstTargetListItemEntity.GetSPListItem().File.Versions.GetVersionFromLabel(draftVersion);
                                    if (fv != null)
                                    {
                                        // An older version is deleted directly. The current
                                        // version is first approved and saved, then deleted, set
                                        // back to Draft and saved, and finally overwritten with
                                        // the source fields.
                                        if (!fv.IsCurrentVersion)
                                        {
                                            fv.Delete();
                                        }
                                        else
                                        {
                                            rstTargetListItemEntity.GetSPListItem().ModerationInformation.Status = Microsoft.SharePoint.SPModerationStatusType.Approved;
                                            saveListItem(rstNewListItemEntity, rstWebEntity, rstTargetListItemEntity, false, false, false, ListItemUpdateType.Update, IsNew);
                                            fv.Delete();
                                            rstTargetListItemEntity.GetSPListItem().ModerationInformation.Status = Microsoft.SharePoint.SPModerationStatusType.Draft;
                                            saveListItem(rstNewListItemEntity, rstWebEntity, rstTargetListItemEntity, false, false, false, ListItemUpdateType.Update, IsNew);
                                            saveListItem(rstNewListItemEntity, rstWebEntity, rstTargetListItemEntity, true, true, false, ListItemUpdateType.Overwrite, IsNew);
                                        }
                                    }
                                }
                                else
                                {
                                    // Items without a file delete the matching version from the
                                    // item's own version collection instead.
                                    rstTargetListItemEntity.GetSPListItem().Versions.GetVersionFromLabel(draftVersion).Delete();
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                else
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("ListItemEvent::updateItem",
                            "Start - Update Item");
                    }
                    // Without versioning the item is saved once with Update, and no version
                    // stepping or draft cleanup takes place.
                    saveListItem(rstNewListItemEntity, rstWebEntity, rstTargetListItemEntity, true, true, false, ListItemUpdateType.Update, IsNew);
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("ListItemEvent::updateItem",
                            "End - Update Item");
                    }
                }

                // Runs after all saves, so an override acts on the item in its stored state.
                updateDocId(IsNew, rstNewListItemEntity, rstTargetListItemEntity, rstWebEntity, rstSiteEntity);


                //if newly added, and list forces checkout, then we should have handled it during save above, so check it in.  If not, its quicker to handle it now
                Microsoft.SharePoint.SPCheckinType checkInTypeFinal = Microsoft.SharePoint.SPCheckinType.MajorCheckIn;
                // A new file in a list that forces checkout is checked in here. It is a major
                // check-in when the source is major or the list has no minor versions, and a minor
                // one otherwise. Created and Modified are locked first.
                if (IsNew && rstListEntity.GetSPList().ForceCheckout && (rstTargetListItemEntity.GetSPListItem().File != null))
                {
                    lockEntity(Constants.EntityProperty.Created, rstTargetListItemEntity, true, false);
                    lockEntity(Constants.EntityProperty.Modified, rstTargetListItemEntity, true, false);

                    if (rstNewListItemEntity.IsMajorVersion || (!rstListEntity.GetSPList().EnableMinorVersions))
                    {
                        checkInTypeFinal = Microsoft.SharePoint.SPCheckinType.MajorCheckIn;
                    }
                    else
                    {
                        checkInTypeFinal = Microsoft.SharePoint.SPCheckinType.MinorCheckIn;
                    }

                    if (rstTargetListItemEntity.GetSPListItem().File.CheckOutStatus != Microsoft.SharePoint.SPFile.SPCheckOutStatus.None)
                    {
                        rstTargetListItemEntity.GetSPListItem().File.CheckIn(rstNewListItemEntity.CheckInComment, checkInTypeFinal);
                    }
                }

                // Checks the file out again when it had been checked out on arrival but a check-in
                // above released it.
                if (isCheckedOut && (rstTargetListItemEntity.GetSPListItem().File != null) && (rstTargetListItemEntity.GetSPListItem().File.CheckOutStatus == Microsoft.SharePoint.SPFile.SPCheckOutStatus.None))
                {
                    rstTargetListItemEntity.GetSPListItem().File.CheckOut();
                }

                // Any checkout left from this update, and not from before it, is checked in. The
                // type here follows only the source's major flag.
                if ((rstTargetListItemEntity.GetSPListItem().File != null) && (rstTargetListItemEntity.GetSPListItem().File.CheckOutStatus != Microsoft.SharePoint.SPFile.SPCheckOutStatus.None)
                    && !isCheckedOut)
                {
                    if (rstNewListItemEntity.IsMajorVersion)
                    {
                        checkInTypeFinal = Microsoft.SharePoint.SPCheckinType.MajorCheckIn;
                    }
                    else
                    {
                        checkInTypeFinal = Microsoft.SharePoint.SPCheckinType.MinorCheckIn;
                    }

                    rstTargetListItemEntity.GetSPListItem().File.CheckIn(rstNewListItemEntity.CheckInComment, checkInTypeFinal);
                }
                if (IsNew)
                {
                    //Prevent Item from re-versioning incase of immediate replicate.
                    lockEntity(Constants.EntityProperty.Created, rstTargetListItemEntity, true, false);
                    // Also locks the version ID. For files, a node-changed event keyed by the
                    // web's ID and the file name is locked as well.
                    lockEntity(Constants.EntityProperty.VersionID, rstTargetListItemEntity, true, false);
                    if (rstTargetListItemEntity.GetSPListItem().File != null)
                    {
                        OperationHost.LockEntity(
                            Constants.EntityEvent.NodeChanged,
                            rstWebEntity.EntityId,
                            rstTargetListItemEntity.GetSPListItem().File.Name,
                            true, false);
                    }
                }
                // Reloads before postUpdateItem, so that step sees everything saved and checked in
                // above.
                rstTargetListItemEntity.Refresh();
                postUpdateItem(rstWebEntity, rstListEntity, rstOldListItemEntity, rstNewListItemEntity, rstTargetListItemEntity, IsNew);
                //if everything else worked, and it was a task, then need to update the list of users in the workflow ourselves, since the platform will cause us to lose them
                if ((rstTargetListItemEntity != null))
                {
                    // The task check uses the content type name and needs a non-null content type.
                    // ThreeStateWorkflow runs only after postUpdateItem has finished.
                    if ((rstTargetListItemEntity.GetSPListItem().ContentType != null) && (rstTargetListItemEntity.GetSPListItem().ContentType.Name == Lorvevex.Replicator.WorkflowContentTypes.WorkflowTask))
                    {
                        ThreeStateWorkflow(rstWebEntity, rstTargetListItemEntity, false);
                    }
                }
                return rstTargetListItemEntity;
            }
            finally
            {
            }
        }

        /// <summary>
        /// In the base (SOM) case, updateDocId does not synchronize the document ID.
        /// </summary>
        protected virtual void updateDocId(bool IsNew, ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity targetListItemEntity, ReplicatorWebEntity ParentWeb, ReplicatorSiteEntity ParentSite)
        {
        }

        /// <summary>
        /// Builds a readable label for an item from its parent list title and item name. A missing
        /// parent list gives an empty title, for example "/Report.docx". Links lists use the first
        /// comma-separated part of the URL field, so a value of "target, description" yields "Title
        /// - target". When the item or its URL field is missing, the entity name is used. Master
        /// page catalog items are labelled "Title - Name", and all other items "Title/Name".
        /// </summary>
        public override string GenerateEntityDescription(IEntity Entity)
        {
            ReplicatorListItemEntity rstListItemEntity = (ReplicatorListItemEntity)Entity;

            string ParentListTitle = string.Empty;
            string result = string.Empty;
            if (rstListItemEntity.ParentList != null)
            {
                ParentListTitle = rstListItemEntity.ParentList.Title;
            }
            if (rstListItemEntity.ParentList != null && rstListItemEntity.ParentList.GetSPList().BaseTemplate == Microsoft.SharePoint.SPListTemplateType.Links)
            {
                Microsoft.SharePoint.SPListItem item = rstListItemEntity.GetSPListItem();
                string url = (item != null && item["URL"] != null) ? item["URL"].ToString().Split(',')[0] : rstListItemEntity.EntityName;
                result = string.Format("{0} - {1}", ParentListTitle, url);
            }
            else if (rstListItemEntity.ParentList != null && rstListItemEntity.ParentList.GetSPList().BaseTemplate == Microsoft.SharePoint.SPListTemplateType.MasterPageCatalog)
            {
                Microsoft.SharePoint.SPListItem item = rstListItemEntity.GetSPListItem();
                result = string.Format("{0} - {1}", ParentListTitle, rstListItemEntity.EntityName);
            }
            else
            {
                result = string.Format("{0}/{1}", ParentListTitle, rstListItemEntity.EntityName);
            }
            return result;
        }

        /// <summary>
        /// Despite the name, this does more than permissions. In order, it copies the property bag,
        /// stamps the arrival time and version into configured fields, sets the content type, and
        /// then syncs role assignments. Everything is written to the in-memory item only; the
        /// caller's later save stores it. A missing content type throws, which leaves the whole
        /// update unsaved.
        /// </summary>
        private void updatePermissions(bool IsNew, ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity
            targetListItemEntity, ReplicatorListEntity ParentList, ReplicatorWebEntity ParentWeb, ReplicatorSiteEntity ParentSite)
        {
            bool includePropertyBag = false;
            object returnValue = null;
            // The setting's result decides whether the source property bag is copied onto the
            // target.
            includePropertyBag = OperationHost.TestSetting(includePropertyBag,
                "Lorvevex.Replicator.EventHandlers.ListItemEvent",
                Constants.ListItemEventSettings.IncludePropertyBag.ToString(),
                out returnValue);

            //Attempt to update and of the system metadata
            if (includePropertyBag && NewListItemEntity.PropertyBag != null)
            {
                // The bag is reparented to the target item before Update, so its values are
                // written to the target and not the source.
                NewListItemEntity.PropertyBag.ParentEntity = targetListItemEntity;

                NewListItemEntity.PropertyBag.Update(true);
            }

            object fieldNameForArrivalDate = null;
            // The setting's out value is used as the field name. The local current time is written
            // to it, and an error such as a missing field is ignored.
            if (OperationHost.TestSetting(false, "Lorvevex.Replicator.EventHandlers.ListItemEvent",
                Constants.ListItemEventSettings.AddArrivalStamp.ToString(), out fieldNameForArrivalDate))
            {
                try
                {
                    targetListItemEntity.GetSPListItem()[(string)fieldNameForArrivalDate] = DateTime.Now;
                }
                catch
                {
                }
            }
            object fieldNameForVersion = null;
            // Writes the source version string into the configured field, only when the source has
            // a version. Errors are ignored.
            if (OperationHost.TestSetting(false, "Lorvevex.Replicator.EventHandlers.ListItemEvent", Constants.ListItemEventSettings.AddVersionStamp.ToString(), out fieldNameForVersion))
            {
                if (NewListItemEntity.Version != null)
                {
                    try
                    {
                        targetListItemEntity.GetSPListItem()[(string)fieldNameForVersion] = NewListItemEntity.Version;
                    }
                    catch
                    {
                    }
                }
            }
            if (!string.IsNullOrEmpty(NewListItemEntity.ContentTypeName))
            {
                // the content type info is there, set the content type

                Microsoft.SharePoint.SPContentType contentType = null;
                // go find the content type on the target and ignore the source content type id as we can't
                // know for sure it exists on the target side.
                contentType = ParentList.GetSPList().ContentTypes[NewListItemEntity.ContentTypeName];

                // check what the target content type is first
                string sTargetContentType = targetListItemEntity.GetSPListItem()["ContentType"] != null ? targetListItemEntity.GetSPListItem()["ContentType"].ToString() : "";

                // The lookup is by name within the target list. A missing name raises
                // ReplicatorException. Because no save has run yet, the item is left untouched.
                if (contentType == null)
                {
                    // The content type requested to assign does not exist.
                    // throw an error
                    throw new Brabefen.Replicator.ReplicatorException(
                        string.Format(
                            ResourceText.GetString("LIST_ITEM_UPDATE_CONTENT_TYPE_DNE"),
                            NewListItemEntity.Title,
                            NewListItemEntity.ContentTypeName));
                }
                else
                {
                    // content type exists, set it
                    // only update if we need to.
                    if (string.IsNullOrEmpty(sTargetContentType) ||
                        !sTargetContentType.Equals(contentType.Name))
                    {
                        // The name comparison is exact and case-sensitive. The content type ID is
                        // written every time, even when the name already matches.
                        targetListItemEntity.GetSPListItem()["ContentType"] = contentType.Name;
                    }
                    targetListItemEntity.GetSPListItem()["ContentTypeId"] = contentType.Id;
                }
            }


            // When the IgnorePermissionChanges configuration is true, inheritance and role
            // assignments are left as they are.
            if (!OperationHost.GetConfiguration<bool>("Replicator.Settings.ReplicationEvents.IgnorePermissionChanges"))
            {
                if (NewListItemEntity.HasUniquePermissions)
                {
                    // Breaking inheritance with true copies the inherited assignments onto the
                    // item; these are then reconciled against the source.
                    if (!(targetListItemEntity.GetSPListItem().HasUniqueRoleAssignments))
                    {
                        lockLookAndFeelEvents(ParentWeb, ParentList, targetListItemEntity);
                        targetListItemEntity.GetSPListItem().BreakRoleInheritance(true);
                    }
                    // A null Permissions array leaves the copied assignments untouched. An empty
                    // array skips all matching, so every existing assignment is removed below.
                    if (NewListItemEntity.Permissions != null)
                    {
                        Dictionary<string, Microsoft.SharePoint.SPPrincipal> EntitiesToDelete = new Dictionary<string, Microsoft.SharePoint.SPPrincipal>();
                        foreach (Microsoft.SharePoint.SPRoleAssignment ra in targetListItemEntity.GetSPListItem().RoleAssignments)
                        {
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("SecurableObjectEvent::ApplyEvent",
                                    "Enumerate Existing Role Assignment", ra.Member.Name);
                            }
                            string memberName = string.Empty;
                            // Users are keyed by login name and any other principal by group name.
                            // The same keys are later matched against each permission's member
                            // EntityName.
                            if (ra.Member is Microsoft.SharePoint.SPUser)
                            {
                                memberName = ((Microsoft.SharePoint.SPUser)ra.Member).LoginName;
                            }
                            else
                            {
                                memberName = ((Microsoft.SharePoint.SPGroup)ra.Member).Name;
                            }
                            // add each existing member only once
                            if (!EntitiesToDelete.ContainsKey(memberName))
                            {
                                EntitiesToDelete.Add(memberName, ra.Member);
                            }
                        }

                        // Role-event locking happens before any assignment is created, updated or
                        // removed.
                        lockRoleEvents(ParentWeb);
                        if (NewListItemEntity.Permissions != null && NewListItemEntity.Permissions.Length != 0)
                        {
                            PermissionOperations permissionMap = new PermissionOperations(OperationHost);
                            foreach (Brabefen.Entities.IPermissionEntity targetPermissionEntity in NewListItemEntity.Permissions)
                            {

                                // Each source permission is found on the target or, failing that,
                                // created. A creation error marks the operation status as Error
                                // and moves on to the next permission. A matched member is removed
                                // from the deletion set, so its existing assignment is kept.
                                Brabefen.Entities.IPermissionEntity newTargetPermissionEntity =
                                    (Brabefen.Entities.IPermissionEntity)permissionMap.FindEntity(targetListItemEntity, targetPermissionEntity, targetPermissionEntity);

                                // create entity if it does not exist
                                bool justCreated = false;
                                if (newTargetPermissionEntity == null)
                                {
                                    try
                                    {
                                        newTargetPermissionEntity = (Brabefen.Entities.IPermissionEntity)permissionMap.CreateEntity(targetPermissionEntity, targetPermissionEntity, targetListItemEntity);
                                        justCreated = true;
                                    }
                                    catch (Brabefen.Replicator.ReplicatorException rpe)
                                    {
                                        OperationHost.MarkStatus(Status.Error, rpe.Message);
                                    }
                                }
                                // apply update
                                if (newTargetPermissionEntity != null)
                                {
                                    permissionMap.UpdateEntity(targetPermissionEntity, targetPermissionEntity, newTargetPermissionEntity, justCreated);

                                    // Remove from deletion list
                                    if (EntitiesToDelete.ContainsKey(newTargetPermissionEntity.Member.EntityName))
                                        EntitiesToDelete.Remove(newTargetPermissionEntity.Member.EntityName);

                                }
                            }
                        }
                        // Delete any remaining Existing Role Assignments
                        foreach (Microsoft.SharePoint.SPPrincipal delete in EntitiesToDelete.Values)
                        {
                            // Removes every existing assignment whose member matched no source
                            // permission.
                            targetListItemEntity.GetSPListItem().RoleAssignments.Remove(delete);
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("SecurableObjectEvent::ApplyEvent",
                                    "Remove Existing Role Assignment", delete.Name);
                            }
                        }
                    }
                }
                else if (targetListItemEntity.GetSPListItem().HasUniqueRoleAssignments)
                {
                    lockLookAndFeelEvents(ParentWeb, ParentList, targetListItemEntity);
                    targetListItemEntity.GetSPListItem().ResetRoleInheritance();
                }
            }
        }

        /// <summary>
        /// Builds a CAML Where clause that matches a target item by up to two key fields taken from
        /// the old entity, optionally combined with an exact Created time. It returns an empty
        /// string when there is no first key, even when MatchCreated is true.
        /// </summary>
        protected virtual string getListQueryByTitle(ReplicatorListEntity
            ParentList, ReplicatorListItemEntity OldListItemEnitity, ReplicatorListItemEntity
            NewListItemEnitity, bool MatchCreated)
        {
            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
            {
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                    "ListItemEvent::getListQueryByTitle",
                    "Start - getListQueryByTitle");
            }
            string query = string.Empty;
            string keyCondition = string.Empty;
            string createdCondition = string.Empty;

            if (MatchCreated)
            {
                // The Created condition compares the full date and time in ISO 8601 form, with
                // StorageTZ set.
                createdCondition =
                    "<Eq><FieldRef Name='Created'/>" +
                    "<Value Type='DateTime' IncludeTimeValue='TRUE' StorageTZ='TRUE'>" +
                    SPUtility.CreateISO8601DateTimeFromSystemDateTime(NewListItemEnitity.Created) +
                    "</Value></Eq>";
            }
            // The fields included in the query are determined by the template, not the title.
            // The creator of the web template is free to change the internal name for the title column.

            #region Build query string for First and Second key values

            string strFirstKeyName = null;
            string strFirstKeyValue = null;
            string strSeconKeyName = null;
            string strSecondKeyValue = null;
            // Only the first two MatchFields are used. Their values are XML-escaped, so characters
            // such as "&" or "<" cannot break the query markup.
            if (OldListItemEnitity.MatchFields != null && OldListItemEnitity.MatchFields.Length > 0)
            {
                strFirstKeyName = OldListItemEnitity.MatchFields[0].InternalName;
                strFirstKeyValue = System.Security.SecurityElement.Escape(OldListItemEnitity.MatchFields[0].Value.ToString());
                if (OldListItemEnitity.MatchFields.Length > 1)
                {
                    strSeconKeyName = OldListItemEnitity.MatchFields[1].InternalName;
                    strSecondKeyValue = System.Security.SecurityElement.Escape(OldListItemEnitity.MatchFields[1].Value.ToString());
                }
            }
            // Create the query for First Key
            if (!string.IsNullOrEmpty(strFirstKeyName) && strFirstKeyValue != null)
            {
                // Issue lists always match the first key value against IssueID as a Counter,
                // whatever the first key's name is.
                if (ParentList.GetSPList().BaseType == Microsoft.SharePoint.SPBaseType.Issue)
                {
                    keyCondition = "<Eq><FieldRef Name='IssueID'/>" +
                        "<Value Type='Counter'>" + strFirstKeyValue + "</Value></Eq>";
                }
                else
                {
                    switch (ParentList.GetSPList().BaseTemplate)
                    {
                        case Microsoft.SharePoint.SPListTemplateType.Contacts:
                            // For contacts, both keys are combined with And only when the second
                            // value is non-empty. If the second key has no name, the first key
                            // name becomes FirstName.
                            if (strSecondKeyValue != null && strSecondKeyValue.Length > 0)
                            {
                                if (strSeconKeyName == null)
                                {
                                    strFirstKeyName = "FirstName";
                                }
                                keyCondition = "<And><Eq><FieldRef Name='" + strFirstKeyName + "'/>" +
                                    "<Value Type='Text'>" + strFirstKeyValue + "</Value></Eq>" +
                                    "<Eq><FieldRef Name='" + strSeconKeyName + "'/>" +
                                    "<Value Type='Text'>" + strSecondKeyValue + "</Value></Eq></And>";
                            }
                            else
                            {
                                keyCondition = "<Eq><FieldRef Name='" + strFirstKeyName + "'/>" +
                                    "<Value Type='Text'>" + strFirstKeyValue + "</Value></Eq>";
                            }
                            break;
                        case Microsoft.SharePoint.SPListTemplateType.Links:
                            keyCondition = "<Eq><FieldRef Name='" + strFirstKeyName + "'/>" +
                                "<Value Type='Text'>" + strFirstKeyValue + "</Value></Eq>";
                            break;
                        case Microsoft.SharePoint.SPListTemplateType.Meetings:
                            // In meetings lists, the second key value is compared against
                            // InstanceID as an int.
                            keyCondition = "<And><Eq><FieldRef Name='" + strFirstKeyName + "'/>" +
                                "<Value Type='Text'>" + strFirstKeyValue + "</Value></Eq>" +
                                "<Eq><FieldRef Name='InstanceID'/>" +
                                "<Value Type='int'>" + strSecondKeyValue + "</Value></Eq></And>";
                            break;
                        case Microsoft.SharePoint.SPListTemplateType.MeetingUser:
                            keyCondition = "<And><Eq><FieldRef Name='" + strFirstKeyName + "'/>" +
                                "<Value Type='Text'>" + strFirstKeyValue + "</Value></Eq>" +
                                "<Eq><FieldRef Name='" + strSeconKeyName + "'/>" +
                                "<Value Type='Text'>" + strSecondKeyValue + "</Value></Eq></And>";
                            break;
                        default:
                            keyCondition = "<Eq><FieldRef Name='" + strFirstKeyName + "'/>" +
                                "<Value Type='Text'>" + strFirstKeyValue + "</Value></Eq>";
                            break;
                    }
                }
            }

            #endregion

            if (!string.IsNullOrEmpty(keyCondition))
            {
                string queryTags = string.Empty;
                // At this point keyCondition is always non-empty, so only createdCondition decides
                // whether an And wrapper is needed.
                if (keyCondition.Length > 0 && createdCondition.Length > 0)
                {
                    queryTags = @"<Where><And>{0}{1}</And></Where>";
                }
                else
                {
                    queryTags = @"<Where>{0}{1}</Where>";
                }
                // With key "<Eq>…</Eq>" and no created condition, the result is
                // "<Where><Eq>…</Eq></Where>", because the empty {1} adds nothing.
                query = string.Format(queryTags, keyCondition, createdCondition);
            }

            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
            {
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                    "ListItemEvent::getListQueryByTitle",
                    "getListQueryByTitle", "query=" + query);

                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                    "ListItemEvent::getListQueryByTitle",
                    "End - getListQueryByTitle");
            }
            return query;
        }

        /// <summary>
        /// Matches items whose replication object ID field is "1:" followed by the list GUID, and
        /// whose list item ID field equals the item ID or begins with it followed by a semicolon.
        /// For item 7, "7" and "7;…" match but "70" does not.
        /// </summary>
        private string getListQueryByParentListItemID(Guid ListID, int ItemID)
        {
            return string.Format("<Where><And><Eq><FieldRef Name='{0}'/><Value Type='Text'>1:{1}</Value></Eq><Or><BeginsWith><FieldRef Name='{2}'/><Value Type='Text'>{3};</Value></BeginsWith><Eq><FieldRef Name='{2}'/><Value Type='Text'>{3}</Value></Eq></Or></And></Where>", REPLICATIONOBJECTIDFIELDNAME, ListID.ToString(), LISTITEMIDFIELDNAME, ItemID.ToString());
        }

        /// <summary>
        /// Matches items whose ParentListItemID text begins with the GUID's default string form.
        /// </summary>
        private string getListQueryByUniqueID(Guid UniqueId)
        {
            string result = string.Empty;
            result = "<Where><BeginsWith><FieldRef Name='ParentListItemID'/><Value Type='Text'>" + UniqueId.ToString() + "</Value></BeginsWith></Where>";
            return result;
        }

        /// <summary>
        /// Builds the file URL from the list root folder, the old entity's folder path and its
        /// name. For example "Shared Documents", "/sub" and "a.docx" give "Shared
        /// Documents/sub/a.docx", and an empty folder path gives "Shared Documents/a.docx". It
        /// returns null when no file is found or the file does not exist; otherwise it returns a
        /// new entity bound to the file's item.
        /// </summary>
        private ReplicatorListItemEntity findFile(ReplicatorListEntity ParentList, ReplicatorListItemEntity OldListItemEntity)
        {
            ReplicatorListItemEntity result = null;
            string fileUrl = ParentList.GetSPList().RootFolder.Url.TrimEnd('/') + "/" + OldListItemEntity.FolderPath.TrimStart('/');
            if (!fileUrl.EndsWith("/"))
            {
                fileUrl += "/";
            }
            fileUrl += OldListItemEntity.EntityName;
            Microsoft.SharePoint.SPFile file = getFile(ParentList.GetSPList(), ParentList.ParentWeb.GetSPWeb(), fileUrl, OldListItemEntity);
            if (file != null)
            {
                if (file.Exists)
                {
                    result = createEntity(OldListItemEntity);
                    result.ParentEntity = ParentList;
                    result.SetSPListItem(ParentList, file.Item);
                }
            }
            return result;
        }
        #endregion
    }
}
