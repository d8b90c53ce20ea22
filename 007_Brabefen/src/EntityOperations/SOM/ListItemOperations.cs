/*
 * Finds, in a target SharePoint list, the item that corresponds to a replicated source item.
 * FindEntity runs a cascade of lookups from the most to the least specific and stops at the first
 * one that yields an item. The stages are: a version already attached to the old item, a query by
 * replicator id, lookups by unique id, folder and file lookups, a parent list item id query or
 * direct id lookup, and finally column matching. Any item found gets a parent entity and is filled
 * with contents and permissions before it is returned.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using System;
using System.Collections.Generic;
using System.IO;
using Brabefen;
using Brabefen.EntityOperations;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Constants = Brabefen.EntityOperations.SOM.Constants;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.EntityOperations.SOM
{
    public partial class ListItemOperations : OperationBase
    {
        #region Internal Fields

        internal const string REPLICATIONOBJECTIDFIELDNAME = "ParentReplicationObjectID";
        internal const string LISTITEMIDFIELDNAME = "ParentListItemID";
        internal const string REPLICATIONSTATUSCOLUMN_FIELD_NAME = "ReplicationStatusColumn";

        internal const double EXTRACT_DATA_MAX_TIMEOUT = 30.0;
        internal const int EXTRACT_DATA_RETRY_WINDOW = 5000;

        #endregion Internal Fields

        #region Protected Fields

        protected const string APPROVAL_WF = "{e43856d2-1bb4-40ef-b08b-016d89a00409}";
        protected const string CHECK_IN_COMMENT_PROPERTY_NAME = "vti_sourcecontrolcheckincomment";

        #endregion Protected Fields

        #region Private Fields

        private const int LIST_TEMPLATE_EXTERNAL = 600;

        /// <summary>
        /// Starts as null.
        /// </summary>
        private List<string> _fieldSpecificOmitList = null;

        [NonSerialized] private bool? _createMissingParentFolders;

        #endregion Private Fields

        #region Constructors

        public ListItemOperations()
        {
        }

        public ListItemOperations(IEntityOperationHost OperationHost)
            : base(OperationHost)
        {
        }

        #endregion Constructors

        #region Protected Properties

        /// <summary>
        /// Returns a fresh list on every call, so a caller may add to it without affecting later
        /// calls; derived classes may override it to report more fields.
        /// </summary>
        protected virtual List<string> CheckedOutUpdatedFields { get { return new List<string> { "Title" }; } }

        #endregion Protected Properties

        #region Protected  Methods

        /// <summary>
        /// Builds an empty entity of the same runtime type as the old one, so subclasses of
        /// ReplicatorListItemEntity are preserved; Activator.CreateInstance requires that type to
        /// have a public parameterless constructor.
        /// </summary>
        protected static ReplicatorListItemEntity createEntity(ReplicatorListItemEntity OldEntity)
        {
            return (ReplicatorListItemEntity)Activator.CreateInstance(OldEntity.GetType());
        }

        #endregion Protected  Methods

        #region Public Methods

        public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ListItemOperations::FindEntity", "Start");

            string Query = string.Empty;
            // The casts throw InvalidCastException if the host passes entities of other types;
            // OldEntity must be non-null because every stage reads from it.
            ReplicatorListEntity Parent = (ReplicatorListEntity)ParentEntity;
            ReplicatorListItemEntity TargetListItem = null;
            ReplicatorListItemEntity oldItem = (ReplicatorListItemEntity)OldEntity;
            ReplicatorListItemEntity newItem = (ReplicatorListItemEntity)NewEntity;

            // When the old item already carries a SharePoint item version, that version is wrapped
            // directly and no lookup against the list is made.
            if (oldItem.GetSPListItemVersion() != null)
            {
                TargetListItem = createEntity(oldItem);
                TargetListItem.SetSPListItemVersion(oldItem.ParentList, oldItem.GetSPListItemVersion());
            }

            if (TargetListItem == null)
            {
                Query = getListQueryByUniqueID(oldItem.ReplicatorId);
                TargetListItem = findExistingItemByQuery(Parent, oldItem, Query, false, true, false);
            }

            if (TargetListItem == null)
            {
                // SPList.GetItemByUniqueId throws ArgumentException when no item has the given id;
                // the empty catch turns that into "not found" so the next stage runs.
                try
                {
                    SPListItem fittingItem = Parent.GetSPList().GetItemByUniqueId(oldItem.ReplicatorId);
                    TargetListItem = createEntity(oldItem);
                    TargetListItem.SetSPListItem(Parent, fittingItem);
                }
                catch (ArgumentException)
                {
                }
            }

            if (TargetListItem == null)
            {
                try
                {
                    // Repeats the unique id lookup with the entity's own id for the case where the
                    // replicator id matched nothing.
                    SPListItem fittingItem = Parent.GetSPList().GetItemByUniqueId(oldItem.EntityId);
                    TargetListItem = createEntity(oldItem);
                    TargetListItem.SetSPListItem(Parent, fittingItem);
                }
                catch (ArgumentException)
                {
                }
            }

            if (TargetListItem == null && oldItem.Type == ListItemEntityType.Folder)
            {
                TargetListItem = findFolder(Parent, oldItem);
            }

            if (TargetListItem == null)
            {
                // The file lookup runs for file-type items and also for any item whose target list
                // is a document library, whatever its recorded type.
                if (oldItem.Type == ListItemEntityType.File || Parent.GetSPList().BaseType == SPBaseType.DocumentLibrary)
                {
                    TargetListItem = findFile(Parent, oldItem);
                }
            }

            if (TargetListItem == null)
            {
                Query = getListQueryByParentListItemID(oldItem.ListId, oldItem.Id);
                TargetListItem = findExistingItemByQuery(Parent, oldItem, Query, false, false, false);
            }

            // Integer item ids only identify an item within one list, so a direct id lookup is
            // tried only when the recorded parent list is this list or no parent list was recorded
            // (Guid.Empty). A ParentListItemId of zero or less skips the stage.
            if (TargetListItem == null && oldItem.ParentListItemId > 0)
            {
                if (Parent.EntityId == oldItem.ParentListId || oldItem.ParentListId == Guid.Empty)
                {
                    try
                    {
                        var fittingItem = Parent.GetSPList().GetItemById(oldItem.ParentListItemId);
                        TargetListItem = createEntity(oldItem);
                        TargetListItem.SetSPListItem(Parent, fittingItem);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }

            if (GeneralSettings.TraceInfo && TargetListItem == null)
                GeneralSettings.TraceExecution("ListItemOperations::FindEntity", string.Format("Column Matching Enabled: {0}", oldItem.UseColumnMatching));

            if (TargetListItem == null && oldItem.UseColumnMatching)
            {
                if (TargetListItem == null)
                    GeneralSettings.TraceExecution("ListItemOperations::FindEntity", "Attempting Column Match");
                // The first match attempt includes the created time when MatchCreatedTime is set;
                // an empty query means no usable match columns and skips the attempt.
                Query = getListQueryByTitle(Parent, oldItem, newItem, oldItem.MatchCreatedTime);
                if (!string.IsNullOrEmpty(Query))
                {
                    object ReplicateKeysOnlySetting = null;
                    //checks to see if the match columns should be used based on the import item transforms replicate keys only setting
                    bool useMatchColumns = (int)Parent.GetSPList().BaseTemplate == 200;
                    useMatchColumns |= OperationHost.TestSetting(false, "Lorvevex.Replicator.EventHandlers.ListItemEvent", Constants.ListItemEventSettings.ReplicateKeysOnly.ToString(), out ReplicateKeysOnlySetting);

                    TargetListItem = findExistingItemByQuery(Parent, oldItem, Query, false, false, useMatchColumns);
                }
                if (TargetListItem == null)
                {
                    if (TargetListItem == null)
                        GeneralSettings.TraceExecution("ListItemOperations::FindEntity", "Attempting Column Match without created date");
                    // The fallback query always leaves out the created time and passes true as the
                    // fourth argument to findExistingItemByQuery, unlike the first attempt.
                    Query = getListQueryByTitle(Parent, oldItem, newItem, false);
                    if (!string.IsNullOrEmpty(Query))
                    {
                        TargetListItem = findExistingItemByQuery(Parent, oldItem, Query, true, false, false);
                    }
                }
            }
            if (TargetListItem != null)
            {
                // An existing parent set by the lookup is kept, and a missing one is filled from
                // the caller's argument so that FillEntity has a parent to work from.
                if (TargetListItem.ParentEntity == null)
                    TargetListItem.ParentEntity = ParentEntity;

                FillEntity(TargetListItem, EntityFillLevel.Contents, ListItemEntityFillLevel.Permissions, string.Empty);
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemOperations::FindEntity", string.Format("Target Found: {0}", TargetListItem != null));
                GeneralSettings.TraceExecution("ListItemOperations::FindEntity", "End");
            }

            // Null when every stage failed, which tells the caller that no matching target item
            // exists.
            return TargetListItem;
        }

        #endregion Public Methods

    }
}
