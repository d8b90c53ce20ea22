/*
 * Builds a replicator list-item entity from a SharePoint list item version, and decides whether an
 * incoming item change conflicts with the target item. FillEntity first records identity, folder
 * path, timestamps and, for some lists, the column-matching fields. It then fills further groups
 * only where TestFillContents allows them for the fill level and custom flags: users, property
 * bag, metadata, attachments, permissions, meeting data, workflow data and child folders. Fields
 * that fail pruning are added to the instance field _fieldSpecificOmitList, so the list grows
 * across calls on the same instance. CheckForConflict compares the target item's latest version
 * time with the incoming entity's Modified value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Xml;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Meetings;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Performs operations on ListItemEntity objects. Enables sites to be crawled, packaged and deployed.
    /// </summary>
    public partial class ListItemOperations : OperationBase
    {
        #region Public Methods

        /// <summary>
        /// Stores the fields from the listitem, in the supplied entity, filling its level to the supplied parameter.
        /// </summary>
        /// <param name="Entity">The ListItemEntity to recieve the list item.</param>
        /// <param name="FillLevel">The fill level to which the entity will be filled.</param>
        /// <param name="EntityCustomFillLevelFlag">The custom fill level to which the entity will be filled.</param>
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel,
                                        Enum EntityCustomFillLevelFlag, String AdditionalData)
        {
            // Start and end trace lines are written only when TraceInfo is on, so a missing "End"
            // line means the fill threw partway through.
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemOperations::FillEntity", "Start");

            // The fill levels are stored before the type check, so they are set even when the
            // method then throws because the entity is not a ReplicatorListItemEntity.
            Entity.FillLevel = FillLevel;
            Entity.ContentFillLevel = EntityCustomFillLevelFlag;

            ReplicatorListItemEntity e = Entity as ReplicatorListItemEntity;

            if (e == null)
                throw new ReplicatorException(Utilities.ResourceText.GetString("LIST_ITEM_DNE"), ReplicatorException.Level.Warning, true);

            // The version, its list and the list's web are the sources read for the rest of the
            // fill; EntityWeb is the replicator wrapper used later for user lookups, property
            // reads and field creation.
            SPListItemVersion v = e.GetSPListItemVersion();
            SPList l = v.ListItem.ParentList;
            SPWeb w = l.ParentWeb;
            ReplicatorWebEntity EntityWeb = e.ParentList.ParentWeb;
            // Folder takes precedence over file: an item backed by a folder is a Folder, one
            // backed by a file is a ListItem, and one with neither is Unknown.
            if (v.ListItem.Folder != null)
                e.Type = ListItemEntityType.Folder;
            else if (v.ListItem.File != null)
                e.Type = ListItemEntityType.ListItem;
            else
                e.Type = ListItemEntityType.Unknown;
            // An EntityId that is already set is kept; only an empty id is replaced by the item's
            // UniqueId.
            if (e.EntityId == Guid.Empty)
                e.EntityId = v.ListItem.UniqueId;
            // If reading Name throws ArgumentException, EntityName keeps whatever value it had
            // before.
            try
            {
                e.EntityName = v.ListItem.Name;
            }
            catch (ArgumentException) { }

            e.FolderPath = getListRelativePath(e);

            // The replicator id is set from the item and EntityId here; the column-matching test
            // below compares EntityId with ReplicatorId, so it depends on this step.
            e.SetReplicatorId(v.ListItem, e.EntityId);
            e.ListId = l.ID;
            try
            {
                // A Created or Modified value that is missing or not a DateTime falls back to the
                // current UTC time, so such an item looks freshly created or modified.
                e.Created = (DateTime)v["Created"];
            }
            catch
            {
                e.Created = DateTime.UtcNow;
            }
            try
            {
                e.Modified = (DateTime)v["Modified"];
            }
            catch
            {
                e.Modified = DateTime.UtcNow;
            }
            e.ListSupportsAttachments = l.EnableAttachments;
            // ListName is the parent list title after host remapping and is set only when a host
            // exists; the Meetings match below looks the list up by this name.
            if (OperationHost != null)
                e.ListName = OperationHost.GetRemappedEntityName(((ReplicatorListEntity)e.ParentEntity).Title);

            // The verbose trace logs the four parts of the column-matching condition that follows,
            // in the same order, so a trace shows why matching was or was not enabled.
            if (GeneralSettings.TraceVerbose && OperationHost != null)
            {
                GeneralSettings.TraceExecution("ListItemOperations::FillEntity", "TestColumnMatching", 
                    string.Format("{0} || ({1} && {2} && {3})", l.BaseTemplate == SPListTemplateType.Meetings, 
                    l.BaseType != SPBaseType.DocumentLibrary, e.EntityId == e.ReplicatorId, isListItemWithinListCreationThreshold(l.Created, e.Created, OperationHost.GetConfiguration<int>("Replicator.Settings.GeneralSettings.ListCreateThreshold"))));
            }

            e.MatchCreatedTime = true;
            // Column matching is enabled for every Meetings-template list. It is also enabled for
            // a list that is not a document library when EntityId equals ReplicatorId, a host
            // exists and the item was created within ListCreateThreshold of the list. The host
            // check comes first, so the configuration is read only when a host exists.
            if (l.BaseTemplate == SPListTemplateType.Meetings || (l.BaseType != SPBaseType.DocumentLibrary && e.EntityId == e.ReplicatorId && OperationHost != null && isListItemWithinListCreationThreshold(l.Created, e.Created, OperationHost.GetConfiguration<int>("Replicator.Settings.GeneralSettings.ListCreateThreshold"))))
            {
                if (GeneralSettings.TraceVerbose)
                {
                    GeneralSettings.TraceExecution("ListItemOperations::FillEntity", "ColumnMatching  Enabled");
                }

                e.UseColumnMatching = true;



                if (l.BaseTemplate != SPListTemplateType.Categories)
                    e.MatchCreatedTime = true;

                //List Item Matching
                List<IMetadataEntity> MatchFields = new List<IMetadataEntity>();
                // The primary match comes from Title, from a Links list URL, or from the first
                // non-empty text column. The additional match comes from a column chosen by list
                // template. Either may stay null.
                IMetadataEntity primaryMatch = null, additionalMatch = null;
                string textMatch = null;
                try
                {
                    textMatch = (string)v["Title"];
                }
                catch (ArgumentException) { }
                // A non-empty Title always wins, and the Links and text-column searches are then
                // skipped.
                if (!string.IsNullOrEmpty(textMatch))
                {
                    primaryMatch = new MetadataEntity();
                    primaryMatch.InternalName = "Title";
                    primaryMatch.Value = textMatch;
                }
                else if (l.BaseTemplate == SPListTemplateType.Links)
                {
                    try
                    {
                        primaryMatch = new MetadataEntity();
                        string urlTitle = string.Empty;
                        try
                        {
                            urlTitle = (string)v["URL"];
                            int index = urlTitle.IndexOf(", ");//if single link it will try to export description (invalid) so we grab the URL
                            if (index > -1)
                                urlTitle = urlTitle.Substring(0, index);
                            primaryMatch.InternalName = "URL";
                        }
                        catch
                        {
                            // When the URL column cannot be read or cast, Title is the fallback;
                            // if Title also fails, the outer catch leaves primaryMatch as an empty
                            // MetadataEntity with no name or value.
                            urlTitle = (v["Title"]).ToString();
                            primaryMatch.InternalName = "Title";
                        }

                        primaryMatch.Value = urlTitle;
                    }
                    catch
                    {
                    }
                }

                // The text-column search runs only when no primary match was found and the
                // SearchForUniqueTextColumn setting is true.
                if (primaryMatch == null && OperationHost.GetConfiguration<bool>("Replicator.Settings.GeneralSettings.SearchForUniqueTextColumn"))
                {
                    ArrayList requiredFirst = new ArrayList();
                    SPFieldCollection fc = v.Fields;
                    // The content type's fields are used when they can be read; if reading them
                    // throws, the version's own field collection is used instead.
                    try
                    {
                        fc = v.ListItem.ContentType.Fields;
                    }
                    catch
                    {
                    }
                    foreach (SPField f in fc)
                    {
                        if (f.Type == SPFieldType.Text)
                        {
                            if (f.Required == true)
                                requiredFirst.Add(f.InternalName);
                            else
                                requiredFirst.Insert(requiredFirst.Count, f.InternalName);
                        }
                    }
                    // The first text column with a non-empty value becomes the primary match and
                    // the loop stops there; if every value is null or empty, primaryMatch stays
                    // null.
                    foreach (string fieldName in requiredFirst)
                    {
                        string Value = (string)v[fieldName];
                        if (Value != null && Value.Length > 0)
                        {
                            try
                            {
                                primaryMatch = new MetadataEntity();
                                primaryMatch.Value = Value;
                                primaryMatch.InternalName = fieldName;
                                break;
                            }
                            catch { break; }
                        }
                    }
                }
                //Second match is for specific lists that need an additional match
                switch (l.BaseTemplate)
                {
                    // Contacts items are also matched on FirstName.
                    case SPListTemplateType.Contacts:
                        try
                        {
                            additionalMatch = new MetadataEntity();
                            additionalMatch.Value = ((string)v["FirstName"]);
                            additionalMatch.InternalName = "FirstName";
                        }
                        catch
                        {
                        }
                        break;

                    case SPListTemplateType.DiscussionBoard:
                        try
                        {
                            additionalMatch = new MetadataEntity();
                            // A missing or non-double Order throws, but additionalMatch has already been
                            // created, so an empty match entry may still be added below.
                            additionalMatch.Value = Convert.ToString((double)v["Order"]);
                            additionalMatch.InternalName = "Order";
                        }
                        catch
                        {

                        }
                        break;
                    // The item is read again through the refreshed parent web, by list name and
                    // item Id. Its InstanceID becomes the match, and matching on created time is
                    // turned off because each occurrence is told apart by instance.
                    case SPListTemplateType.Meetings:
                        try
                        {
                            e.ParentList.ParentWeb.Refresh();
                            SPListItem s = e.ParentList.ParentWeb.GetSPWeb().Lists[e.ListName].Items.GetItemById(e.Id);

                            additionalMatch = new MetadataEntity();
                            additionalMatch.Value = ((int)s["InstanceID"]).ToString();
                            additionalMatch.InternalName = "InstanceID";
                            e.MatchCreatedTime = false;
                        }
                        catch
                        {
                        }
                        break;
                    // Meeting attendee items are matched on Attendance, with created-time matching
                    // turned off.
                    case SPListTemplateType.MeetingUser:
                        try
                        {
                            additionalMatch = new MetadataEntity();
                            additionalMatch.Value = ((string)v["Attendance"]).ToString();
                            additionalMatch.InternalName = "Attendance";
                            e.MatchCreatedTime = false;
                        }
                        catch
                        {
                        }
                        break;
                }
                // MatchFields holds zero, one or two entries, with the primary match first when
                // present.
                if (primaryMatch != null)
                    MatchFields.Add(primaryMatch);
                if (additionalMatch != null)
                    MatchFields.Add(additionalMatch);
                e.MatchFields = MatchFields.ToArray();
            }
            // The remaining blocks run only when the fill level includes contents; at a lower
            // level the entity keeps only identity, timestamps and match data.
            if (TestFillContents(FillLevel))
            {
                // IsCurrent is read only when the list defines that field; a missing field would
                // otherwise make the indexer throw.
                if (l.Fields.ContainsField("IsCurrent"))
                    e.IsCurrent = (bool)v["IsCurrent"];
                
                if (v.ListItem.ContentType != null)
                    e.ContentTypeName = v.ListItem.ContentType.Name;

                try
                {
                    // For a checked-out file, Modified is read again as the user holding the
                    // checkout. A site opened with that user's token shows that user's view of the
                    // item. On WSS 3.0 the user comes from CheckedOutBy; otherwise
                    // WSSVersionHelper reads the CheckedOutByUser property by name.
                    SPFile file = v.ListItem.File;
                    SPUser cuser = null;
                    if (file != null)
                        if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                            cuser = file.CheckedOutBy;
                        else
                            cuser = WSSVersionHelper.GetPropertyValue<SPUser>(file, "CheckedOutByUser");
                    if (cuser != null)
                    {
                        using (var site = new SPSite(e.GetSPListItem().Web.Url, cuser.UserToken))
                        using (var web = site.OpenWeb())
                        {
                            var item = web.Lists[v.ListItem.ParentList.Title].GetItemByUniqueId(e.GetSPListItem().UniqueId);
                            // The local Modified time is converted to UTC with the user's time
                            // zone, or with the web's when the user has no regional settings. Any
                            // failure keeps the Modified value set earlier.
                            var timeZone = web.CurrentUser.RegionalSettings != null ? web.CurrentUser.RegionalSettings.TimeZone : web.RegionalSettings.TimeZone;
                            var modified = timeZone.LocalTimeToUTC((DateTime) item["Modified"]);
                            e.Modified = modified;
                        }
                    }
                }
                catch
                {

                }

                try
                {
                    e.Title = (string)v["Title"];
                }
                catch (ArgumentException)
                { }

                try
                {
                    // If converting the moderation status throws, the moderation comment is not
                    // read either.
                    e.ModerationStatus = Convert.ToInt16(v["_ModerationStatus"]);
                    e.ModerationComment = (string)v["_ModerationComments"];
                }
                catch { }

                // A document library check-in comment comes from the file version whose label
                // matches this version. Without such a version it is the file's current comment,
                // or empty when there is no file.
                if (l.BaseType == SPBaseType.DocumentLibrary)
                {
                    SPFileVersion ver = null;
                    bool hit = false;
                    ver = v.ListItem.File != null ? v.ListItem.File.Versions.GetVersionFromLabel(v.VersionLabel) : null;
                    if (ver != null)
                        hit = true;
                    if (hit)
                        e.CheckInComment = ver.CheckInComment;
                    else
                        e.CheckInComment = v.ListItem.File != null ? v.ListItem.File.CheckInComment : string.Empty;
                }

                // ContentTypeOrder is set only for a folder with a unique content type order of at
                // least one type; otherwise it keeps its earlier value.
                if (v.ListItem.Folder != null && v.ListItem.Folder.UniqueContentTypeOrder != null)
                {
                    List<string> ctNames = new List<string>();
                    foreach (SPContentType ct in v.ListItem.Folder.UniqueContentTypeOrder)
                    {
                        ctNames.Add(ct.Name);
                    }
                    if (ctNames.Count > 0)
                        e.ContentTypeOrder = ctNames.ToArray();
                }
                try
                {
                    e.Version = v.VersionLabel;
                    // For example, "3.0" gives a major version and "3.2" gives a minor one.
                    e.IsMajorVersion = e.Version.EndsWith(".0");
                }
                catch { }
                // Index 0 of an item's version collection is the newest, so i + 1 is the next
                // older version. With labels [3.0, 2.0, 1.0] and Version "2.0", the match is at i
                // = 1 and PreviousVersion becomes "1.0". If the oldest version matches, nothing is
                // set.
                if (string.IsNullOrEmpty(e.PreviousVersion) && v.ListItem.Versions.Count > 1)
                {
                    for (int i = v.ListItem.Versions.Count - 1; i >= 0; i--)
                    {
                        if (v.ListItem.Versions[i].VersionLabel == e.Version)
                            if (i + 1 >= v.ListItem.Versions.Count)
                                break;
                            else
                            {
                                e.PreviousVersion = v.ListItem.Versions[i + 1].VersionLabel;
                                break;
                            }
                    }
                }

                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ListItemEntityFillLevel.Users))
                {
                    // In a survey that hides user names, the author and editor ids come from
                    // GetSurveyAuthorEditor. Each user is looked up only for an id above -1, and a
                    // failed lookup leaves that entity unset.
                    if (l.BaseTemplate == SPListTemplateType.Survey &&
                      !l.ShowUser)
                    {
                        int authorId = int.MinValue;
                        int editorId = int.MinValue;
                        GetSurveyAuthorEditor(EntityWeb.ParentSite, v, out authorId, out editorId);
                        if (authorId > -1)
                        {
                            SPUser author = null;
                            try
                            {
                                author = EntityWeb.GetSPWeb().AllUsers.GetByID(authorId);
                            }
                            catch { }
                            if (author != null)
                                e.AuthorEntity = setUser(author);
                        }
                        if (editorId > -1)
                        {
                            SPUser editor = null;
                            try
                            {
                                editor = EntityWeb.GetSPWeb().AllUsers.GetByID(editorId);
                            }
                            catch { }
                            if (editor != null)
                                e.EditorEntity = setUser(editor);
                        }
                    }
                    else
                    {
                        // Otherwise, author and editor are built from the version's Author and
                        // Editor fields.
                        e.AuthorEntity = setUser(w, v, "Author");
                        e.EditorEntity = setUser(w, v, "Editor");
                    }
                    // For a long-term checkout (neither None nor ShortTerm), the user holding the
                    // checkout replaces the editor found above. An SPException while reading that
                    // user keeps the earlier editor.
                    if (v.ListItem.File != null &&
                        v.ListItem.File.CheckOutStatus != SPFile.SPCheckOutStatus.None &&
                        v.ListItem.File.CheckOutStatus != SPFile.SPCheckOutStatus.ShortTerm)
                    {
                        try
                        {
                            if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
                                e.EditorEntity = setUser(v.ListItem.File.CheckedOutBy);
                            else
                                e.EditorEntity = setUser(WSSVersionHelper.GetPropertyValue<SPUser>(v.ListItem.File, "CheckedOutByUser"));
                        }
                        catch (SPException) { }
                    }
                }
            }

            if (TestFillContents(FillLevel))
            {
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ListItemEntityFillLevel.PropertyBag))
                {
                    // The property bag is loaded from the entity itself, so it relies on the
                    // identity fields set above.
                    e.PropertyBag = new ReplicatorPropertyBagEntity();
                    e.PropertyBag.LoadPropertyBag(e);
                }

                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ListItemEntityFillLevel.Metadata))
                {
                    List<IMetadataEntity> metadata = new List<IMetadataEntity>();
                    // Reading the value is a probe only: a field whose value lookup throws
                    // ArgumentException for this version is skipped.
                    foreach (SPField field in v.Fields)
                    {
                        try
                        {
                            object fieldValue = v[field.InternalName];
                        }
                        catch (ArgumentException ae)
                        {
                            continue;
                        }

                        bool externalListItem = false;
                        // For an external list, the item Id is parsed from the second
                        // colon-separated part of AdditionalData; for example, "x:42" gives 42. A
                        // missing part or a non-number gives -1.
                        if (!externalListItem && LIST_TEMPLATE_EXTERNAL == (int)l.BaseTemplate)
                        {
                            externalListItem = true;
                            try
                            {
                                e.Id = int.Parse(AdditionalData.Split(':')[1]);
                            }
                            catch { e.Id = -1; }
                        }

                        // Fields on the omit list are skipped, except that every field of an
                        // external list is kept.
                        if (!checkFieldOmitList(field) || externalListItem)
                        {
                            // A field entity from CreateCheckedOutFieldUpdated, looked up by field
                            // title, takes priority; the field factory is used only when that
                            // returns null.
                            var fld = CreateCheckedOutFieldUpdated(field.Title, e);
                            if (fld == null)
                            {
                                try
                                {
                                    fld = Brabefen.EntityOperations.SOM.FieldTypes.FieldFactory.Create(this.OperationHost.Connection, EntityWeb, field, e, false, OperationHost);
                                }
                                catch (Exception ex)
                                {
                                    // A factory failure is traced, then rethrown unless the
                                    // ContinueProcessingWithoutAllFields setting is true, in which
                                    // case this field is left out of the metadata.
                                    if (GeneralSettings.TraceInfo)
                                        GeneralSettings.TraceExecution("Fields", "Failed to package field.", ex.Message);

                                    if (!OperationHost.TestSetting(true, "Lorvevex.Replicator.EventHandlers.ListItemEvent", Constants.ListItemEventSettings.ContinueProcessingWithoutAllFields.ToString()))
                                        throw;
                                }
                            }

                            if (fld != null)
                            {
                                // The omit list is created on first use and kept on the instance;
                                // names that PruneFields reports as failed are appended on every
                                // call, so duplicates can build up.
                                if (_fieldSpecificOmitList == null)
                                    _fieldSpecificOmitList = new List<string>();

                                List<string> failedPruning = null;

                                // PruneFields receives the metadata collected so far, so the
                                // result can depend on the order of the fields.
                                fld.PruneFields(v.ListItem, metadata, out failedPruning);
                                if (failedPruning != null)
                                    _fieldSpecificOmitList.AddRange(failedPruning);

                                if (fld != null)
                                {
                                    if (fld.Value is String)
                                        fld.Value = (string)fld.Value;
                                    metadata.Add(fld);
                                }
                            }
                        }
                    }
                    e.Metadata = metadata.ToArray();
                }

                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ListItemEntityFillLevel.Attachments)
                     || TestFillContents(FillLevel, EntityCustomFillLevelFlag, ListItemEntityFillLevel.Attachments))
                {
                    List<IAttachmentEntity> attachments = new List<IAttachmentEntity>();
                    // In lists with attachments, each attachment's URL is the collection's
                    // UrlPrefix plus its file name. The zero-based count goes up even when
                    // createAttachment returns null, so each index matches the attachment's
                    // position in the collection.
                    if (e.ListSupportsAttachments)
                    {
                        int count = 0;
                        foreach (string a in v.ListItem.Attachments)
                        {
                            string attachmentUrl = v.ListItem.Attachments.UrlPrefix + a;
                            SPFile aFile = w.GetFile(attachmentUrl);
                            IAttachmentEntity be = createAttachment(e, aFile, count);
                            if (be != null)
                                attachments.Add(be);
                            count++;
                        }
                    }
                    else if (l.BaseType == SPBaseType.DocumentLibrary &&
                      e.Type != ListItemEntityType.Folder)
                    {
                        IAttachmentEntity be;
                        if( TestFillContents( FillLevel, EntityCustomFillLevelFlag, ListItemEntityFillLevel.Attachments ) )
                        {
                            be = extractDocLibFile(e, true); //contents -- used only for migration cases 
                        }
                        else
                        {
                            be = extractDocLibFile(e, false);
                        }

                        if (be != null)
                            attachments.Add(be);


                        if (v.ListItem.File.CustomizedPageStatus != SPCustomizedPageStatus.Customized &&
                          v.ListItem.File.CustomizedPageStatus != SPCustomizedPageStatus.None)
                            e.Customized = true;
                        else
                            e.Customized = false;

                        // LastVersionMajor follows the file's UI version label;
                        // LastVersionModifiedDate is read only when a previous version label was
                        // found above.
                        e.LastVersionMajor = v.ListItem.File.UIVersionLabel.EndsWith(".0");
                        if (!string.IsNullOrEmpty(e.PreviousVersion))
                        {
                            e.LastVersionModifiedDate = (DateTime)v.ListItem.Versions.GetVersionFromLabel(e.PreviousVersion)["Modified"];
                        }
                    }
                    // When nothing was collected, Attachments keeps its earlier value instead of
                    // becoming an empty array.
                    if (attachments.Count > 0)
                        e.Attachments = attachments.ToArray();
                }
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ListItemEntityFillLevel.Permissions))
                {
                    // Permissions are exported only for items with unique role assignments. Each
                    // assignment becomes one permission entity holding the role definition names.
                    // A user member's logon name is denormalized for the host connection. A member
                    // that is neither a user nor a group leaves Member unset. Inherited items keep
                    // their earlier Permissions.
                    if (v.ListItem.HasUniqueRoleAssignments)
                    {
                        e.HasUniquePermissions = true;
                        List<IPermissionEntity> permissions = new List<IPermissionEntity>();
                        foreach (SPRoleAssignment entry in v.ListItem.RoleAssignments)
                        {
                            IPermissionEntity permission = new ReplicatorPermissionEntity();
                            if (entry.Member is SPUser)
                            {
                                permission.Member = new ReplicatorUserEntity();
                                ((ReplicatorUserEntity)permission.Member).SetSPUser(EntityWeb.ParentSite, (SPUser)entry.Member);
                                UserOperations.DenormalizeLogonName((ReplicatorUserEntity)permission.Member, OperationHost.Connection);
                            }
                            else if (entry.Member is SPGroup)
                            {
                                permission.Member = new ReplicatorGroupEntity();
                                ((ReplicatorGroupEntity)permission.Member).SetSPGroup(EntityWeb.ParentSite, (SPGroup)entry.Member);
                            }
                            List<string> permissionNames = new List<string>();
                            foreach (SPRoleDefinition definition in entry.RoleDefinitionBindings)
                            {
                                permissionNames.Add(definition.Name);
                            }
                            permission.PermissionNames = permissionNames.ToArray();
                            permissions.Add(permission);
                        }
                        e.Permissions = permissions.ToArray();
                    }
                    else
                    {
                        e.HasUniquePermissions = false;
                    }
                }

                // In a meeting workspace, EventUID is stored as the meeting instance id; a missing
                // column leaves it unchanged.
                if (SPMeeting.IsMeetingWorkspaceWeb(w))
                {
                    try
                    {
                        e.MeetingInstanceId = (string)v["EventUID"];
                    }
                    catch (ArgumentException) { }
                }

                // For ordinary lists in a meeting workspace, the item's InstanceID is used to find
                // its row in the "Meeting Series" list. int.MinValue marks an unreadable id and
                // skips the query.
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ListItemEntityFillLevel.MeetingInstance)
                  && SPMeeting.IsMeetingWorkspaceWeb(w)
                  && l.BaseTemplate != SPListTemplateType.Meetings
                  && l.BaseType != SPBaseType.DocumentLibrary)
                {
                    SPListItem mtg = null;
                    try
                    {
                        int instanceId = int.MinValue;
                        try
                        {
                            instanceId = Convert.ToInt32(v["InstanceID"].ToString());
                        }
                        catch
                        {
                        }
                        if (instanceId != int.MinValue)
                        {
                            SPQuery q = new SPQuery();
                            // For example, InstanceID 7 gives a CAML filter of InstanceID equal to
                            // 7; only the first returned item is wrapped as MeetingInstance.
                            q.Query = "<Where><Eq><FieldRef Name='InstanceID'/><Value Type='int'>" + instanceId.ToString() + "</Value></Eq></Where>";
                            SPListItemCollection items = w.Lists["Meeting Series"].GetItems(q);
                            if (items.Count > 0)
                            {
                                mtg = items[0];
                                e.MeetingInstance = createEntity(e);
                                ((ReplicatorListItemEntity)e.MeetingInstance).SetSPListItem( null, mtg );
                            }
                        }
                    }
                    catch
                    {

                    }
                }
                // Workflow data is filled only for items whose content type name equals the
                // workflow task type; items without a content type compare an empty name.
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ListItemEntityFillLevel.WorkflowData))
                    if ((v.ListItem.ContentType != null ? v.ListItem.ContentType.Name : string.Empty) == Lorvevex.Replicator.WorkflowContentTypes.WorkflowTask)
                        ThreeStateWorkflow(EntityWeb, e, true);
                // Each direct subfolder is filled only to the Ids level through the shorter
                // FillEntity overload, so children carry identity but not contents. Folders is set
                // only when at least one subfolder exists.
                if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, ListItemEntityFillLevel.ChildrenFull))
                {
                    List<IListItemEntity> folders = new List<IListItemEntity>();
                    if (v.ListItem != null && v.ListItem.Folder != null)
                    {
                        foreach (SPFolder subFolder in v.ListItem.Folder.SubFolders)
                        {
                            ReplicatorListItemEntity subFolderEntity = new ReplicatorListItemEntity();
                            subFolderEntity.SetSPListItem(e.ParentList, subFolder.Item);
                            this.FillEntity(subFolderEntity, EntityFillLevel.Ids);
                            folders.Add(subFolderEntity);
                        }
                        if (folders.Count > 0)
                            e.Folders = folders.ToArray();

                    }
                }

                e.OriginPlatformVersion = (WSSVersionHelper.SharePointVersionNumber.ToString());   // api does not support toggling between wss3 / moss, so don't need to check version
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemOperations::FillEntity", "End");
        }

        /// <summary>
        /// Checks an entity for change.
        /// </summary>
        /// <param name="EventId">The change code.</param>
        /// <param name="OldEntity">A copy of the old entity before the event.</param>
        /// <param name="NewEntity">A copy of the new entity after the event.</param>
        /// <param name="ParentEntity">A copy of the parent entity.</param>
        /// <param name="Entity">A copy of the entity to be updated.</param>
        /// <returns>True if there is a change conflict; otherwise returns false.</returns>
        public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity,
          IEntity ParentEntity, IEntity Entity)
        {
            // Deletes, attachment adds and removes, and moves never report a conflict.
            switch ((ListItemChangeCode)EventId)
            {
                case ListItemChangeCode.Delete:
                case ListItemChangeCode.AttachmentAdd:
                case ListItemChangeCode.AttachmentDelete:
                case ListItemChangeCode.Move:
                    break;

                default:

                    ReplicatorListItemEntity n = NewEntity as ReplicatorListItemEntity;
                    ReplicatorListItemEntity e = Entity as ReplicatorListItemEntity;
                    SPListItem o = null;
                    if ( e != null )
                        o = e.GetSPListItem( );
                    // The timestamp check is skipped when the new entity carries only keys.
                    if( !n.OnlyContainsKeys)
                    {
                        SPListItem eItem = null;
                        if ( o != null)
                            eItem = o;
                        else if ( e != null )
                            eItem = e.GetSPListItem();

                        if (eItem != null)
                        {
                            SPTimeZone timezone = eItem.ParentList.ParentWeb.RegionalSettings.TimeZone;

                            // The newest version is Versions[0]. If reading it throws, its time
                            // stays DateTime.MinValue and its level falls back to the item's
                            // level, so no conflict can be found from the times.
                            DateTime targetModified = DateTime.MinValue;
                            DateTime latestVersionModified = DateTime.MinValue;
                            SPFileLevel latestVersionLevel = eItem.Level;
                            try
                            {
                                latestVersionModified = (DateTime)eItem.Versions[0]["Modified"];
                                latestVersionLevel = eItem.Versions[0].Level;
                            }
                            catch
                            { }
                            // A newest version at the Checkout level never counts as a conflict.
                            if (latestVersionLevel != SPFileLevel.Checkout)
                            {
                                // A conflict needs the target's newest version to be later than
                                // the incoming Modified time, and also later than list creation by
                                // more than SiteTemplateMatchingThreshold milliseconds. With a
                                // list created at 10:00:00, a threshold of 10000 and a version at
                                // 10:00:05, the gap is 5000 ms, so there is no conflict. A version
                                // at 10:00:30 gives 30000 ms, which is a conflict.
                                if (latestVersionModified > n.Modified)
                                {
                                    if (latestVersionModified.Subtract(eItem.ParentList.Created).TotalMilliseconds > OperationHost.GetConfiguration<int>("Replicator.Settings.GeneralSettings.SiteTemplateMatchingThreshold"))
                                        return true;
                                }
                            }
                        }

                    }

                    break;
            }

            // Every other path, including a missing target item, reports no conflict.
            return false;
        }

        #endregion
    }
}
