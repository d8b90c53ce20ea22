/*
 * Replicates SharePoint lists between webs by turning a source list into a ReplicatorListEntity
 * and applying that entity to a matching list on the target. FillEntity packages the source list,
 * controlled by fill-level flags: settings, permissions, document template, views, forms, fields,
 * content types, property bag and the root folder as the child container. On the target side
 * FindEntity locates the list, CreateEntity makes a bare one, and UpdateEntity then copies
 * settings and syncs fields, content types, permissions and the property bag. LockEntity,
 * CascadeEntity and the private lock helpers register locks and events with the inherited
 * OperationHost. The instance field _additionalOmitFields is filled during FillEntity's metadata
 * step and read by checkFieldOmitList, so that step has to run before enumerateFields on the same
 * instance. Settings that exist only after WSS30 are read and written by property name through
 * WSSVersionHelper, and taxonomy settings are reached through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Brabefen.EntityOperations.SOM.LookAndFeel;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.InfoPath;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Replicator.Utilities;
using Brabefen.Replicator.Utilities.InfoPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;
using InfoPathTemplate = Brabefen.Replicator.Entities.InfoPath.InfoPathTemplate;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Every operation goes through the inherited OperationHost, which supplies settings,
    /// configuration, locks, events, status reporting and the transfer of binary data between the
    /// packaging side and the applying side.
    /// </summary>
    public class ListOperations : OperationBase
    {
        /// <summary>
        /// Holds extra column internal names to skip, such as the arrival-stamp and version-stamp
        /// column names read from settings during FillEntity. checkFieldOmitList matches them
        /// case-insensitively and without the indexable exception that applies to _omitFields.
        /// </summary>
        [NonSerialized]
        private List<string> _additionalOmitFields = new List<string>();
        public ListOperations( )
        {
        }

        /// <summary>
        /// In this file only the member names are used, through ToString(), as setting keys inside
        /// LIST_EVENT_SETTINTGS_CONTAINER. Renaming a member changes which setting gets looked up,
        /// while the explicit numbers are never read here.
        /// </summary>
        public enum ListEventSettings
        {
            DisableVersionEnabling = 0,
            GenerateListConflicts = 1,
            IgnoreColumnTitleChanges = 2,
            ReplicateExternalListsAsGeneric = 3,
            IncludeEmailSettings = 4,
            IncludePropertyBag = 5,
            UsePrefixForPropertyBagItems = 6,
            UseWhitelistForPropertyBagItems = 7,
            AddReplicationColumn = 8
        }

        internal const string REPLICATIONOBJECTIDFIELDNAME = "ParentReplicationObjectID";
        internal const string LISTITEMIDFIELDNAME = "ParentListItemID";
        internal const string RATINGSVOTINGEXPERIENCE = "Ratings_VotingExperience";
        internal const string ADMINISTRATOR_LOGIN_NAME = "Administrator";
        internal const string GUEST_LOGIN_NAME = "Guest";
        /// <summary>
        /// These extension and type pairs are read by loadTemplateData. It lower-cases the template
        /// file's extension, matches it against the extension constants and stores the paired type
        /// string in DocumentTemplateType, which CreateEntity later passes to Lists.Add.
        /// </summary>
        internal const string DOC_TEMPLATE_EXTENSION_DOC = ".doc";
        internal const string DOC_TEMPLATE_TYPE_DOC = "101";
        internal const string DOC_TEMPLATE_EXTENSION_HTM = ".htm";
        internal const string DOC_TEMPLATE_TYPE_HTM = "102";
        internal const string DOC_TEMPLATE_EXTENSION_XLS = ".xls";
        internal const string DOC_TEMPLATE_TYPE_XLS = "103";
        internal const string DOC_TEMPLATE_EXTENSION_POT = ".pot";
        internal const string DOC_TEMPLATE_TYPE_POT = "104";
        internal const string DOC_TEMPLATE_EXTENSION_DOTX = ".dotx";
        internal const string DOC_TEMPLATE_TYPE_DOTX = "121";
        internal const string DOC_TEMPLATE_EXTENSION_XLSX = ".xlsx";
        internal const string DOC_TEMPLATE_TYPE_XLSX = "122";
        internal const string DOC_TEMPLATE_EXTENSION_PPTX = ".pptx";
        internal const string DOC_TEMPLATE_TYPE_PPTX = "123";
        internal const string DOC_TEMPLATE_EXTENSION_ONE = ".one";
        internal const string DOC_TEMPLATE_TYPE_ONE = "111";
        internal const string DOC_TEMPLATE_EXTENSION_XML = ".xml";
        internal const string DOC_TEMPLATE_TYPE_XML = "1000";
        /// <summary>
        /// Root folder property bag keys for the incoming email settings. FillEntity reads them and
        /// UpdateEntity writes them back, both only when the IncludeEmailSettings setting is on.
        /// </summary>
        internal const string EMAIL_ROOTFOLDER_PROP_EMAIL_USE_SECURITY = "vti_emailusesecurity";
        internal const string EMAIL_ROOTFOLDER_PROP_EMAIL_SAVE_ATTACHMENTS = "vti_emailsaveattachments";
        internal const string EMAIL_ROOTFOLDER_PROP_EMAIL_ATTACHMENT_FOLDERS = "vti_emailattachmentfolders";
        internal const string EMAIL_ROOTFOLDER_PROP_EMAIL_OVERWRITE = "vti_emailoverwrite";
        internal const string EMAIL_ROOTFOLDER_PROP_EMAIL_SAVE_MEETINGS = "vti_emailsavemeetings";
        internal const string EMAIL_ROOTFOLDER_PROP_EMAIL_SAVE_ORIGINAL = "vti_emailsaveoriginal";
        /// <summary>
        /// Settings container passed to every TestSetting call that checks a ListEventSettings
        /// member.
        /// </summary>
        private const string LIST_EVENT_SETTINTGS_CONTAINER = "Lorvevex.Replicator.EventHandlers.ListEvent";

        /// <summary>
        /// Internal names that checkFieldOmitList compares case-insensitively against each column.
        /// A match only counts when ListHelper reports the column as not indexable, so an indexable
        /// column with one of these names is still packaged and is still a deletion candidate.
        /// </summary>
        internal string[ ] _omitFields =
        {
            "LM_Enabled",
            "MetaInfo",
            "ImageSize",
            "ContentType",
            "Rep_Remote_Version",
            "ID",
            "Created",
            "Author",
            "Modified",
            "Editor",
            "_CopySource",
            "CheckoutUser",
            "_CheckinComment",
            "LinkFilenameNoMenu",
            "LinkFilename",
            "DocIcon",
            "FileSizeDisplay",
            "ItemChildCount",
            "FolderChildCount",
            "Edit",
            "_UIVersionString",
            "ParentVersionString",
            "ParentLeafName",
            "_ModerationStatus",
            "_ModerationComments"
        };

        /// <summary>
        /// Uses the runtime type of the given entity, so a subclass of ReplicatorListEntity stays a
        /// subclass in the result. This needs a public parameterless constructor on that type.
        /// </summary>
        protected static ReplicatorListEntity createEntity( ReplicatorListEntity OldEntity )
        {
            return (ReplicatorListEntity) Activator.CreateInstance( OldEntity.GetType( ) );
        }

        /// <summary>
        /// Tries four lookups in order and stops at the first hit: the list the source entity is
        /// already bound to, the target web's title indexer, a title scan when the web reports any
        /// supported UI cultures, and a scan comparing each root folder URL with RootFolderName.
        /// When nothing matches it returns null, and the caller then creates the list.
        /// </summary>
        public override IEntity FindEntity( IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity )
        {
            ReplicatorWebEntity replicatorWebEntity = (ReplicatorWebEntity) ParentEntity;
            ReplicatorListEntity foundEntity = null;
            ReplicatorListEntity srcList = (ReplicatorListEntity) OldEntity;
            ReplicatorListEntity newList = (ReplicatorListEntity) NewEntity;
            // Get all the lists in the web, including their root folders
            replicatorWebEntity.GetSPWeb( ).Lists.IncludeRootFolder = true;

            // Get by GUID
            if ( srcList.GetSPList( ) != null )
            {
                // No lookup in the target web happens on this branch. The copy is bound to the
                // same SPList and ParentWeb that the source entity already holds.
                foundEntity = createEntity( srcList );
                foundEntity.SetSPList( srcList.ParentWeb, srcList.GetSPList( ) );
            }

            // Get by Title
            // Catches cases where a list is relocated to a folder on the target
            if ( foundEntity == null )
            {
                // When no list has the title, the indexer's failure lands in one of the two empty
                // catches below and foundEntity stays null, so the next lookup runs. This branch
                // and the culture branch return a plain ReplicatorListEntity rather than the
                // source's runtime type.
                try
                {
                    SPList tmpList = replicatorWebEntity.GetSPWeb( ).Lists[ srcList.Title ];

                    foundEntity = new ReplicatorListEntity( );
                    foundEntity.SetSPList( replicatorWebEntity, tmpList );
                }
                catch ( ArgumentException )
                {
                }
                catch ( KeyNotFoundException )
                {
                }
            }

            // Find list when the web supports language variations
            // Not capable of detecting whether found list is a language variation of another, though
            if ( foundEntity == null )
            {
                // SupportedUICultures is read by name through WSSVersionHelper. A null or empty
                // result skips the title scan altogether.
                IEnumerable<System.Globalization.CultureInfo> supportedLanguagues =
                    WSSVersionHelper.GetPropertyValue<IEnumerable<System.Globalization.CultureInfo>>(
                                                                                                     replicatorWebEntity.GetSPWeb( ), "SupportedUICultures" );
                if ( supportedLanguagues != null && supportedLanguagues.Count( ) > 0 )
                {
                    SPList foundList = null;
                    // Exact, case-sensitive title comparison, and the first list in collection
                    // order wins. Titles "Tasks" and "tasks" do not match here.
                    foreach( SPList tmpPage in replicatorWebEntity.GetSPWeb( ).Lists )
                    {
                        if ( tmpPage.Title == srcList.Title )
                        {
                            foundList = tmpPage;
                            break;
                        }
                    }

                    if ( foundList != null )
                    {
                        foundEntity = new ReplicatorListEntity( );
                        foundEntity.SetSPList( replicatorWebEntity, foundList );
                    }
                }
            }

            // Find list by RootFolderName since root folder names may not be in sync
            if ( foundEntity == null )
            {
                // Ordinal match of the target root folder URL against the packaged RootFolderName.
                // For example a list titled "Project Files" whose URL segment is "ProjFiles" is
                // still found when RootFolderName is "ProjFiles", even if the title was changed on
                // one side.
                foreach( SPList list in replicatorWebEntity.GetSPWeb( ).Lists )
                {
                    if ( string.Equals( list.RootFolder.Url, srcList.RootFolderName ) )
                    {
                        foundEntity = createEntity( srcList );
                        foundEntity.SetSPList( replicatorWebEntity, list );
                        break;
                    }
                }
            }

            // The parent is filled in only when it is missing, so an entity that already has a
            // parent keeps it.
            if ( foundEntity != null )
            {
                // Provide parent entity for list entities extracted via target traversal
                if ( foundEntity.ParentEntity == null )
                    foundEntity.ParentEntity = ParentEntity;
            }

            return foundEntity;
        }

        /// <summary>
        /// Each section runs only when TestFillContents accepts its ListEntityFillLevel flag under
        /// the outer fill level. The Contents level additionally exposes the root folder as the
        /// only child container. Sections run in a fixed order, and the metadata section records
        /// the stamp column names before the Fields section filters columns with them.
        /// </summary>
        public override void FillEntity( IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag,
                                         string AdditionalData )
        {
            Entity.FillLevel = FillLevel;
            Entity.ContentFillLevel = EntityCustomFillLevelFlag;
            ReplicatorListEntity ListEntity = (ReplicatorListEntity) Entity;

            if ( ListEntity == null )
            {
                throw new ReplicatorException(
                                               ResourceText.GetString( "LIST_DNE" ), ReplicatorException.Level.Critical, true );
            }

            ReplicatorSiteEntity parentSite = ListEntity.ParentWeb.ParentSite;

            SPList sourceList = ListEntity.GetSPList( );

            // The title goes through OperationHost's name remapping. If the remapping throws for
            // any reason, the source title is kept unchanged.
            string listTitle = sourceList.Title;
            try
            {
                listTitle = OperationHost.GetRemappedEntityName( listTitle );
            }
            catch
            {
            }
            ListEntity.Title = listTitle;

            // An id that is already set is kept, so only a fresh entity takes the source list's
            // ID.
            if ( ListEntity.EntityId == Guid.Empty )
            {
                ListEntity.EntityId = sourceList.ID;
            }

            // Without remapping, RootFolderName copies the source root folder URL. With remapping
            // it becomes the new title, so CreateEntity builds its folder from that name. For
            // example "Docs" remapped to "Archive" gives RootFolderName "Archive".
            if ( listTitle == sourceList.Title )
            {
                ListEntity.RootFolderName = sourceList.RootFolder.Url;
            }
            else
            {
                ListEntity.RootFolderName = listTitle;
            }

            ListEntity.Created = sourceList.Created;

            if ( TestFillContents( FillLevel ) )
            {
                if ( TestFillContents( FillLevel, EntityCustomFillLevelFlag,
                                       ReplicatorListEntity.ListEntityFillLevel.Permissions ) )
                {
                    // Permissions are captured only for lists that break inheritance; an
                    // inheriting list just records HasUniquePermissions false. Each role
                    // assignment becomes one permission entity whose member is a user or a group,
                    // plus the names of all bound role definitions. A principal that is neither a
                    // user nor a group keeps a null Member.
                    if ( sourceList.HasUniqueRoleAssignments )
                    {
                        ListEntity.HasUniquePermissions = true;
                        List<IPermissionEntity> permissionEntities = new List<IPermissionEntity>( );
                        foreach( SPRoleAssignment sourceRoleAssignment in sourceList.RoleAssignments )
                        {
                            IPermissionEntity permissionEntity = new ReplicatorPermissionEntity( );
                            if ( sourceRoleAssignment.Member is SPUser )
                            {
                                permissionEntity.Member = new ReplicatorUserEntity( );
                                ((ReplicatorUserEntity) permissionEntity.Member).SetSPUser(
                                                                                           parentSite, (SPUser) sourceRoleAssignment.Member );
                                // The user entity is passed through
                                // UserOperations.DenormalizeLogonName with the current connection
                                // before it is stored in the permission entity.
                                UserOperations.DenormalizeLogonName(
                                                                    (ReplicatorUserEntity) permissionEntity.Member, OperationHost.Connection );
                            }
                            else if ( sourceRoleAssignment.Member is SPGroup )
                            {
                                permissionEntity.Member = new ReplicatorGroupEntity( );
                                ((ReplicatorGroupEntity) permissionEntity.Member).SetSPGroup(
                                                                                             parentSite, (SPGroup) sourceRoleAssignment.Member );
                            }
                            List<string> permissionNames = new List<string>( );
                            foreach( SPRoleDefinition roleDefinition in sourceRoleAssignment.RoleDefinitionBindings )
                            {
                                permissionNames.Add( roleDefinition.Name );
                            }
                            permissionEntity.PermissionNames = permissionNames.ToArray( );
                            permissionEntities.Add( permissionEntity );
                        }
                        ListEntity.Permissions = permissionEntities.ToArray( );
                    }
                    else
                    {
                        ListEntity.HasUniquePermissions = false;
                    }
                }

                if ( TestFillContents( FillLevel, EntityCustomFillLevelFlag,
                                       ReplicatorListEntity.ListEntityFillLevel.Metadata ) )
                {
                    ListEntity.FeatureTemplateId = sourceList.TemplateFeatureId;
                    ListEntity.Description = sourceList.Description;
                    // BaseTemplate is stored as its integer value. CreateEntity turns it back into
                    // SPListTemplateType with Enum.ToObject.
                    ListEntity.ListTemplateType = (int) sourceList.BaseTemplate;
                    ListEntity.ContentApproval = sourceList.EnableModeration;
                    // Stored as the enum member name; UpdateEntity converts it back with
                    // Enum.Parse.
                    ListEntity.DraftVersionVisibility = sourceList.DraftVersionVisibility.ToString( );
                    ListEntity.EnableAttachments = sourceList.EnableAttachments;
                    ListEntity.AllowMultipleResponses = sourceList.AllowMultiResponses;
                    ListEntity.ShowUser = sourceList.ShowUser;
                    ListEntity.ContentTypesEnabled = sourceList.ContentTypesEnabled;
                    ListEntity.EveryoneCanView = sourceList.AllowEveryoneViewItems;
                    ListEntity.ForceCheckout = sourceList.ForceCheckout;
                    ListEntity.WriteSecurity = sourceList.WriteSecurity;
                    ListEntity.FolderCreation = sourceList.EnableFolderCreation;
                    ListEntity.HiddenList = sourceList.Hidden;
                    ListEntity.AllowDeletion = sourceList.AllowDeletion;

                    object outSetting = null;
                    // When the arrival-stamp setting is active, its value is taken as the stamp
                    // column name. It is stored as ReservedTimeStampField and also added to
                    // _additionalOmitFields, so enumerateFields does not package that column as an
                    // ordinary field.
                    if (
                        OperationHost.TestSetting(
                                                  false, "Lorvevex.Replicator.EventHandlers.ListItemEvent",
                                                  Constants.ListItemEventSettings.AddArrivalStamp.ToString( ), out outSetting ) )
                    {
                        ListEntity.ReservedTimeStampField = (string) outSetting;
                        if ( outSetting != null )
                        {
                            _additionalOmitFields.Add( (string) outSetting );
                        }
                    }

                    // If reading OnQuickLaunch fails, the entity keeps whatever value it already
                    // had for that property.
                    try
                    {
                        ListEntity.OnQuickLaunch = sourceList.OnQuickLaunch;
                    }
                    catch
                    {
                    }
                    ListEntity.SendToLocationName = sourceList.SendToLocationName;
                    ListEntity.SendToLocationUrl = sourceList.SendToLocationUrl;
                    ListEntity.DefaultItemOpen = (int) sourceList.DefaultItemOpen;
                    ListEntity.NoCrawl = sourceList.NoCrawl;
                    // These list properties are read only on versions later than WSS30, each by
                    // its property name through WSSVersionHelper.
                    if ( WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30 )
                    {
                        // The rating setting lives in the root folder property bag. When the key
                        // is absent, Rating stays unset, and UpdateEntity then adds no rating key
                        // on the target.
                        if ( sourceList.RootFolder.Properties[ RATINGSVOTINGEXPERIENCE ] != null )
                        {
                            ListEntity.Rating = sourceList.RootFolder.Properties[ RATINGSVOTINGEXPERIENCE ].ToString( );
                        }
                        ListEntity.DefaultItemOpenUseListSetting =
                            WSSVersionHelper.GetPropertyValue<bool>( sourceList, "DefaultItemOpenUseListSetting" );
                        ListEntity.ExcludeFromOfflineClient =
                            WSSVersionHelper.GetPropertyValue<bool>( sourceList, "ExcludeFromOfflineClient" );
                        ListEntity.IsSiteAssetsLibrary = WSSVersionHelper.GetPropertyValue<bool>(
                                                                                                 sourceList, "IsSiteAssetsLibrary" );
                        ListEntity.NavigateForFormsPages =
                            WSSVersionHelper.GetPropertyValue<bool>( sourceList, "NavigateForFormsPages" );
                        ListEntity.DisableGridEditing = WSSVersionHelper.GetPropertyValue<bool>(
                                                                                                sourceList, "DisableGridEditing" );
                        ListEntity.ValidationFormula = WSSVersionHelper.GetPropertyValue<string>(
                                                                                                 sourceList, "ValidationFormula" );
                        ListEntity.ValidationMessage = WSSVersionHelper.GetPropertyValue<string>(
                                                                                                 sourceList, "ValidationMessage" );
                    }
                    ListEntity.EnableVersioning = sourceList.EnableVersioning;
                    ListEntity.EnableMinorVersioning = sourceList.EnableMinorVersions;
                    ListEntity.MajorVersionLimit = sourceList.MajorVersionLimit;
                    ListEntity.MajorWithMinorVersionsLimit = sourceList.MajorWithMinorVersionsLimit;

                    // One catch covers the whole email block. The (int) casts unbox property bag
                    // values directly, so an absent key ends the block at that point and leaves
                    // the later email fields at their defaults.
                    try
                    {
                        object outEmailSettingSetting = null;
                        if ( OperationHost.TestSetting( false, LIST_EVENT_SETTINTGS_CONTAINER,
                                                        ListEventSettings.IncludeEmailSettings.ToString( ),
                                                        out outEmailSettingSetting ) )
                        {
                            ListEntity.EmailAlias = sourceList.EmailAlias;
                            // Assign-to-email is recorded as on only when the list also has a
                            // non-empty alias. For example, an empty alias gives false even when
                            // the list flag is true.
                            ListEntity.EnableAssignToEmail = !string.IsNullOrEmpty( ListEntity.EmailAlias ) &&
                                                             sourceList.EnableAssignToEmail;
                            ListEntity.EmailUseSecurity =
                                (int)sourceList.RootFolder.Properties[EMAIL_ROOTFOLDER_PROP_EMAIL_USE_SECURITY];
                            // Only the save-attachments key is checked for null before the
                            // unboxing cast.
                            if ( sourceList.RootFolder.Properties[ EMAIL_ROOTFOLDER_PROP_EMAIL_SAVE_ATTACHMENTS ] !=
                                 null )
                            {
                                ListEntity.EmailSaveAttachments = (int) sourceList.RootFolder.Properties[
                                                                                                         EMAIL_ROOTFOLDER_PROP_EMAIL_SAVE_ATTACHMENTS ];
                            }
                            ListEntity.EmailAttachmentFolders =
                                (string)sourceList.RootFolder.Properties[EMAIL_ROOTFOLDER_PROP_EMAIL_ATTACHMENT_FOLDERS];
                            ListEntity.EmailOverwrite =
                                (int)sourceList.RootFolder.Properties[EMAIL_ROOTFOLDER_PROP_EMAIL_OVERWRITE];
                            ListEntity.EmailSaveMeetings =
                                (int)sourceList.RootFolder.Properties[EMAIL_ROOTFOLDER_PROP_EMAIL_SAVE_MEETINGS];
                            ListEntity.EmailSaveOriginal =
                                (int)sourceList.RootFolder.Properties[EMAIL_ROOTFOLDER_PROP_EMAIL_SAVE_ORIGINAL];
                        }
                    }
                    catch
                    {
                    }
                    // only load advanced metadata, like document templates, for document libraries
                    if ( sourceList.BaseType == SPBaseType.DocumentLibrary )
                    {
                        // Document template data is packaged only for document libraries and only
                        // when the DocumentTemplates flag is set. Metadata promotion is read for
                        // every document library, and keyword metadata for every list.
                        if ( TestFillContents( FillLevel, EntityCustomFillLevelFlag,
                                               ReplicatorListEntity.ListEntityFillLevel.DocumentTemplates ) )
                        {
                            loadTemplateData( ListEntity );
                        }

                        getMetadataPromotion( ListEntity );
                    }

                    getKeywordMetadata( ListEntity );

                    outSetting = null;
                    if (
                        OperationHost.TestSetting(
                                                  false, "Lorvevex.Replicator.EventHandlers.ListItemEvent",
                                                  Constants.ListItemEventSettings.AddArrivalStamp.ToString( ), out outSetting ) )
                    {
                        ListEntity.ReservedTimeStampField = (string) outSetting;
                        if ( outSetting != null )
                        {
                            _additionalOmitFields.Add( (string) outSetting );
                        }
                    }

                    // The version-stamp column name goes only into the omit list. Unlike the
                    // arrival stamp, it is not stored on the entity.
                    object outVersionFieldSetting = null;

                    if (
                        OperationHost.TestSetting(
                                                  false, "Lorvevex.Replicator.EventHandlers.ListItemEvent",
                                                  Constants.ListItemEventSettings.AddVersionStamp.ToString( ),
                                                  out outVersionFieldSetting ) )
                    {
                        if ( outVersionFieldSetting != null )
                        {
                            _additionalOmitFields.Add( (string) outVersionFieldSetting );
                        }
                    }

                    // Records the SharePoint version of the source side with the package.
                    ListEntity.OriginPlatformVersion = WSSVersionHelper.SharePointVersionNumber.ToString( );
                }

                if ( TestFillContents( FillLevel, EntityCustomFillLevelFlag,
                                       ReplicatorListEntity.ListEntityFillLevel.Views ) )
                {
                    try
                    {
                        // Only the last URL segment of each view is kept, for example
                        // "AllItems.aspx". An SPException leaves the list of views unset.
                        ListEntity.WebFileViewList = saveUrlsToArray( sourceList.Views );
                    }
                    catch ( SPException )
                    {
                    }
                }

                if ( TestFillContents( FillLevel, EntityCustomFillLevelFlag,
                                       ReplicatorListEntity.ListEntityFillLevel.Forms ) )
                {
                    try
                    {
                        ListEntity.WebFileFormList = saveUrlsToArray( sourceList.Forms );
                    }
                    catch ( SPException )
                    {
                    }
                }

                if ( TestFillContents( FillLevel, EntityCustomFillLevelFlag,
                                       ReplicatorListEntity.ListEntityFillLevel.Fields ) )
                {
                    // Fields are packaged after the metadata section has added the stamp columns
                    // to _additionalOmitFields, so those columns are filtered out here.
                    enumerateFields( ListEntity );
                }

                if ( TestFillContents( FillLevel, EntityCustomFillLevelFlag,
                                       ReplicatorListEntity.ListEntityFillLevel.ContentTypes ) )
                {
                    if ( Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo )
                    {
                        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                                                                                     "Event Packaging", "Start - Get Content Types" );
                    }

                    // A unique order on the root folder takes precedence over the inherited
                    // ContentTypeOrder. The array is sized from the chosen collection's count, the
                    // counter is reset to zero, and the array is then filled with the content type
                    // names in that order.
                    IList rootFolderContentTypeOrder = null;
                    int contentTypeOrderCount = 0;
                    if ( sourceList.RootFolder.UniqueContentTypeOrder != null )
                    {
                        contentTypeOrderCount = sourceList.RootFolder.UniqueContentTypeOrder.Count;
                        rootFolderContentTypeOrder = (IList) sourceList.RootFolder.UniqueContentTypeOrder;
                    }
                    else
                    {
                        contentTypeOrderCount = sourceList.RootFolder.ContentTypeOrder.Count;
                        rootFolderContentTypeOrder = (IList) sourceList.RootFolder.ContentTypeOrder;
                    }

                    ListEntity.ContentTypeOrder = new string[contentTypeOrderCount];
                    contentTypeOrderCount = 0;
                    foreach( SPContentType rootFolderContentType in rootFolderContentTypeOrder )
                    {
                        ListEntity.ContentTypeOrder[contentTypeOrderCount++] = rootFolderContentType.Name;

                        if ( Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo )
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                                                                                         "Event Packaging",
                                                                                         string.Format(
                                                                                                       "Content Type - '{0}'", rootFolderContentType.Name ) );
                        }
                    }

                    ContentTypeOperations contentTypeOps = null;
                    // On versions after WSS30 a version-specific ContentTypeOperations is created
                    // by type name from WSSVersionHelper's assembly, with OperationHost as its
                    // only constructor argument. On WSS30 the base class is created directly.
                    if ( WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30 )
                    {
                        contentTypeOps =
                            (ContentTypeOperations)
                            WSSVersionHelper.GetAssembly( ).CreateInstance(
                                                                           @"Brabefen.Replicator.WSS40.EntityOperations.SOM.ContentTypeOperations", true,
                                                                           BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[ ] { OperationHost },
                                                                           null, null );
                    }
                    else
                    {
                        contentTypeOps = new ContentTypeOperations( OperationHost );
                    }

                    List<IContentTypeEntity> contentTypeEntityList = new List<IContentTypeEntity>( );
                    // Content types whose parent id is the built-in Folder type are skipped. Each
                    // other one is packaged at the Contents level, and a type that fails to
                    // package is dropped silently without stopping the loop.
                    foreach( SPContentType sourceContentType in sourceList.ContentTypes )
                    {
                        try
                        {
                            if ( sourceContentType.Id.Parent != SPBuiltInContentTypeId.Folder )
                            {
                                IContentTypeEntity contentTypeEntity = new ReplicatorContentTypeEntity( );
                                contentTypeEntity.SetSPContentType( ListEntity, sourceContentType );
                                contentTypeOps.FillEntity( contentTypeEntity, EntityFillLevel.Contents );
                                contentTypeEntityList.Add( contentTypeEntity );
                            }
                        }
                        catch
                        {
                        }
                    }

                    // ContentTypes is set only when at least one type was packaged. UpdateEntity
                    // skips both content type passes when ContentTypes is null.
                    if ( contentTypeEntityList.Count != 0 )
                    {
                        ListEntity.ContentTypes = contentTypeEntityList.ToArray( );
                    }

                    if ( Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo )
                    {
                        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                                                                                     "Event Packaging", "End - Get Content Types" );
                    }
                }

                if ( TestFillContents( FillLevel, EntityCustomFillLevelFlag,
                                       ReplicatorListEntity.ListEntityFillLevel.PropertyBag ) )
                {
                    // The prefix test starts with a default of true, and its result becomes the
                    // default for the whitelist test. A comma-separated whitelist value such as
                    // "a, b ,c" becomes the keys "a", "b" and "c", since only spaces are trimmed.
                    ListEntity.PropertyBag = new ReplicatorPropertyBagEntity( );
                    bool isWhiteguardEnabled = true;
                    object prefixSetting = null;
                    object whitelistSetting = null;

                    isWhiteguardEnabled = OperationHost.TestSetting(
                                                                    isWhiteguardEnabled, LIST_EVENT_SETTINTGS_CONTAINER,
                                                                    ListEventSettings.UsePrefixForPropertyBagItems.ToString( ),
                                                                    out prefixSetting );
                    bool usePropertyWhitelist = OperationHost.TestSetting(
                                                                          isWhiteguardEnabled, LIST_EVENT_SETTINTGS_CONTAINER,
                                                                          ListEventSettings.UseWhitelistForPropertyBagItems.ToString( ),
                                                                          out whitelistSetting );
                    string prefix = string.Empty;
                    List<string> keyWhitelist = null;

                    if ( isWhiteguardEnabled && prefixSetting != null )
                    {
                        prefix = prefixSetting.ToString( );
                    }

                    if ( usePropertyWhitelist && whitelistSetting != null )
                    {
                        keyWhitelist = whitelistSetting.ToString( ).Split( ',' ).ToList( );
                        for ( int i = 0; i < keyWhitelist.Count; i++ )
                        {
                            keyWhitelist[ i ] = keyWhitelist[ i ].Trim( ' ' );
                        }
                    }

                    ListEntity.PropertyBag.LoadPropertyBag( ListEntity, prefix, keyWhitelist );
                }
            }

            // Contents level exposes the root folder as the list's only child container, so
            // folders and items are reached from that folder.
            if ( TestFill( EntityFillLevel.Contents, FillLevel ) )
            {
                ReplicatorFolderEntity folderEntity = new ReplicatorFolderEntity( );
                folderEntity.SetSPFolder( ListEntity, sourceList.RootFolder );

                ListEntity.ChildContainers = new IEntity[ ]
                {
                    folderEntity
                };
            }
        }

        /// <summary>
        /// Reports no conflict for any combination of entities.
        /// </summary>
        public override bool CheckForConflict( int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity,
                                               IEntity Entity )
        {
            return false;
        }

        /// <summary>
        /// Registers locks through OperationHost for everything a list operation touches. For the
        /// new list these are its lock string under the event id and under ids 100 and 101, plus
        /// its views, forms and template file. For the target list they are the list itself and the
        /// aspx resource files of its content types. Workflow association names on the site root
        /// web's content types are locked too.
        /// </summary>
        public override void LockEntity( int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity,
                                         IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded )
        {
            if ( OperationHost == null )
            {
                // Every step below calls OperationHost, so a missing host is reported through
                // ReplicatorException.ThrowException with the OPERATION_HOST_NOT_SET text.
                ReplicatorException.ThrowException(
                                                   ResourceText.GetString( "OPERATION_HOST_NOT_SET", typeof(ListOperations).Name ), false );
            }

            int UploadSPListTemplateEvent = 100;
            int UploadFormFile = 101;

            ReplicatorListEntity newListEntity = (ReplicatorListEntity) NewEntity;
            ReplicatorListEntity targetListEntity = (ReplicatorListEntity) TargetEntity;

            // Look-and-feel locking is best effort, and any exception from it is ignored so the
            // remaining locks are still registered.
            try
            {
                LockLookAndFeelEvents( ParentEntity, targetListEntity );
            }
            catch
            {
            }

            if ( newListEntity != null )
            {
                OperationHost.LockEntity( EventId, ParentEntity.EntityId, newListEntity.LockString, true, false );
                OperationHost.LockEntity( UploadSPListTemplateEvent, ParentEntity.EntityId, newListEntity.LockString, true, false );
                OperationHost.LockEntity( UploadFormFile, ParentEntity.EntityId, newListEntity.LockString, true, false );
                // Each packaged view and form file name is locked under both 703 and 704, keyed by
                // the parent web's id.
                if ( newListEntity.WebFileViewList != null )
                {
                    WebFileOperations webFileOps = new WebFileOperations( );
                    webFileOps.OperationHost = OperationHost;
                    foreach( string viewName in newListEntity.WebFileViewList )
                    {
                        OperationHost.LockEntity(
                                                 703, ParentEntity.EntityId, viewName, true, false );
                        OperationHost.LockEntity(
                                                 704, ParentEntity.EntityId, viewName, true, false );
                    }
                }
                if ( newListEntity.WebFileFormList != null )
                {
                    foreach( string formName in newListEntity.WebFileFormList )
                    {
                        OperationHost.LockEntity(
                                                 703, ParentEntity.EntityId, formName, true, false );
                        OperationHost.LockEntity(
                                                 704, ParentEntity.EntityId, formName, true, false );
                    }
                }
                // The template file name is locked only when loadTemplateData recorded one,
                // meaning the source template was customized.
                if ( !string.IsNullOrEmpty( newListEntity.TemplateFileName ) )
                {
                    OperationHost.LockEntity(
                                             703, ParentEntity.EntityId, newListEntity.TemplateFileName, true, false );
                    OperationHost.LockEntity(
                                             704, ParentEntity.EntityId, newListEntity.TemplateFileName, true, false );
                }
            }

            if ( targetListEntity != null )
            {
                // The target is locked twice: by lock string under the parent web, and by its own
                // id with an empty name.
                OperationHost.LockEntity( EventId, ParentEntity.EntityId, targetListEntity.LockString, true, false );
                OperationHost.LockEntity( EventId, targetListEntity.EntityId, string.Empty, true, false );

                foreach( SPContentType spContentType in targetListEntity.GetSPList( ).ContentTypes )
                {
                    foreach( SPFile spContentTypeResourceFile in spContentType.ResourceFolder.Files )
                    {
                        // The check is a case-insensitive substring match anywhere in the name.
                        // "EditForm.aspx" matches, and so does any other name containing "aspx".
                        if ( !string.IsNullOrEmpty( spContentTypeResourceFile.Name ) && spContentTypeResourceFile.Name.IndexOf( "aspx", StringComparison.OrdinalIgnoreCase ) >= 0 )
                        {
                            // handles editing of the form webpart by allowing the file upload event to be selected on its own
                            OperationHost.LockEntity( 703, ParentEntity.EntityId, spContentTypeResourceFile.Name, true, false );

                            // handles the element link update which is triggered when the ContentType is deleted first
                            OperationHost.LockEntity( 705, spContentTypeResourceFile.UniqueId, string.Empty, true, false );
                        }
                    }
                }
            }

            // Tracks workflow association names already locked, so a name shared by several
            // root-web content types is locked under 4000 only once.
            List<string> locked = new List<string>( );

            foreach( SPContentType rootWebContentType in ((ReplicatorWebEntity) ParentEntity).GetSPWeb( ).Site.RootWeb.ContentTypes )
            {
                foreach( SPWorkflowAssociation wfa in rootWebContentType.WorkflowAssociations )
                {
                    if ( !locked.Contains( wfa.Name ) )
                    {
                        OperationHost.LockEntity( 4000, ParentEntity.EntityId, wfa.Name, true, false );
                        locked.Add( wfa.Name );
                    }
                }
            }
        }

        /// <summary>
        /// Creates a bare list on the target web and returns it bound to that list. When a feature
        /// template id is present, the list is added under a free root folder URL derived from
        /// RootFolderName; otherwise it is added from title, description and template type alone.
        /// The other settings are applied later by UpdateEntity.
        /// </summary>
        public override IEntity CreateEntity( IEntity OldEntity, IEntity NewEnity, IEntity ParentEntity )
        {
            ReplicatorListEntity OldListEntity = ( ReplicatorListEntity )OldEntity;
            ReplicatorListEntity newList = ( ReplicatorListEntity )NewEnity;
            ReplicatorListEntity listEntity = null;

            ReplicatorWebEntity webEntity = ( ReplicatorWebEntity )ParentEntity;
            bool executeAlternateAdd = true;

            Guid addedId = Guid.Empty;

            if ( newList.FeatureTemplateId != Guid.Empty )
            {
                // We must revert to the Alternate add method because the SPListCollection.Add( string, string, string, string, int ) method
                // fails when the created list has a different internal name than it's display name (for example 's/sharedinternaldocs1).
                string folderPath = newList.RootFolderName;
                // If RootFolderName "Docs" already exists, the loop tries "Docs1", then "Docs2",
                // and so on. The suffix replaces the previous one instead of stacking. A GetFolder
                // call that throws keeps the previous folder, so the loop simply moves to the next
                // suffix.
                int ctr = 1;

                SPFolder existingFolder = null;
                try
                {
                    existingFolder = webEntity.GetSPWeb( ).GetFolder( folderPath );
                }
                catch
                {
                }

                while ( existingFolder != null && existingFolder.Exists )
                {
                    folderPath = newList.RootFolderName + ctr;

                    try
                    {
                        existingFolder = webEntity.GetSPWeb( ).GetFolder( folderPath );
                    }
                    catch
                    {
                    }

                    ctr++;
                }

                // The root folder URL and the DocumentTemplateType recorded by loadTemplateData
                // are passed here, along with the feature id and the template type.
                addedId = webEntity.GetSPWeb( ).Lists.Add(
                                                          newList.Title, newList.Description, folderPath, newList.FeatureTemplateId.ToString( ),
                                                          newList.ListTemplateType, newList.DocumentTemplateType );

                executeAlternateAdd = false;
            }
            else
            {
                // Enum.ToObject does not validate the value, so any stored integer becomes an
                // SPListTemplateType value, including values with no named member.
                SPListTemplateType template = (SPListTemplateType) Enum.ToObject(
                                                                                 typeof(SPListTemplateType), newList.ListTemplateType );

                addedId = webEntity.GetSPWeb( ).Lists.Add(
                                                          newList.Title, newList.Description, template );
            }

            listEntity = new ReplicatorListEntity( );
            // The new list is fetched again by the Guid that Add returned, so the entity is bound
            // to the list that was actually created.
            listEntity.SetSPList( webEntity, webEntity.GetSPWeb( ).Lists[ addedId ] );

            // Wiki page libraries get their default wiki content
            if ( newList.ListTemplateType == 119)
            {
                SPUtility.AddDefaultWikiContent( listEntity.GetSPList( ) );
            }
            listEntity.GetSPList( ).Hidden = newList.HiddenList;

            // Only on the template-type path, and only when the packaged root folder name differs
            // from the title, is the entity's Title assigned explicitly.
            if ( newList.RootFolderName != newList.Title && executeAlternateAdd )
            {
                listEntity.Title = newList.Title;
            }

            // The events are now just going to update the added list
            listEntity.GetSPList( ).Update( );

            return listEntity;
        }

        /// <summary>
        /// Applies the packaged settings to an existing target list in a fixed order: scalar
        /// settings, then versioning and template data, security, email, one Update, and the
        /// content types that must exist before fields. Then come replication columns, keyword
        /// metadata, the field add, update and delete pass, the content type sync, delete and order
        /// pass, permissions and finally the property bag. Returns the same target entity.
        /// </summary>
        public override IEntity UpdateEntity( IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew )
        {
            ReplicatorListEntity srcEntity = ( ReplicatorListEntity )OldEntity;
            ReplicatorListEntity newList = ( ReplicatorListEntity )NewEntity;
            ReplicatorListEntity targetList = ( ReplicatorListEntity )TargetEntity;

            ContentTypeOperations contentTypeOps = null;
            if ( WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30 )
            {
                contentTypeOps =
                    (ContentTypeOperations)
                    WSSVersionHelper.GetAssembly( ).CreateInstance(
                                                                   @"Brabefen.Replicator.WSS40.EntityOperations.SOM.ContentTypeOperations", true, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                                                   null, new object[ ] { OperationHost }, null, null );
            }
            else
            {
                contentTypeOps = new ContentTypeOperations( OperationHost );
            }

            SPList target_list = targetList.GetSPList( );
            // Assigned only when it differs, because the content type passes below rely on this
            // flag.
            if ( target_list.ContentTypesEnabled != newList.ContentTypesEnabled )
            {
                target_list.ContentTypesEnabled = newList.ContentTypesEnabled;
            }

            // The rating key is added when absent and the package has a value. When the key exists
            // and the packaged value differs, it is overwritten, which includes overwriting it
            // with null when the package has none.
            if ( targetList.GetSPList( ).RootFolder.Properties[ RATINGSVOTINGEXPERIENCE ] == null )
            {
                if ( newList.Rating != null )
                {
                    targetList.GetSPList( ).RootFolder.Properties.Add(
                                                                      RATINGSVOTINGEXPERIENCE, newList.Rating );
                }
            }
            else
            {
                if ( !targetList.GetSPList( ).RootFolder.Properties[ RATINGSVOTINGEXPERIENCE ].Equals( newList.Rating ) )
                {
                    targetList.GetSPList( ).RootFolder.Properties[ RATINGSVOTINGEXPERIENCE ] =
                        newList.Rating;
                }
            }

            // Description and the send-to values are copied only when non-null, so null in the
            // package leaves the target unchanged. The flags below are copied unconditionally.
            if ( newList.Description != null )
            {
                target_list.Description = newList.Description;
            }
            target_list.OnQuickLaunch = newList.OnQuickLaunch;
            target_list.Title = newList.Title;
            target_list.EnableModeration = newList.ContentApproval;
            target_list.AllowMultiResponses = newList.AllowMultipleResponses;
            target_list.ShowUser = newList.ShowUser;
            target_list.Hidden = newList.HiddenList;
            target_list.AllowDeletion = newList.AllowDeletion;

            if ( newList.SendToLocationName != null )
            {
                target_list.SendToLocationName = newList.SendToLocationName;
            }
            if ( newList.SendToLocationUrl != null )
            {
                target_list.SendToLocationUrl = newList.SendToLocationUrl;
            }

            // DefaultItemOpen is a nullable integer in the package, and it is converted back to
            // the enum only when present.
            if ( newList.DefaultItemOpen != null )
            {
                target_list.DefaultItemOpen =
                    (DefaultItemOpen) Enum.ToObject( typeof(DefaultItemOpen), newList.DefaultItemOpen.Value );
            }
            target_list.NoCrawl = newList.NoCrawl;
            // The same post-WSS30 properties that FillEntity reads are written back by name.
            // DefaultItemOpenUseListSetting is the only one skipped when it is null.
            if ( WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30 )
            {
                if ( newList.DefaultItemOpenUseListSetting != null )
                {
                    WSSVersionHelper.SetPropertyValue(
                                                      target_list, "DefaultItemOpenUseListSetting", newList.DefaultItemOpenUseListSetting );
                }
                WSSVersionHelper.SetPropertyValue(
                                                  target_list, "ExcludeFromOfflineClient", newList.ExcludeFromOfflineClient );
                WSSVersionHelper.SetPropertyValue(
                                                  target_list, "IsSiteAssetsLibrary", newList.IsSiteAssetsLibrary );
                WSSVersionHelper.SetPropertyValue(
                                                  target_list, "DisableGridEditing", newList.DisableGridEditing );
                WSSVersionHelper.SetPropertyValue(
                                                  target_list, "NavigateForFormsPages", newList.NavigateForFormsPages );
                WSSVersionHelper.SetPropertyValue(
                                                  target_list, "ValidationFormula", newList.ValidationFormula );
                WSSVersionHelper.SetPropertyValue(
                                                  target_list, "ValidationMessage", newList.ValidationMessage );
            }

            object outVersionSetting = null;
            // Template data, metadata promotion and versioning are applied only when the
            // DisableVersionEnabling setting is not active, and that setting defaults to false.
            if (
                !OperationHost.TestSetting(
                                           false, LIST_EVENT_SETTINTGS_CONTAINER, ListEventSettings.DisableVersionEnabling.ToString( ),
                                           out outVersionSetting ) )
            {
                if ( target_list.BaseType == SPBaseType.DocumentLibrary )
                {
                    setTemplateData( newList, targetList );

                    setMetadataPromotion( newList, targetList );
                }

                // versioning checks for SharePointVersion > 2010
                try
                {
                    // Each versioning setter has its own catch, so a value the target refuses does
                    // not block the others. The two version limits share one catch.
                    target_list.EnableVersioning = newList.EnableVersioning;
                }
                catch
                {
                }
                try
                {
                    target_list.EnableMinorVersions = newList.EnableMinorVersioning;
                }
                catch
                {
                }
                try
                {
                    target_list.MajorVersionLimit = newList.MajorVersionLimit;
                    target_list.MajorWithMinorVersionsLimit = newList.MajorWithMinorVersionsLimit;
                }
                catch
                {
                }
            }

            // All of these share one catch, so a failure stops the rest. For example an unknown or
            // null DraftVersionVisibility name makes Enum.Parse throw, and ForceCheckout is then
            // not applied.
            try
            {
                target_list.AllowEveryoneViewItems = newList.EveryoneCanView;
                target_list.WriteSecurity = newList.WriteSecurity;
                target_list.EnableFolderCreation = newList.FolderCreation;
                DraftVisibilityType draft = (DraftVisibilityType) Enum.Parse(
                                                                            typeof(DraftVisibilityType), newList.DraftVersionVisibility );
                target_list.DraftVersionVisibility = draft;
                target_list.ForceCheckout = newList.ForceCheckout;
            }
            catch
            {
            }

            try
            {
                target_list.EnableAttachments = newList.EnableAttachments;
            }
            catch
            {
            }

            #region email settings

            try
            {
                object outSetting = null;
                // EnableAssignToEmail is turned on here when either the flag or a non-empty alias
                // is present. An SPException is reported as an informational status, and every
                // other exception is ignored.
                if ( OperationHost.TestSetting( false, LIST_EVENT_SETTINTGS_CONTAINER,
                                                ListEventSettings.IncludeEmailSettings.ToString( ), out outSetting ) )
                {
                    target_list.EmailAlias = newList.EmailAlias;
                    target_list.EnableAssignToEmail = newList.EnableAssignToEmail ||
                                                      !string.IsNullOrEmpty( newList.EmailAlias );
                    target_list.RootFolder.Properties[ EMAIL_ROOTFOLDER_PROP_EMAIL_USE_SECURITY ] =
                        newList.EmailUseSecurity;
                    target_list.RootFolder.Properties[ EMAIL_ROOTFOLDER_PROP_EMAIL_SAVE_ATTACHMENTS ] =
                        newList.EmailSaveAttachments;
                    target_list.RootFolder.Properties[ EMAIL_ROOTFOLDER_PROP_EMAIL_ATTACHMENT_FOLDERS ] =
                        newList.EmailAttachmentFolders;
                    target_list.RootFolder.Properties[ EMAIL_ROOTFOLDER_PROP_EMAIL_OVERWRITE ] = newList.EmailOverwrite;
                    target_list.RootFolder.Properties[ EMAIL_ROOTFOLDER_PROP_EMAIL_SAVE_MEETINGS ] =
                        newList.EmailSaveMeetings;
                    target_list.RootFolder.Properties[ EMAIL_ROOTFOLDER_PROP_EMAIL_SAVE_ORIGINAL ] =
                        newList.EmailSaveOriginal;
                    target_list.RootFolder.Update( );
                }
            }
            catch ( SPException ex )
            {
                OperationHost.MarkStatus( Status.Informational, ex.Message );
            }
            catch
            {
            }

            #endregion

            // necessary for subsequent fields
            target_list.Update( );

            // First content type pass: make sure each packaged type exists on the list. A type
            // missing from the list is first searched under the source list's title, then looked
            // up by name through the site's web hierarchy. It is added from the site type when
            // found, otherwise an informational status is reported.
            if ( newList.ContentTypes != null )
            {
                ReplicatorWebEntity webEntity = targetList.ParentWeb;
                ReplicatorSiteEntity siteEntity = webEntity.ParentSite;

                foreach( IContentTypeEntity newCont in newList.ContentTypes )
                {
                    try
                    {
                        IContentTypeEntity listContentType = (IContentTypeEntity) contentTypeOps.FindEntity( targetList, newCont, null );

                        if ( listContentType == null )
                        {
                            IContentTypeEntity tmpCtEE = new ReplicatorContentTypeEntity( );
                            tmpCtEE.EntityName = srcEntity.Title;
                            listContentType = (IContentTypeEntity)contentTypeOps.FindEntity( targetList, tmpCtEE, null );
                        }

                        // Not there as a list-level Content Type, does the site have it?
                        SPContentType spCt = contentTypeOps.findContentTypeRecursive( targetList.ParentWeb.GetSPWeb( ), newCont.EntityName );

                        if ( listContentType == null && spCt != null )
                        {
                            contentTypeOps.CreateEntity( newCont, newCont, targetList );
                        }
                        else if ( listContentType == null && spCt == null )
                        {
                            OperationHost.MarkStatus( Status.Informational, ResourceText.GetString( "LIST_CONTENT_TYPE_DNE" ) );
                        }
                    }
                    catch ( System.Exception )
                    {
                    }
                }
                // Reloads the list so the fields and content types added above are visible to the
                // passes that follow.
                targetList.Refresh( );
            }

            // Replication columns and replicator settings are added when AddReplicationColumn is
            // on, and that setting defaults to true.
            if ( OperationHost.TestSetting(
                                           true, LIST_EVENT_SETTINTGS_CONTAINER, ListEventSettings.AddReplicationColumn.ToString( ) ) )
            {
                targetList.AddReplicatorListColumns( -1, targetList.ParentWeb, OperationHost, false );
                this.OperationHost.Connection.AddReplicatorSettings( targetList, targetList.ParentWeb );
            }

            // Update - Keyword Metadata
            setKeywordMetadata( newList, targetList );

            ArrayList fieldOmitList = new ArrayList( );
            foreach( SPField currentField in target_list.Fields )
            {
                // Any deletable, visible, user-editable column on the target starts as a deletion
                // candidate; the loop over the incoming fields removes every column it finds or
                // adds, and whatever remains is deleted further down when fields were packaged.
                if ( ( !currentField.ReadOnlyField || currentField.Type == SPFieldType.Calculated
                       || currentField.Type == SPFieldType.Lookup )
                     && !checkFieldOmitList( currentField ) && !currentField.Hidden
                     && currentField.CanBeDeleted && currentField.Group != "_hidden"
                     && currentField.InternalName != "ContentType" )
                {
                    fieldOmitList.Add( currentField.InternalName );
                }
            }

            // For every packaged field except null entries and UnsupportedField, the field is
            // bound to the target, looked up, added if missing and looked up again. A field that
            // is found is removed from the deletion candidates and then updated. An update failure
            // is reported and logged as a warning, and the loop continues.
            if ( newList.Fields != null )
            {
                foreach( FieldTypes.Field currentField in newList.Fields )
                {
                    if ( currentField != null && !( currentField is UnsupportedField ) )
                    {
                        currentField.SetContext( OperationHost.Connection, target_list, OperationHost );
                        SPField foundField = null;
                        try
                        {
                            foundField = currentField.FindField( targetList );
                        }
                        catch
                        {
                        }

                        if ( foundField == null )
                        {
                            currentField.AddField( targetList );
                            try
                            {
                                foundField = currentField.FindField( targetList );
                            }
                            catch
                            {
                            }
                        }

                        if ( foundField != null )
                        {
                            fieldOmitList.Remove( foundField.InternalName );

                            try
                            {
                                currentField.UpdateField( targetList, foundField );
                            }
                            catch ( System.Exception ex )
                            {
                                OperationHost.MarkStatus(
                                                         Status.Informational, ResourceText.GetString( "LIST_ERR_FIELD_UPDATE", foundField.Title ) );
                                ReplicatorException.LogException(
                                                                 ex, "Updating List Column", string.Empty, ReplicatorException.Level.Warning, true );
                            }
                        }
                    }
                }
            }

            // Only a null Fields array cancels deletion. An empty but non-null array leaves every
            // candidate in the list, so all of them are deleted.
            if ( newList.Fields == null )
            {
                fieldOmitList.Clear( );
            }

            foreach( string fieldToDelete in fieldOmitList )
            {
                try
                {
                    object outSetting = null;
                    if (
                        OperationHost.TestSetting(
                                                  false, "Lorvevex.Replicator.EventHandlers.ListItemEvent",
                                                  Constants.ListItemEventSettings.AddArrivalStamp.ToString( ), out outSetting ) )
                    {
                        // The target entity's ReservedTimeStampField is refreshed from the setting
                        // on each pass through the loop.
                        targetList.ReservedTimeStampField = (string) outSetting;
                    }

                    // If the arrival-stamp setting is off, outSetting stays null and the omitted
                    // field is deleted without comparing it to the arrival-stamp name.
                    if ( outSetting == null || ( (string) outSetting ).ToUpper( ) != fieldToDelete.ToUpper( ) )
                    {
                        // Deletion goes through the FieldFactory wrapper matching the column's
                        // type. A failure on one column is swallowed and the next column is tried.
                        SPField field = targetList.GetSPList( ).Fields.GetFieldByInternalName( fieldToDelete );

                        FieldFactory.Create( OperationHost.Connection, targetList.ParentWeb, field ).Delete(
                                                                                                             targetList );
                    }
                }
                catch
                {
                }
            }

            // Second content type pass: the target's non-folder types start as deletion
            // candidates. Each packaged type is found and updated, and its name is struck from the
            // candidates. Whatever remains is deleted by name, and then the order is applied.
            if ( newList.ContentTypes != null )
            {
                // Enable Content Types
                if ( targetList.GetSPList( ).ContentTypesEnabled != newList.ContentTypesEnabled )
                {
                    targetList.GetSPList( ).ContentTypesEnabled = newList.ContentTypesEnabled;
                    targetList.GetSPList( ).Update( );
                }

                ArrayList contentTypesToDelete = new ArrayList( );
                foreach( SPContentType existingContentType in targetList.GetSPList( ).ContentTypes )
                {
                    if ( existingContentType.Id.Parent != SPBuiltInContentTypeId.Folder )
                    {
                        contentTypesToDelete.Add( existingContentType.Name );
                    }
                }

                for ( int i = 0; i < newList.ContentTypes.Length; i++ )
                {
                    SPContentType newSPContentTypeForList = null;

                    IContentTypeEntity targetContentType = null;
                    IContentTypeEntity tmpOldConTypeForNewContentTypeCreation = null;
                    // get new content type version and check for existence
                    try
                    {
                        tmpOldConTypeForNewContentTypeCreation = newList.ContentTypes[ i ];
                        targetContentType = (IContentTypeEntity) contentTypeOps.FindEntity( targetList, tmpOldConTypeForNewContentTypeCreation, null );
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The packaged type is passed as both old and new, and the call runs even
                        // when the lookup found nothing. Any exception is swallowed, and the name
                        // is only struck when a matching SPContentType exists.
                        contentTypeOps.UpdateEntity( tmpOldConTypeForNewContentTypeCreation, tmpOldConTypeForNewContentTypeCreation, targetContentType, false );
                    }
                    catch
                    {
                    }

                    if ( targetContentType != null && targetContentType.GetSPContentType( ) != null )
                    {
                        newSPContentTypeForList = targetContentType.GetSPContentType( );
                        contentTypesToDelete.Remove( newSPContentTypeForList.Name );
                    }
                }

                for ( int i = 0; i < contentTypesToDelete.Count; i++ )
                {
                    try
                    {
                        targetList.GetSPList( ).ContentTypes.Delete(
                                                                    targetList.GetSPList( ).ContentTypes[ contentTypesToDelete[ i ] as string ].Id );
                    }
                    catch
                    {
                    }
                }

                // Reorder content types
                try
                {
                    // The packaged names are mapped to target types by name and compared with the
                    // current root folder order. A different count, or a different name at any
                    // index where both sides are non-null, writes a unique order. For example,
                    // current [A, B] against desired [B, A] differs at index 0, so the new order
                    // is written.
                    if ( newList.ContentTypeOrder != null && newList.ContentTypeOrder.Length > 0 )
                    {
                        SPContentType[ ] contentTypeOrder =
                            new SPContentType[newList.ContentTypeOrder.Length];
                        int tmpCtCounter = 0;

                        foreach( string contentTypeName in newList.ContentTypeOrder )
                        {
                            contentTypeOrder[ tmpCtCounter++ ] = targetList.GetSPList( ).ContentTypes[ contentTypeName ];
                        }

                        bool ctoNeedsUpdate = false;
                        if ( targetList.GetSPList( ).RootFolder.ContentTypeOrder.Count != contentTypeOrder.Length )
                        {
                            ctoNeedsUpdate = true;
                        }
                        else
                        {
                            for ( int i = 0; i < contentTypeOrder.Length; i++ )
                            {
                                SPContentType existingRFCT = targetList.GetSPList( ).RootFolder.ContentTypeOrder[ i ];
                                SPContentType desiredRFCT = contentTypeOrder[ i ];

                                if ( existingRFCT != null && desiredRFCT != null && existingRFCT.Name != desiredRFCT.Name )
                                {
                                    ctoNeedsUpdate = true;
                                    break;
                                }
                            }
                        }

                        if ( ctoNeedsUpdate )
                        {
                            targetList.GetSPList( ).RootFolder.UniqueContentTypeOrder = contentTypeOrder;

                            targetList.GetSPList( ).RootFolder.Update( );
                            targetList.Refresh( );
                        }
                    }
                }
                catch
                {
                }

                targetList.Refresh( );
            }

            // Permissions are applied after fields and content types, so breaking or resetting
            // inheritance does not interfere with those passes.
            updatePermissions( newList, targetList );
            bool enabled = false;
            object outObjSetting = null;
            // Property bag replication defaults to off. The packaged bag is pointed at the target
            // entity before Update runs.
            enabled = OperationHost.TestSetting(
                                                enabled, LIST_EVENT_SETTINTGS_CONTAINER, ListEventSettings.IncludePropertyBag.ToString( ),
                                                out outObjSetting );

            if ( enabled && newList.PropertyBag != null )
            {
                newList.PropertyBag.ParentEntity = targetList;
                newList.PropertyBag.Update( true );
            }

            // Return the target list
            return targetList;
        }

        /// <summary>
        /// Locks site navigation on a best-effort basis, turns AllowDeletion on when it is off, and
        /// then either recycles the list or deletes it outright. The choice depends on whether the
        /// target web application has its recycle bin enabled.
        /// </summary>
        public override void DeleteEntity( IEntity OldEntity, IEntity TargetEntity )
        {
            ReplicatorListEntity OldList = ( ReplicatorListEntity )OldEntity;
            ReplicatorListEntity TargetList = ( ReplicatorListEntity )TargetEntity;

            ReplicatorWebEntity TargetWeb = ( ReplicatorWebEntity )TargetEntity.ParentEntity;

            bool recyclingEnabled = TargetWeb.GetSPWeb( ).Site.WebApplication.RecycleBinEnabled;

            try
            {
                LookAndFeel.SiteNavigationOperations.SiteNavigationLock(this.OperationHost, TargetWeb, true, false);
            }
            catch
            {
            }

            // A list can not be deleted if it does not allow deletion.
            SPList splist = TargetList.GetSPList( );
            if ( !splist.AllowDeletion )
            {
                splist.AllowDeletion = true;
                splist.Update( );
            }

            // Recycle the list instead of purging it when the recycle bin is enabled.
            if ( recyclingEnabled )
            {
                splist.Recycle( );
            }
            else
            {
                TargetWeb.GetSPWeb( ).Lists.Delete( splist.ID );
            }
        }

        /// <summary>
        /// Clears the host's current locks, then locks the target list under 100, 101 and 102 with
        /// ForceAdd passed through. It queues a list event named after the old list's title,
        /// falling back to the entity name when the title is empty.
        /// </summary>
        public override void CascadeEntity( int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity,
                                            bool ForceAdd, string QueueSetName, Guid ClassificationId )
        {
            ReplicatorListEntity oldList = ( ReplicatorListEntity )OldEntity;
            ReplicatorListEntity newList = ( ReplicatorListEntity )NewEntity;

            ReplicatorListEntity targetList = ( ReplicatorListEntity )TargetEntity;

            OperationHost.Unlock( );
            OperationHost.LockEntity(
                                     100, targetList.ParentEntity.EntityId, targetList.LockString, false, ForceAdd );
            OperationHost.LockEntity(
                                     101, targetList.ParentEntity.EntityId, targetList.LockString, false, ForceAdd );
            OperationHost.LockEntity(
                                     102, targetList.ParentEntity.EntityId, targetList.LockString, false, ForceAdd );

            string eventName = OldEntity.EntityName;
            if ( !string.IsNullOrEmpty( oldList.Title ) )
            {
                eventName = oldList.Title;
            }

            OperationHost.AddEvent(
                                   OldEntity, TargetEntity, Lorvevex.Replicator.EventGroupIds.ListEvents, EventId,
                                   eventName, ForceAdd, QueueSetName, ClassificationId );
        }

        // Assumes that the doc template metadata will all be defaulted when the List entity is created.
        private void loadTemplateData( ReplicatorListEntity ListEntity )
        {
            // Only a document library exposes DocumentTemplateUrl. For any other list, or an empty
            // URL, nothing is recorded.
            SPList sourceList = ListEntity.GetSPList( );
            // Document template
            SPDocumentLibrary docLibary = sourceList as SPDocumentLibrary;
            string templateURL = string.Empty;

            if ( docLibary != null )
            {
                templateURL = docLibary.DocumentTemplateUrl;
            }

            if ( !string.IsNullOrEmpty( templateURL ) )
            {
                SPFile docTemplateFile = sourceList.ParentWeb.GetFile( templateURL );

                if ( docTemplateFile != null && docTemplateFile.Exists )
                {
                    // Extension matching uses the lower-cased extension, so "Report.DOTX" maps to
                    // the DOTX type. An extension missing from the table falls back to the DOC
                    // type.
                    string fileExt = Path.GetExtension( docTemplateFile.Name ).ToLower( );

                    if ( fileExt.Equals( DOC_TEMPLATE_EXTENSION_DOC ) )
                    {
                        ListEntity.DocumentTemplateType = DOC_TEMPLATE_TYPE_DOC;
                    }
                    else if ( fileExt.Equals( DOC_TEMPLATE_EXTENSION_HTM ) )
                    {
                        ListEntity.DocumentTemplateType = DOC_TEMPLATE_TYPE_HTM;
                    }
                    else if ( fileExt.Equals( DOC_TEMPLATE_EXTENSION_XLS ) )
                    {
                        ListEntity.DocumentTemplateType = DOC_TEMPLATE_TYPE_XLS;
                    }
                    else if ( fileExt.Equals( DOC_TEMPLATE_EXTENSION_POT ) )
                    {
                        ListEntity.DocumentTemplateType = DOC_TEMPLATE_TYPE_POT;
                    }
                    else if ( fileExt.Equals( DOC_TEMPLATE_EXTENSION_DOTX ) )
                    {
                        ListEntity.DocumentTemplateType = DOC_TEMPLATE_TYPE_DOTX;
                    }
                    else if ( fileExt.Equals( DOC_TEMPLATE_EXTENSION_XLSX ) )
                    {
                        ListEntity.DocumentTemplateType = DOC_TEMPLATE_TYPE_XLSX;
                    }
                    else if ( fileExt.Equals( DOC_TEMPLATE_EXTENSION_PPTX ) )
                    {
                        ListEntity.DocumentTemplateType = DOC_TEMPLATE_TYPE_PPTX;
                    }
                    else if ( fileExt.Equals( DOC_TEMPLATE_EXTENSION_ONE ) )
                    {
                        ListEntity.DocumentTemplateType = DOC_TEMPLATE_TYPE_ONE;
                    }
                    else if ( fileExt.Equals( DOC_TEMPLATE_EXTENSION_XML ) )
                    {
                        ListEntity.DocumentTemplateType = DOC_TEMPLATE_TYPE_XML;
                    }
                    else
                    {
                        ListEntity.DocumentTemplateType = DOC_TEMPLATE_TYPE_DOC;
                    }

                    // The template content is shipped only when it is customized. On WSS30 that
                    // means exactly Customized; on later versions it means any status other than
                    // Uncustomized. Otherwise only DocumentTemplateType is recorded.
                    if ( ( WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30
                           && docTemplateFile.CustomizedPageStatus == SPCustomizedPageStatus.Customized ) ||
                         WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30
                         && docTemplateFile.CustomizedPageStatus != SPCustomizedPageStatus.Uncustomized )
                    {
                        ListEntity.DocumentTemplateURL = templateURL;
                        ListEntity.TemplateFileName = docTemplateFile.Name;

                        //Significantly saving time with compressed document types, save almost all of the time a zipfile takes to replicate
                        bool compressionEnabled = false;
                        short compressionLevel = -1;
                        // Zip-based template files are transferred with the configured
                        // recompression level only when the zip optimization setting is on.
                        // Otherwise compression stays off with level -1.
                        if ( Lorvevex.Replicator.Utilities.ZipHelper.isZipCompressedFile( docTemplateFile.Name ) && OperationHost.GetConfiguration<bool>( "Replicator.Settings.GeneralSettings.EnableZipFileFormatOptimizationProcessing" ) )
                        {
                            compressionEnabled = true;
                            compressionLevel = OperationHost.GetConfiguration<short>( "Replicator.Settings.GeneralSettings.DocxRezipCompressionLevel" );
                        }

                        using( Stream docStream = docTemplateFile.OpenBinaryStream( ) )
                        {
                            if ( docTemplateFile.Name.EndsWith( ".xsn", StringComparison.OrdinalIgnoreCase ) )
                            {
                                // The InfoPath template is built from a separate byte copy, while
                                // the open stream is still handed to PutData below.
                                byte[] binary = docTemplateFile.OpenBinary( );

                                try
                                {
                                    // The library URL is built from the web URL and the folder
                                    // URL, joined by exactly one slash.
                                    string fullDocumentLibraryUrl = docTemplateFile.ParentFolder.ParentWeb.Url;
                                    if ( !fullDocumentLibraryUrl.EndsWith( "/" ) )
                                    {
                                        fullDocumentLibraryUrl += "/";
                                    }
                                    fullDocumentLibraryUrl += docTemplateFile.ParentFolder.Url;

                                    InfoPathTemplate infoPath = new InfoPathTemplate(binary);
                                    ReplicatorListEntity tempTargetListEntity = new ReplicatorListEntity( );
                                    // A temporary entity bound to the source list is given to
                                    // LoadTemplate as its list context.
                                    tempTargetListEntity.SetSPList(ListEntity.ParentWeb, sourceList);
                                    infoPath.LoadTemplate(
                                                          OperationHost.Connection, tempTargetListEntity, null, fullDocumentLibraryUrl );

                                    // If loading fails, InfoPathTemplate stays unset. The error is
                                    // logged and traced, and the raw file is still stored below.
                                    ListEntity.InfoPathTemplate = infoPath;
                                }
                                catch ( System.Exception ex )
                                {
                                    ReplicatorException.LogException(
                                                                     ex,
                                                                     "DocLibAddEvent::getTemplateData - LoadTemplate" + Environment.NewLine + "ERROR=" +
                                                                     ex.Message );
                                    if ( Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo )
                                    {
                                        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                                                                                                     "DocLibAddEvent::getTemplateData - LoadTemplate", "ERROR=" + ex.Message );
                                    }
                                }
                            }

                            // The data is keyed by the list's EntityId. setTemplateData reads it
                            // back with GetData under that same id.
                            OperationHost.PutData(
                                                  ListEntity.EntityId.ToString( ), docTemplateFile.Name, docStream, compressionEnabled, compressionLevel );
                        }

                        int indexOfRoot = -1;

                        // Keeps only the part after the first occurrence of the root folder URL.
                        // For example "Shared Documents/Forms/template.dotx" with root "Shared
                        // Documents" becomes "/Forms/template.dotx".
                        indexOfRoot = ListEntity.DocumentTemplateURL.IndexOf( sourceList.RootFolder.Url );

                        if ( indexOfRoot > -1 )
                        {
                            ListEntity.DocumentTemplateURL = ListEntity.DocumentTemplateURL.Substring(
                                                                                                       indexOfRoot + sourceList.RootFolder.Url.Length );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for any collection that is neither forms nor views. Each URL is cut to its
        /// last path segment, so "Lists/Tasks/AllItems.aspx" becomes "AllItems.aspx".
        /// </summary>
        private string[ ] saveUrlsToArray( SPBaseCollection source )
        {
            string[ ] processedUrlArray = new string[source.Count];
            for ( int i = 0; i < source.Count; i++ )
            {
                string tmpUrl = string.Empty;
                if ( source is SPFormCollection )
                {
                    tmpUrl = ( (SPFormCollection) source )[ i ].Url;
                }
                else if ( source is SPViewCollection )
                {
                    tmpUrl = ( (SPViewCollection) source )[ i ].Url;
                }
                else
                {
                    return null;
                }

                // workaround for SP omitting / in rootfolder
                string[ ] pathParts = tmpUrl.Split( '/' );
                if ( pathParts.Length != 0 )
                {
                    tmpUrl = pathParts[pathParts.Length - 1];
                }

                processedUrlArray[ i ] = tmpUrl;
            }

            return processedUrlArray;
        }

        /// <summary>
        /// Collects packageable columns and orders them so that names a column references are
        /// listed before the column itself. With the read-only setting off, a read-only column is
        /// still kept when it is calculated, visible and not a workflow status column, or indexed.
        /// </summary>
        protected virtual void enumerateFields( ReplicatorListEntity ListEntity )
        {
            SPList list = ListEntity.GetSPList( );

            Hashtable fieldsByName = new Hashtable( );
            ArrayList fieldsWithReferences = new ArrayList( );

            bool replicateReadOnlyField = OperationHost.GetConfiguration<bool>("Replicator.Settings.GeneralSettings.ReplicateReadOnlyFields");

            Brabefen.Replicator.Utilities.ListHelper listHelperObj = Brabefen.Replicator.Utilities.ListHelper.CreateHelper( );

            foreach( SPField field in list.Fields )
            {
                bool includeField = true;
                if ( field.ReadOnlyField && !replicateReadOnlyField )
                {
                    includeField = false;
                    if ( field.Type == SPFieldType.Calculated || ( !field.Hidden
                                                                   && field.Type != SPFieldType.WorkflowStatus ) || listHelperObj.IsFieldIndexed( field.Id, list ) )
                    {
                        includeField = true;
                    }
                }

                if ( includeField && !checkFieldOmitList( field ) )
                {
                    // This needs to be enclosed within a Try/Catch due to the fact it is currently broken for some field types.
                    try
                    {
                        // Referenced names are added before the column's own name further down. A
                        // calculated C that references A and B, seen before A and B, yields the
                        // order A, B, C.
                        if ( field.FieldReferences != null )
                        {
                            foreach( string fieldRef in field.FieldReferences )
                            {
                                if ( !fieldsWithReferences.Contains( fieldRef ) )
                                {
                                    fieldsWithReferences.Add( fieldRef );
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    FieldTypes.Field tempField = null;
                    try
                    {
                        // If a column cannot be wrapped, the failure is traced. The exception is
                        // rethrown unless ContinueProcessingWithoutAllFields is on, which defaults
                        // to true; in that case the column is just left out.
                        tempField = FieldFactory.Create(
                                                        OperationHost.Connection, ListEntity.ParentWeb, field );
                    }
                    catch ( System.Exception ex )
                    {
                        // Trace the failure:
                        if ( Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo )
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                                                                                         "Fields", "Failed to package field.", ex.Message );
                        }

                        // Determine whether or not we should be continuing after NOT including the problem field
                        if ( !OperationHost.TestSetting(
                                                        true, "Lorvevex.Replicator.EventHandlers.ListItemEvent",
                                                        Constants.ListItemEventSettings
                                                                 .ContinueProcessingWithoutAllFields.ToString( ) ) )
                        {
                            throw;
                        }
                    }

                   if ( tempField != null )
                    {
                        fieldsByName.Add( tempField.Name, tempField );
                        if ( !fieldsWithReferences.Contains( field.InternalName ) )
                        {
                            fieldsWithReferences.Add( field.InternalName );
                        }
                    }
                }
            }

            // Test whether we ignore column title changes:
            try
            {
                object outIgoreColumnTitleSetting = null;
                OperationHost.TestSetting(
                                          false, LIST_EVENT_SETTINTGS_CONTAINER,
                                          ListEventSettings.IgnoreColumnTitleChanges.ToString( ),
                                          out outIgoreColumnTitleSetting );
            }
            catch
            {
            }

            // Ensure references are made before affected columns...
            List<FieldTypes.Field> orderedFields = new List<FieldTypes.Field>( );
            foreach( string fieldName in fieldsWithReferences )
            {
                FieldTypes.Field field = (FieldTypes.Field) fieldsByName[ fieldName ];
                orderedFields.Add( field );
            }

            ListEntity.Fields = orderedFields.ToArray( );
        }

        /// <summary>
        /// Returns true when the column should not be replicated. A null column returns false. A
        /// column in _omitFields counts only when it is not indexable, while a column in
        /// _additionalOmitFields counts in every case. Both comparisons ignore case.
        /// </summary>
        protected virtual bool checkFieldOmitList( SPField Field )
        {
            if ( Field != null )
            {
                Brabefen.Replicator.Utilities.ListHelper listHelperObj = Brabefen.Replicator.Utilities.ListHelper.CreateHelper( );
                // Fields that should never be replicated
                for ( int i = 0; i < _omitFields.Length; i++ )
                {
                    if ( _omitFields[ i ].ToUpper( ) == Field.InternalName.ToUpper( ) && !listHelperObj.IsFieldIndexable( Field ) )
                    {
                        return true;
                    }
                }

                if ( _additionalOmitFields != null )
                {
                    foreach( string omitField in _additionalOmitFields )
                    {
                        if ( omitField.ToUpper( ) == Field.InternalName.ToUpper( ) )
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing when IgnorePermissionChanges is configured. With unique permissions in the
        /// package, the target's current assignments are indexed by name and each packaged
        /// permission is found or created, then updated. Assignments that were not matched are
        /// removed afterwards. Without unique permissions, the target goes back to inheriting from
        /// its parent.
        /// </summary>
        protected void updatePermissions( ReplicatorListEntity NewListEntity, ReplicatorListEntity TargetListEntity )
        {
            if ( OperationHost.GetConfiguration<bool>( "Replicator.Settings.ReplicationEvents.IgnorePermissionChanges" ) )
            {
                return;
            }

            if ( NewListEntity.HasUniquePermissions )
            {
                if ( NewListEntity.Permissions != null )
                {
                    if ( !TargetListEntity.GetSPList( ).HasUniqueRoleAssignments )
                    {
                        lockLookAndFeelEvents( TargetListEntity );
                        // Breaking inheritance with copying keeps the parent's assignments. Those
                        // that no packaged permission matches are then removed by the loop at the
                        // end of this method.
                        TargetListEntity.GetSPList( ).BreakRoleInheritance( true );
                    }

                    Hashtable currentPermissions = new Hashtable( );
                    foreach( SPRoleAssignment roleAssignment in TargetListEntity.GetSPList( ).RoleAssignments )
                    {
                        if ( Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo )
                        {
                            Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                                                                                         "SecurableObjectEvent::ApplyEvent", "Enumerate Existing Role Assignment",
                                                                                         roleAssignment.Member.Name );
                        }

                        // On WSS30 users are keyed by login name and other principals by name.
                        // Later versions read a LoginName property by name for every principal
                        // type. Duplicate keys are skipped.
                        if ( WSSVersionHelper.GetMajorVersion
                             == WSSVersionHelper.SharePointVersion.WSS30 )
                        {
                            if ( roleAssignment.Member is SPUser )
                            {
                                if ( !currentPermissions.ContainsKey( ( (SPUser)roleAssignment.Member ).LoginName ) )
                                {
                                	currentPermissions.Add( ((SPUser)roleAssignment.Member).LoginName, roleAssignment.Member );
                                }
                            }
                            else
                            {
                                if ( !currentPermissions.ContainsKey( roleAssignment.Member.Name ) )
                                {
                                	currentPermissions.Add( roleAssignment.Member.Name, roleAssignment.Member );
                                }
                            }
                        }
                        else
                        {
                            string memberName =
                                WSSVersionHelper.GetPropertyValue<string>(
                                                                          roleAssignment.Member, "LoginName" );
                            if ( !currentPermissions.ContainsKey( memberName ) )
                            {
                            	currentPermissions.Add(
                                                   memberName, roleAssignment.Member );
                            }
                        }
                    }

                    // Role events on the parent web and the root web are locked before permissions
                    // are created or changed.
                    lockRoleEvents( TargetListEntity.ParentWeb );
                    if ( NewListEntity.Permissions != null && NewListEntity.Permissions.Length > 0 )
                    {
                        PermissionOperations permissionOps = new PermissionOperations( OperationHost );
                        foreach( IPermissionEntity permission in NewListEntity.Permissions )
                        {
                            IPermissionEntity currentPermission =
                                (IPermissionEntity) permissionOps.FindEntity( TargetListEntity, permission, permission );

                            bool wasNew = false;
                            if ( currentPermission == null )
                            {
                                try
                                {
                                    currentPermission = (IPermissionEntity) permissionOps.CreateEntity( permission, permission, TargetListEntity );
                                    wasNew = true;
                                }
                                catch (ReplicatorException e)
                                {
                                    OperationHost.MarkStatus( Status.Informational, e.Message );
                                }

                            }

                            if ( currentPermission != null )
                            {
                                permissionOps.UpdateEntity( permission, permission, currentPermission, wasNew );
                                // The key removed here is Member.EntityName, so an assignment
                                // survives only when that name equals the key used while indexing.
                                currentPermissions.Remove( currentPermission.Member.EntityName );
                            }
                        }
                    }

                    // Removes whatever is left. For example, a target holding X and Y with a
                    // package holding Y and Z ends with Y updated, Z created and X removed.
                    foreach( SPPrincipal user in currentPermissions.Values )
                    {
                        TargetListEntity.GetSPList( ).RoleAssignments.Remove( user );
                    }
                }
            }
            else
            {
                if ( TargetListEntity.GetSPList( ).HasUniqueRoleAssignments )
                {
                    lockLookAndFeelEvents( TargetListEntity );
                    TargetListEntity.GetSPList( ).ResetRoleInheritance( );
                }
            }
        }

        /// <summary>
        /// Locks look-and-feel events for the list's parent web, then the list title under 100 and
        /// the list id under 101, before inheritance is broken or reset.
        /// </summary>
        private void lockLookAndFeelEvents( ReplicatorListEntity ListEntity )
        {
            if ( ListEntity != null )
            {
                LockLookAndFeelEvents( ListEntity.ParentWeb, ListEntity );
                OperationHost.LockEntity(
                                         100, ListEntity.ParentWeb.EntityId, ListEntity.Title, true, false );
                OperationHost.LockEntity(
                                         101, ListEntity.EntityId, string.Empty, true, false );
            }
        }

        /// <summary>
        /// Locks every role of this web, and of the site's root web when this web is not the root
        /// web, under 400 by name and 401 and 402 by ID. Any failure is ignored.
        /// </summary>
        private void lockRoleEvents( ReplicatorWebEntity ParentWeb )
        {
            try
            {
                foreach( SPRole role in ParentWeb.GetSPWeb( ).Roles )
                {
                    OperationHost.LockEntity(
                                             400, ParentWeb.EntityId, role.Name, true, false );
                    OperationHost.LockEntity(
                                             401, ParentWeb.EntityId, role.ID.ToString( ), true, false );
                    OperationHost.LockEntity(
                                             402, ParentWeb.EntityId, role.ID.ToString( ), true, false );
                }

                if ( !ParentWeb.GetSPWeb( ).IsRootWeb )
                {
                    foreach( SPRole role in ParentWeb.GetSPWeb( ).Site.RootWeb.Roles )
                    {
                        OperationHost.LockEntity(
                                                 400, ParentWeb.EntityId, role.Name, true, false );
                        OperationHost.LockEntity(
                                                 401, ParentWeb.EntityId, role.ID.ToString( ), true, false );
                        OperationHost.LockEntity(
                                                 402, ParentWeb.EntityId, role.ID.ToString( ), true, false );
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the document template on the target from the data stored under the list's
        /// EntityId by loadTemplateData. It recreates the folder path, replaces the file, converts
        /// an InfoPath template when one was packaged, points the library at the file and activates
        /// an .xsn template for browser use.
        /// </summary>
        protected void setTemplateData( ReplicatorListEntity NewListEntity, ReplicatorListEntity TargetListEntity )
        {
            if ( NewListEntity != null && TargetListEntity != null )
            {
                ReplicatorWebEntity tempWeb = TargetListEntity.ParentWeb;
                SPList list = TargetListEntity.GetSPList( );
                SPFile templateFile = null;

                byte[] fileBytes = null;
                try
                {
                    fileBytes = this.OperationHost.GetData( NewListEntity.EntityId.ToString( ) );
                }
                catch ( ReplicatorException )
                {
                }

                // The template is written only when both a file name and non-empty stored data
                // exist. Otherwise templateFile stays null, and the URL update and activation
                // steps below do nothing.
                if ( NewListEntity.TemplateFileName != null && NewListEntity.TemplateFileName.Length > 0 && fileBytes != null && fileBytes.Length > 0 )
                {
                    // With "/Forms/template.dotx", the split gives "", "Forms" and
                    // "template.dotx". Dequeue drops the empty first part, and createFolder then
                    // stops before the file name, returning the Forms folder.
                    Queue docUrl = new Queue( NewListEntity.DocumentTemplateURL.Split( '/' ) );
                    docUrl.Dequeue( ); // remove the first path part
                    SPFolder tempFolder = createFolder( docUrl, list.RootFolder, true );

                    try
                    {
                        tempFolder.Files.Delete( NewListEntity.TemplateFileName );
                    }
                    catch
                    {
                    }

                    if ( NewListEntity.InfoPathTemplate != null )
                    {
                        try
                        {
                            string fullDocumentLibraryUrl = tempFolder.ParentWeb.Url;
                            if ( !fullDocumentLibraryUrl.EndsWith( "/" ) )
                            {
                                fullDocumentLibraryUrl += "/";
                            }
                            fullDocumentLibraryUrl += tempFolder.Url;

                            if ( NewListEntity.InfoPathTemplate.FileBytes == null )
                            {
                                // The transferred bytes are supplied only when the template has
                                // none. The converted result replaces them only when it is
                                // non-null.
                                NewListEntity.InfoPathTemplate.FileBytes = fileBytes;
                            }
                            byte[] convertedBinaryArray = NewListEntity.InfoPathTemplate.SaveTemplate(
                                                                                                       OperationHost.Connection, TargetListEntity, null, fullDocumentLibraryUrl );

                            if ( convertedBinaryArray != null )
                            {
                                fileBytes = convertedBinaryArray;
                            }
                        }
                        catch ( System.Exception ex )
                        {
                            ReplicatorException.LogException(
                                                             ex,
                                                             "DocLibAddEvent::SetTemplateData - SaveTemplate" + Environment.NewLine + "ERROR=" +
                                                             ex.Message );
                            if ( Lorvevex.Replicator.Utilities.GeneralSettings.TraceError )
                            {
                                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                                                                                             "DocLibAddEvent::SetTemplateData - SaveTemplate", "ERROR=" + ex.Message );
                            }
                        }
                    }

                    tempFolder.Files.Add( NewListEntity.TemplateFileName, fileBytes, true );
                    templateFile = tempFolder.Files[ NewListEntity.TemplateFileName ];
                }

                // The library's template URL is changed only when it differs from the file just
                // written, which avoids an unneeded Update.
                if ( NewListEntity.DocumentTemplateURL != null && NewListEntity.DocumentTemplateURL.Length > 0
                     && templateFile != null )
                {
                    tempWeb.GetSPWeb( ).Lists.IncludeRootFolder = true;

                    SPDocumentLibrary docLibary = null;

                    docLibary = TargetListEntity.GetSPList( ) as SPDocumentLibrary;
                    if ( docLibary != null )
                    {
                        if ( docLibary.DocumentTemplateUrl != templateFile.Url )
                        {
                            docLibary.DocumentTemplateUrl = templateFile.Url;
                            docLibary.Update( );
                        }
                    }
                }

                // publish form
                try
                {
                    if ( templateFile != null && templateFile.Name.EndsWith( ".xsn", StringComparison.OrdinalIgnoreCase ) )
                    {
                        InfoPathHelper.Create( ).BrowserActivateFormTemplate( templateFile );
                    }
                }
                catch ( System.Exception ex )
                {
                    ReplicatorException.LogException(
                                                     ex,
                                                     "DocLibAddEvent::SetTemplateData - BrowserActivateFormTemplate" + Environment.NewLine + "ERROR=" +
                                                     ex.Message );
                    if ( Lorvevex.Replicator.Utilities.GeneralSettings.TraceError )
                    {
                        Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution(
                                                                                     "DocLibAddEvent::SetTemplateData - BrowserActivateFormTemplate", "ERROR=" + ex.Message );
                    }
                }
            }
        }

        /// <summary>
        /// Returns the folder that will hold the file, creating a missing subfolder along the way.
        /// </summary>
        protected SPFolder createFolder( Queue FolderPath, SPFolder RootFolder, bool ContainsFile )
        {
            return findFolder( FolderPath, RootFolder, true, ContainsFile );
        }

        /// <summary>
        /// Walks the queue one name at a time, recursing into the matching subfolder; each call
        /// removes one name from the queue. With ContainsFile the last element is treated as a file
        /// name and is not walked. An empty queue returns the folder passed in.
        /// </summary>
        protected SPFolder findFolder( Queue FolderPath, SPFolder RootFolder, bool CreateIfMissing, bool ContainsFile )
        {
            if ( FolderPath.Count == 0 || ( ContainsFile && FolderPath.Count == 1 ) )
            {
                return RootFolder;
            }

            SPFolder subFolder = null;

            string folderName = (string) FolderPath.Dequeue( );

            foreach( SPFolder testFolder in RootFolder.SubFolders )
            {
                if ( testFolder.Name == folderName )
                {
                    subFolder = testFolder;
                    break;
                }
            }

            // A missing subfolder is added under the current folder when creation is allowed;
            // otherwise null is returned.
            if ( subFolder == null && folderName.Length > 0 )
            {
                if ( CreateIfMissing )
                {
                    return RootFolder.SubFolders.Add( folderName );
                }
                else
                {
                    return null;
                }
            }

            return findFolder( FolderPath, subFolder, CreateIfMissing, ContainsFile );
        }

        /// <summary>
        /// Locks look-and-feel events for the web through WebOperations. When a list is given, it
        /// also locks each of its views through ViewOperations under 9002, and each form URL under
        /// 9030.
        /// </summary>
        internal void LockLookAndFeelEvents( IEntity ParentEntity, ReplicatorListEntity List )
        {
            ReplicatorWebEntity WebEntity = ( ReplicatorWebEntity )ParentEntity;
            if ( WebEntity != null )
            {
                WebOperations wOps = new WebOperations( this.OperationHost );
                wOps.LockLookAndFeelEvents( WebEntity );

                if ( List != null )
                {
                    ViewOperations viewOps = null;

                    if ( WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30 )
                    {
                        // On versions after WSS30 the version-specific ViewOperations is created
                        // by type name with no constructor arguments, and its host is set just
                        // below.
                        viewOps = (ViewOperations)WSSVersionHelper.GetAssembly( ).CreateInstance(
                                                       @"Brabefen.Replicator.WSS40.EntityOperations.SOM.LookAndFeel.ViewOperations", true, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[ 0 ], null, null );
                    }
                    else
                    {
                        viewOps = new ViewOperations();
                    }

                    viewOps.OperationHost = this.OperationHost;
                    foreach( SPView view in List.GetSPList( ).Views )
                    {
                        ViewEntity viewEntity = new ViewEntity( );
                        viewEntity.SetSPView( List, view );

                        viewOps.LockEntity( 9002, List, viewEntity, null, viewEntity, true, false );
                    }

                    foreach( SPForm webForm in List.GetSPList( ).Forms )
                    {
                        OperationHost.LockEntity(
                                                 9030, WebEntity.EntityId, webForm.Url, true, false );
                    }
                }
            }
        }

        /// <summary>
        /// Reads the taxonomy list setting EnableMetadataPromotion from a MetadataListFieldSettings
        /// built around the list, using reflection and a non-public property. When the assembly,
        /// the type or the constructor is missing, the entity is left untouched.
        /// </summary>
        protected void getMetadataPromotion( ReplicatorListEntity ListEntity )
        {
            SPList list = ListEntity.GetSPList( );

            // Use reflection since SharePoint.Taxonomy.dll can only be loaded on the server
            // dynamically load the Metadata asemmbly, to avoid any compilation errors
            try
            {
                Assembly taxonomy = Assembly.LoadWithPartialName( "Microsoft.SharePoint.Taxonomy" );

                if ( taxonomy != null )
                {
                    Type mtType = taxonomy.GetType( "Microsoft.SharePoint.Taxonomy.MetadataListFieldSettings" );

                    if ( mtType != null )
                    {
                        ConstructorInfo ctor = mtType.GetConstructor(new[] { typeof (SPList) });

                        if ( ctor != null )
                        {
                            object metadataListSetting = ctor.Invoke( new object[ ] { list } );

                            object enableMetadataPromotionValue = mtType.GetProperty( "EnableMetadataPromotion", BindingFlags.Instance | BindingFlags.NonPublic )
                                                                        .GetValue( metadataListSetting, null );

                            if ( enableMetadataPromotionValue != null )
                            {
                                ListEntity.EnableMetadataPromotion = (bool) enableMetadataPromotionValue;
                            }
                        }
                    }
                }
            }
            catch ( FileNotFoundException )
            {
                //  Not an exception we need to do anything about, this is the graceful failure utilized by SharePoint 2007.
            }
        }

        /// <summary>
        /// Writes the packaged EnableMetadataPromotion value into the target's
        /// MetadataListFieldSettings and calls its non-public Update so the change is saved. When
        /// the assembly, the type or the constructor is missing, nothing is changed.
        /// </summary>
        protected void setMetadataPromotion( ReplicatorListEntity NewListEntity, ReplicatorListEntity TargetListEntity )
        {
            SPList list = TargetListEntity.GetSPList( );

            // Use Reflection since SharePoint.Taxonomy.dll can only be loaded on the server
            // dynamically load the metadata assembly, to avoid an compilation errors
            try
            {
                Assembly taxonomy = Assembly.LoadWithPartialName( "Microsoft.SharePoint.Taxonomy" );

                if ( taxonomy != null )
                {
                    Type mtType = taxonomy.GetType( "Microsoft.SharePoint.Taxonomy.MetadataListFieldSettings" );

                    if ( mtType != null )
                    {
                        ConstructorInfo ctor = mtType.GetConstructor(new[] { typeof (SPList) });

                        if ( ctor != null )
                        {
                            object metadataListSetting = ctor.Invoke( new object[ ] { list } );


                            mtType.GetProperty( "EnableMetadataPromotion", BindingFlags.Instance | BindingFlags.NonPublic )
                                  .SetValue( metadataListSetting, NewListEntity.EnableMetadataPromotion, null );

                            // force an update on our metadata list setting
                            mtType.GetMethod( "Update", BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( metadataListSetting, null );
                        }
                    }
                }
            }
            catch ( FileNotFoundException )
            {
                // Not an exception we need to do anything about, this is the graceful failure utilized by SharePoint 2007.
            }
        }

        /// <summary>
        /// Reads EnableKeywordsField the same way getMetadataPromotion reads metadata promotion.
        /// The value is stored only when the property returns non-null.
        /// </summary>
        protected void getKeywordMetadata( ReplicatorListEntity ListEntity )
        {
            SPList list = ListEntity.GetSPList( );

            // Use reflection since SharePoint.Taxonomy.dll can only be loaded on the server
            // dynamically load the Metadata asemmbly, to avoid any compilation errors
            try
            {
                Assembly taxonomy = Assembly.LoadWithPartialName( "Microsoft.SharePoint.Taxonomy" );

                if ( taxonomy != null )
                {
                    Type mtType = taxonomy.GetType( "Microsoft.SharePoint.Taxonomy.MetadataListFieldSettings" );

                    if ( mtType != null )
                    {
                        ConstructorInfo ctor = mtType.GetConstructor(new[] { typeof (SPList) });

                        if ( ctor != null )
                        {

                            object keywordFieldSetting = ctor.Invoke( new object[ ] { list } );

                            object enableKeywordsFieldValue = mtType.GetProperty( "EnableKeywordsField", BindingFlags.Instance | BindingFlags.NonPublic )
                                                                    .GetValue( keywordFieldSetting, null );

                            if ( enableKeywordsFieldValue != null )
                            {
                                ListEntity.EnableKeywordsField = (bool) enableKeywordsFieldValue;
                            }
                        }
                    }
                }
            }
            catch ( FileNotFoundException )
            {
                // Not an exception we need to do anything about, this is the graceful failure utilized by SharePoint 2007.
            }
        }

        /// <summary>
        /// Writes EnableKeywordsField through the same reflection path as setMetadataPromotion,
        /// then calls the non-public Update so the setting is saved on the target list.
        /// </summary>
        protected void setKeywordMetadata( ReplicatorListEntity NewListEntity, ReplicatorListEntity TargetListEntity )
        {
            SPList list = TargetListEntity.GetSPList( );

            // Use Reflection since SharePoint.Taxonomy.dll can only be loaded on the server
            // dynamically load the  assembly, to avoid any compilation errors
            try
            {
                Assembly taxonomy = Assembly.LoadWithPartialName( "Microsoft.SharePoint.Taxonomy" );

                if ( taxonomy != null )
                {
                    Type mtType = taxonomy.GetType( "Microsoft.SharePoint.Taxonomy.MetadataListFieldSettings" );

                    if ( mtType != null )
                    {
                        ConstructorInfo ctor = mtType.GetConstructor(new[] { typeof (SPList) });

                        if ( ctor != null )
                        {
                            object keywordFieldSetting = ctor.Invoke( new object[ ] { list } );

                            mtType.GetProperty( "EnableKeywordsField", BindingFlags.Instance | BindingFlags.NonPublic )
                                  .SetValue( keywordFieldSetting, NewListEntity.EnableKeywordsField, null );

                            mtType.GetMethod( "Update", BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( keywordFieldSetting, null );
                        }
                    }
                }
            }
            catch ( FileNotFoundException )
            {
                // Not an exception we need to do anything about, this is the graceful failure utilized by SharePoint 2007.
            }
        }
    }
}
