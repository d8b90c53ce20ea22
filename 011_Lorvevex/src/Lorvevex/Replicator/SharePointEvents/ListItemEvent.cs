/*
 * Represents one queued SharePoint list item or folder event for replication: it loads the source
 * item on demand, works out a more specific event or sub-event, decides whether the event should
 * be skipped or fail, and builds the old and new replicator entities. PrePackageEvent sets
 * EventTypeId (turning item add/update into folder add/update) and SubEventTypeId, and
 * RetrieveOldEntity later reads both to choose the entity class. ValidateEventContainer,
 * ValidateEvent and PreProcessValidateEvent throw or mark the controller event as skipped when the
 * list or item state does not suit the event. The cached _sourceListItem and _listItem fields are
 * shared by most members, so the first successful load is reused. Delete-type events turn off
 * error throwing through ThrowException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using Brabefen.EntityOperations.SOM;
using static Brabefen.EntityOperations.SOM.ListItemOperations;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Meetings;
using Microsoft.SharePoint.Utilities;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using System.IO;

namespace Lorvevex.Replicator.SharePointEvents
{
#region Class: ListItemEvent
/// <summary>
/// Represents all events related to list items in a SharePoint site
/// </summary>
public class ListItemEvent : ListEvent
{
	#region: ListItemEvent Enums
	/// <summary>
	/// Event type codes stored in EventTypeId and compared with the controller event's EventType;
	/// folder codes are never queued directly here but produced by PrePackageEvent from item
	/// add/update.
	/// </summary>
	public enum Events
	{
		ListItemAdd = 0,
		ListItemUpdate = 1,
		ListItemDelete = 2,
		ListItemCheckout = 3,
		ListItemCheckin = 4,
		FolderAdd = 5,
		FolderUpdate = 6,
		FolderDelete = 7,
		ListItemQueueVersionsEvent = 8,
		RecycleBinRestore = 3301,
		ListItemDeleteRule = 950,
		WorkflowInstanceCancel = 4100,
		WorkflowInstanceModify = 4101,
		ListItemWorkflowInstanceAdd = 4102,
		Invalid = -1
	}

	/// <summary>
	/// Mirrors the numeric FSObjType field value so that FileSystemObjectType can parse it by
	/// number.
	/// </summary>
	public enum FSOType
	{
		File = 0,
		Folder = 1,
		Unknown = -1
	}

	/// <summary>
	/// Compared with the list's BaseTemplate cast to int, next to WebPageLibrary and
	/// HomePageLibrary, to decide whether an item is a page.
	/// </summary>
	internal const int PAGE_LIBRARY_BASE_TEMPLATE_TYPE = 850;

	/// <summary>
	/// Checked together with SPListTemplateType.Tasks in PrePackageEvent so that items in this kind
	/// of task list can also be tagged as workflow tasks.
	/// </summary>
	private const int LIST_TEMPLATE_TasksWithTimelineAndHierarchy = 171;

	#region nested class: Settings
	/// <summary>
	/// Provides the available settings that can be used to fine-tune replication for this handler
	/// </summary>
	internal enum Settings
	{
		AddArrivalStamp = 0,
		AddVersionStamp = 1,
		ColumnMatching = 2,
		RepFileContentsOnlyIfChanged = 3,
		TreatUserErrorsAsWarnings = 4,
		IncludePropertyBag = 5,
		RelinkForms = 6,
		OverwriteReplicatorKey = 7,
		ReplicateKeysOnly = 8,
		MaintainItemIds = 9,
		DoNotCreateMissingParentFolders = 10
	}

	#endregion
    #region nested enum: SubEvents
    public enum SubEvents 
    {
        FormItemAdd = 10, FormItemUpdate = 11, WorkflowTask = 12
    }
    #endregion
    #endregion

    /// <summary>
    /// Resource tokens that isItemIsOmitted resolves through SPUtility.GetLocalizedString in the
    /// source web's language before comparing them with the item's name.
    /// </summary>
    private string[] _omitItemDefaultNames = new[] { "$Resources:core,WikiPageHomePageName;", "$Resources:core,WikiLibraryHowToUse;" };

	/// <summary>
	/// Lazily filled cache for SourceListItem; it stays null while lookups fail, so each access
	/// tries again until one succeeds.
	/// </summary>
	protected SPListItem _sourceListItem;
	/// <summary>
	/// Lazily built cache for SourceListItemVersion; it is assigned before it is filled, so a fill
	/// that throws still leaves the partly set entity cached.
	/// </summary>
	private ReplicatorListItemEntity _listItem;
	/// <summary>
	/// Returned by Folder for items that are not folders; nothing in this class assigns it.
	/// </summary>
	private SPFolder _folder;

	#region Constructors
	/// <summary>
	/// General purpose constructor
	/// </summary>
	/// <param name="ParentCollection">The container that this event will reside in</param>
	/// <param name="Row">The dataset row that this event is storing itself in for disccon mode</param>
	/// <param name="bNewDSRow">Indicates whether the row is new, that is, whether the dataset already has these events in it.</param>
	/// <remarks>
	/// This signature is for list events going from SharePoint to the disc.
	/// Specifically, it is being used as part of a deserialization process.
	/// </remarks>
	public ListItemEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
		: base(ParentCollection, Row, bNewDSRow)
	{
	}
	#endregion

	#region Methods
	#region audit methods
	/// <summary>
	/// Sets this replicator object with data based on the passed environment object
	/// </summary>
	/// <param name="ListItem">The SPListItem to extract data from</param>
	public void SetListItem(SPListItem ListItem)
	{
		// Only the item ID and parent list are kept; the SPListItem itself is fetched again later
		// through SourceListItem.
		this.ItemID = ListItem.ID;
		this.SetList(ListItem.ParentList);
	}
    #endregion

    #region properties
    /// <summary>
    /// Gets the source list item retreived by ItemID and SourceListID to be used for audit reporting
    /// </summary>
    public virtual SPListItem SourceListItem
	{
		get
		{
			// Loads the item only once and only when an ID has been set; -1 means no item.
			if (_sourceListItem == null && ItemID > -1)
			{
				try
				{
                    // GetItemById throws ArgumentException for an ID that no longer exists; that
                    // case is swallowed and leaves the cache null.
                    this._sourceListItem = this.SourceList.GetSPList().GetItemById(ItemID);
				} catch (ArgumentException) { }
				SPUser approver = null;
				// For a file that is checked out, the item is opened again below as the user
				// holding the checkout, so later reads see it in that user's context.
				if ((_sourceListItem != null) && (_sourceListItem.File != null))
				{
					try
					{
						approver = this._sourceListItem.File.CheckedOutBy;
					}
					catch (SPException)
					{
					}
					if (approver != null)
					{
						try
						{
							// The web is disposed at the end of the using block; the item is
							// looked up again by UniqueId in the same list of the reopened web.
							using (SPWeb web = this.SourceSite.GetUserSPSite(approver).OpenWeb(this.SourceWeb.ID))
							{
								_sourceListItem = web.Lists[this.SourceList.EntityId].GetItemByUniqueId(this._sourceListItem.UniqueId);
							}
						}
						catch (ArgumentException) { }
					}
				}
			}
			return _sourceListItem;
		}
    }


    /// <summary>
    /// The list item version, if applicable
    /// </summary>
    public ReplicatorListItemEntity SourceListItemVersion
    {
        get
        {
            // Built once; any failure below is swallowed, so callers must be ready for null or for
            // an entity whose Set call did not finish.
            if (this._listItem == null)
            {
                try
                {
                    SPListItemVersion version = null;

                    // A recorded version label chooses that exact version; without one,
                    // Versions[0] is used and the empty catch leaves version null when there are
                    // no versions.
                    if (!string.IsNullOrEmpty(this.Version))
                    {
                        version = this.SourceListItem.Versions.GetVersionFromLabel(this.Version);
                    }
                    else
                    {
                        try { version = this.SourceListItem.Versions[0]; }
                        catch { }
                    }

                    // When no version is found, the entity falls back to the current state of the
                    // item.
                    this._listItem = new ReplicatorListItemEntity();
                    if (version != null)
                    {
                        this._listItem.SetSPListItemVersion(this.SourceList, version);
                    }
                    else
                    {
                        this._listItem.SetSPListItem(this.SourceList, this.SourceListItem);
                    }
                }
                catch {  }
            }
            return _listItem;
        }
    }

    /// <summary>
    /// Appends the item ID and GUID after the base list identifiers when they are set, so an item
    /// with ID 5 and a GUID gives base parts + "5" + GUID.
    /// </summary>
    protected override List<string> buildRepositoryId()
    {
        List<string> ret = base.buildRepositoryId();

        if (this.ItemID != -1)
        {
            ret.Add(this.ItemID.ToString());
        }
        if (this.ItemGuid != Guid.Empty)
        {
            ret.Add(this.ItemGuid.ToString());
        }

        return ret;
    }

    /// <summary>
    /// Adds the parent folder's UniqueId after the base identifiers, looking the folder up from the
    /// item version first and from FolderPath second.
    /// </summary>
    protected override List<string> buildParentRepositoryId()
    {
        List<string> ret = base.buildParentRepositoryId();

        if (this != null)
        {
            ListItemEvent curEvent = this;
            ReplicatorListItemEntity parent = curEvent.SourceListItemVersion;
            SPFolder parentFolder = null;
            if (parent != null)
            {
                parentFolder = ListItemHelpers.GetParentFolder(parent);
            }
            if (parentFolder == null && !string.IsNullOrEmpty(this.FolderPath))
            {
                string relativeUrl = this.FolderPath;
                // Strips the site collection's server-relative prefix so GetFolder gets a path
                // relative to the root web; for example "/sites/a/Lists/L/Sub" with site
                // "/sites/a" becomes "Lists/L/Sub".
                if (relativeUrl.TrimStart('/').StartsWith(this.SourceSite.ServerRelativeUrl.TrimStart('/')))
                {
                    relativeUrl = relativeUrl.TrimStart('/').Substring(this.SourceSite.ServerRelativeUrl.TrimStart('/').Length).TrimStart('/');
                }
                // Resolved against the site collection's root web, not the event's own web,
                // because the path is now relative to the site collection.
                parentFolder = this.SourceWeb.SPWeb.Site.RootWeb.GetFolder(relativeUrl);
            }
            // GetFolder can return an object for a path that does not exist, so Exists is checked
            // before its UniqueId is used.
            if (parentFolder != null && parentFolder.Exists)
            {
                ret.Add(parentFolder.UniqueId.ToString());
            }
        }
        return ret;
    }

    public SPListItemVersion SourceSPListItemVersion
    {
        get
        {
            // Reads the cached SourceListItemVersion and returns its underlying SPListItemVersion,
            // or null when no version entity could be built.
            if (this.SourceListItemVersion != null)
            {
                return this.SourceListItemVersion.GetSPListItemVersion();
            }
            else
            {
                return null;
            }
        }
	}

	public SPFolder Folder
	{
		get
		{
			// For folder items a new SPFolder is built from the item URL on every call; for other
			// items the _folder field is returned.
			if ((_folder == null) && (this.SourceListItem.FileSystemObjectType == SPFileSystemObjectType.Folder))
			{
				return this.SourceWeb.SPWeb.GetFolder(this.SourceListItem.Url);
			}
			return _folder;
		}
	}

	public FSOType FileSystemObjectType
	{
		get
		{
			try
			{
				// FSObjType holds the numeric text, and Enum.Parse accepts it; "1" gives Folder. A
				// missing, null or non-numeric value becomes a ReplicatorException.
				return (FSOType)Enum.Parse(typeof(FSOType), (string)this.SourceListItem["FSObjType"]);
			}
			catch
			{
				throw new ReplicatorException(ResourceText.GetString("LIST_ITEM_NOT_FILE_SYS_OBJ"));
			}
		}
	}
	#endregion

	#region Event Validation functions
	/// <summary>
	/// Called to do some work before we run through all the checking in ValidateEvent
	/// </summary>
	public override bool PrePackageEvent(ReplicationMap Map)
    {
        SPList list = null;
        SPListItem item = null;

        // List and item lookups may fail for deleted items; failures leave them null, and
        // classification then stops.
        try
        {
            list = this.SourceList.GetSPList();
            item = this.SourceListItem;
        }
        catch { }

        // Queue versions, recycle bin restore and item delete need no classification and are
        // always accepted.
        if (this.EventTypeId == (int)ListItemEvent.Events.ListItemQueueVersionsEvent ||
            this.EventTypeId == (int)ListItemEvent.Events.RecycleBinRestore ||
            this.EventTypeId == (int)ListItemEvent.Events.ListItemDelete)
        {
            return true;
        }

        if (item != null)
        {
            try
            {
                FSOType objType = this.FileSystemObjectType;

                bool isDiscussionItems = false;

                // Discussion items are kept out of the folder branch below so that discussion
                // threads, which are folders, reach the DiscussionBoard branch.
                if (item.ContentType != null)
                {
                    isDiscussionItems = item.ContentType.Id == SPBuiltInContentTypeId.Discussion || item.ContentType.Id.IsChildOf(SPBuiltInContentTypeId.Discussion);
                }

                // A list with this fixed title gets its own sub-event before any other check,
                // whatever its template.
                if (item.ParentList.Title == "Bamboo List Rollup Configuration")
                {
                    this.SubEventTypeId = (int)ReplicatorEvent.Events.BambooListRollup;
                }
                else if ((objType == FSOType.Folder) && !isDiscussionItems)
                {
                    // Item add/update on a folder becomes FolderAdd/FolderUpdate; other event
                    // types keep their code.
                    switch (EventTypeId)
                    {
                        case (int)ListItemEvent.Events.ListItemAdd:
                            EventTypeId = (int)ListItemEvent.Events.FolderAdd;
                            break;

                        case (int)ListItemEvent.Events.ListItemUpdate:
                            EventTypeId = (int)ListItemEvent.Events.FolderUpdate;
                            break;
                    }

                    // This is the only path that returns false: the map rejects queueing the
                    // folder event, unless ForceAdd is set.
                    if (!ForceAdd && !Map.OkToQueueEvent(null, null, this.EventTypeId))
                    {
                        return false;
                    }

                    // A null ProgId throws here and lands in the catch below, which only logs a
                    // warning; the event is still accepted with whatever codes it has so far.
                    if (item[SPBuiltInFieldId.ProgId].ToString().Equals("Sharepoint.VideoSet"))
                    {
                        this.SubEventTypeId = (int)ReplicatorEvent.SubEvents.VIDEO_SET_ENTITY;
                    }
				}
				else if ((this.EventTypeId == 4) || (this.EventTypeId == 3))
				{
                    SubEventTypeId = (int)ReplicatorEvent.SubEvents.DocumentAdd;
                }
                else if(item.ParentList.BaseType == SPBaseType.DocumentLibrary)
                {
			        if (item.ParentList.BaseTemplate == SPListTemplateType.XMLForm) //Form Templates
			        {
                        switch (this.EventTypeId)
                        {
                            case (int)ListItemEvent.Events.ListItemAdd:
                                SubEventTypeId = (int)ListItemEvent.SubEvents.FormItemAdd;
                                break;

                            case (int)ListItemEvent.Events.ListItemUpdate:
                                SubEventTypeId = (int)ListItemEvent.SubEvents.FormItemUpdate;
                                break;
                        }
                    }
                    else if((item.ParentList.BaseTemplate == SPListTemplateType.DocumentLibrary ||
                        (int)item.ParentList.BaseTemplate == ListItemEvent.PAGE_LIBRARY_BASE_TEMPLATE_TYPE ||
                        (int)item.ParentList.BaseTemplate == (int)SPListTemplateType.WebPageLibrary ||
                        (int)item.ParentList.BaseTemplate == (int)SPListTemplateType.HomePageLibrary)
						&& item.File != null && item.File.Name != null && item.File.Name.EndsWith(".aspx", StringComparison.InvariantCultureIgnoreCase))
					{
                        SubEventTypeId = (int)ReplicatorEvent.SubEvents.PAGE_ADD;
					}
					else if ((int)item.ParentList.BaseTemplate == (int)SPListTemplateType.DataConnectionLibrary) //Office Data Connection Library
                    {
                        SubEventTypeId = (int)ReplicatorEvent.SubEvents.DataConnectionLibraryItemEntity;
                    }
                    else if (this.SourceListItem.ParentList.Title == "NintexForms")
                    {
                        SubEventTypeId = (int)ReplicatorEvent.SubEvents.NintexFormListItemEntity;
                    }
					else
					{
                        this.SubEventTypeId = (int)ReplicatorEvent.SubEvents.DocumentAdd;
                    }
                }
                else if (item.ParentList.BaseTemplate == SPListTemplateType.Tasks || item.ParentList.BaseTemplate == (SPListTemplateType)LIST_TEMPLATE_TasksWithTimelineAndHierarchy)
                {
                    if (ListItemEvent.IsSharepointWorkflowTask(item))
                    {
                        SubEventTypeId = (int)ListItemEvent.SubEvents.WorkflowTask;
                    }
                }
                else if (item.ParentList.BaseTemplate == SPListTemplateType.DiscussionBoard)
                {
                    if (objType == FSOType.Folder)
                    {
                        this.SubEventTypeId = (int)ReplicatorEvent.SubEvents.DiscussionBoardFolder;
                    }
                    else
                    {
                        this.SubEventTypeId = (int)ReplicatorEvent.SubEvents.DiscussionBoardMessage;
                    }
                }
                else if (item.ContentType != null)
                {
                    if (item.ContentType.Id == SPBuiltInContentTypeId.Issue || item.ContentType.Id.IsChildOf(SPBuiltInContentTypeId.Issue))
                    {
                        this.SubEventTypeId = (int)ReplicatorEvent.SubEvents.Issue;
                    }
                }
            }
            catch (Exception ex)
            {
                ReplicatorException.LogWarningException(ex);
            }
        }
        else if (list != null && item != null && list.BaseType == SPBaseType.DocumentLibrary)
        {
            this.SubEventTypeId = (int)ReplicatorEvent.SubEvents.DocumentAdd;
        }
        return true;
    }

    /// <summary>
    /// Returns the folder path of the item inside its list. For Url "Lists/T/Sub/5_.000" with root
    /// "Lists/T", the replace gives "Sub/5_.000" and the cut at "/5" gives "Sub"; an item at the
    /// list root gives an empty string.
    /// </summary>
    protected string getListRelativePath()
    {
        String ret = this.SourceListItem.Url.Replace(this.SourceListItem.ParentList.RootFolder.Url + "/", "");
        // A position of 0 or -1 means no folder part comes before the ID, so the result is empty.
        int pos = ret.IndexOf("/" + this.SourceListItem.ID.ToString());
        if (pos > 0)
        {
            ret = ret.Substring(0, pos);
        }
        else
        {
            ret = string.Empty;
        }
        return ret;
    }

    /// <summary>
    /// Marks the controller event as system skipped if there is an unsupported condition.
    /// Please make sure you call the base class functionality if you override this method.
    /// </summary>
    /// <param name="EventController">the Event wrapper for replication</param>
    public override void ValidateEvent(IReplicatorEventController EventController)
	{
        // The base checks run first; the code below only adds skip marks or rule messages.
        base.ValidateEvent(EventController);

        if (EventController.Event.EventType == (int)ListItemEvent.Events.ListItemDelete ||
            EventController.Event.EventType == (int)ListItemEvent.Events.FolderDelete ||
            EventController.Event.EventType == (int)ListItemEvent.Events.ListItemDeleteRule)
        {
            if(this.SourceList != null)
            {
                // In lists other than document libraries, an item delete with no previous name and
                // colon-separated SourceData is skipped; folder deletes and rule deletes are
                // exempt.
                if (this.SourceList.GetSPList().BaseType != SPBaseType.DocumentLibrary &&
                    (EventTypeId != (int)ListItemEvent.Events.FolderDelete) &&
                    string.IsNullOrEmpty(this.PreviousName) &&
                    this.SourceData.Contains(":") && 
                    this.EventTypeId != (int)ListItemEvent.Events.ListItemDeleteRule)
                {
                    EventController.Event.MarkSystemSkipped(ResourceText.GetString("SKIP_NOT_DOC_LIB"));
                }
                if (this.EventTypeId == (int)ListItemEvent.Events.ListItemDeleteRule)
                {
                    //GetRetention Rule Name here, if it exists, from this.SourceData
                    string ruleType = string.Empty;
                    if (!string.IsNullOrEmpty(this.SourceData))
                    {
                        // The rule type is the text after the last colon, so SourceData
                        // "a:b:Expire" gives "Expire"; without a colon it stays empty.
                        int pos = this.SourceData.LastIndexOf(":");
                        if (pos > -1)
                        {
                            ruleType = this.SourceData.Substring(pos + 1, this.SourceData.Length - pos - 1);
                        }
                    }
                    EventController.Event.MarkRuleStatusMessage(ResourceText.GetString("EVENT_APPLIED_BECAUSE_OF_RULE", ruleType));
                }
            }
        } else if (EventController.Event.SubEventType == (int)ListItemEvent.SubEvents.WorkflowTask)
        {
            // Adding a workflow task item needs no replication, so only that event type is
            // skipped.
            if (EventController.Event.EventType == (int)ListItemEvent.Events.ListItemAdd)
            {
                EventController.Event.MarkSystemSkipped(ResourceText.GetString("REPLICATION_NOT_NEEDED"));
            }
        }
		else
		{
            // The controller is cast to IEntityOperationHost to read configuration settings.
            IEntityOperationHost host = (IEntityOperationHost)EventController;
			if(SourceData.IndexOf("SystemUpdate") > -1)
			{
                // Reads the number after "SystemUpdate::"; for "...SystemUpdate::1" the parse
                // gives 1. If parsing fails the value stays 0 and the event is not skipped.
                int pos = SourceData.IndexOf("SystemUpdate::") + "SystemUpdate::".Length;
                int sysUpdateVal = 0;
                try
                {
                    sysUpdateVal = int.Parse(SourceData.Substring(pos));
                }
                catch { }
                if(host != null)
                {
                    // System-update events are skipped only when the setting to update list items
                    // on system update is off and the flag is non-zero.
                    if (!host.GetConfiguration<bool>("Replicator.Settings.GeneralSettings.UpdateListItemsOnSystemUpdate") && sysUpdateVal != 0)
                    {
                        EventController.Event.MarkSystemSkipped(ResourceText.GetString("EVENT_SKIPPED_BECAUSE_OF_SYSUPDATE"));
                    }
                }
            }
		}
	}
	#endregion

	#region retrieval functions
	/// <summary>
	/// Retrieves the old entity (in case of an update) according to the provided controller
	/// </summary>
	/// <param name="EventController">The controller wrapper</param>
	/// <param name="EntityFilled">Returns a value indicates whether it has been filled after processed</param>
	/// <returns>The replicator entity that represents the OLD version of the list item</returns>
	protected internal override IEntity RetrieveOldEntity(IReplicatorEventController EventController, out bool EntityFilled)
	{
		ReplicatorListItemEntity listItem = null;
		SPList spList = null;
		SPListItem spListItem = null;
		SPListItemVersion spListItemVersion = null;

		//test to see if the list item is there, in the case of a delete we know
		//the list will not exist anymore.
        if (EventTypeId != (int)ListItemEvent.Events.ListItemDelete &&
            EventTypeId != (int)ListItemEvent.Events.FolderDelete)
		{
			// For events other than deletes the item must still exist; a null or failing lookup
			// becomes an error-level exception.
			try
			{
				if (this.SourceListItem == null)
				{
					ReplicatorException.ThrowException(ResourceText.GetString("LIST_ITEM_DNE"), ReplicatorException.Level.Error);
				}
			}
			catch (ArgumentException)
			{
				ReplicatorException.ThrowException(ResourceText.GetString("LIST_ITEM_DNE"), ReplicatorException.Level.Error);
			}
			catch (SPException spex)
			{
				ReplicatorException.ThrowException(spex.Message, ReplicatorException.Level.Error);
			}
		}

		try
		{
			// A KeyNotFoundException here means the list itself is gone.
			spList = this.SourceList.GetSPList();
		}
		catch (System.Collections.Generic.KeyNotFoundException)
		{
			ReplicatorException.ThrowException(ResourceText.GetString("LIST_DNE"), false);
		}

		//Save this for later use (if we can)
		try
		{
			// The version is preferred; the plain item is loaded only when no version entity is
			// available.
			spListItemVersion = this.SourceSPListItemVersion;
		}
		catch (ArgumentException) { }

		if (spListItemVersion == null)
		{
			try
			{
				spListItem = this.SourceListItem;
			}
			catch (ArgumentException)
			{
				if (this.ThrowException)
				{
					ReplicatorException.ThrowException(ResourceText.GetString("LIST_ITEM_DNE"), ReplicatorException.Level.Error);
				}
			}
		}

        //Always open the FileStream _before_ creating the report (otherwise, we don't get
        //the error until after we've told the user we've succeeded)
		if (EventTypeId != (int)ListItemEvent.Events.ListItemDelete &&
			EventTypeId != (int)ListItemEvent.Events.FolderAdd &&
			EventTypeId != (int)ListItemEvent.Events.FolderUpdate &&
			EventTypeId != (int)ListItemEvent.Events.FolderDelete &&
			spList.BaseTemplate == SPListTemplateType.WebPageLibrary ||
			(int)spList.BaseTemplate == ListItemEvent.PAGE_LIBRARY_BASE_TEMPLATE_TYPE)
		{
			// Because && binds tighter than ||, this block runs for WebPageLibrary lists on
			// non-folder, non-delete events, and for template 850 on any event type.
			try
			{
				if (spListItemVersion?.ListItem?.File != null)
				{
					spListItemVersion.ListItem.File.OpenBinaryStream();
				}
			}
			catch (UnauthorizedAccessException)
			{
				ReplicatorException.ThrowException(ResourceText.GetString("LIST_ITEM_DNE"), ReplicatorException.Level.Error);
			}
		}

		// Starts with no list-item parts; only page entities add WebParts below.
		ListItemEntityFillLevel fillLevel = 0;
		try
		{
			// Entity class selection: the first matching branch wins, so library-specific types
			// come before sub-event types and folder types, and a plain ReplicatorListItemEntity
			// is the fallback.
			if (spList.BaseType == SPBaseType.DocumentLibrary &&
				spList.BaseTemplate == SPListTemplateType.XMLForm &&
				spListItemVersion != null &&
				spListItemVersion.ListItem.File != null)
			{
				listItem = new FormLibraryItemEntity();
			}
			else if (spList.BaseType == SPBaseType.DocumentLibrary &&
				spListItemVersion != null &&
				spListItemVersion.ListItem.File != null &&
				(spList.BaseTemplate == SPListTemplateType.WebPageLibrary ||
				(int)spList.BaseTemplate == ListItemEvent.PAGE_LIBRARY_BASE_TEMPLATE_TYPE ||
				(int)spList.BaseTemplate == (int)SPListTemplateType.HomePageLibrary ||
				spList.BaseTemplate == SPListTemplateType.DocumentLibrary &&
				spListItemVersion.ListItem.File.Name != null &&
				spListItemVersion.ListItem.File.Name.EndsWith(".aspx", StringComparison.InvariantCultureIgnoreCase)))
			{
				// A page entity fetches web parts only when the replication map includes the
				// personalize client-side web part event.
				listItem = new PageLibraryItemEntity();
				if (this.ReplicationMap.ContainsEvent(EventGroupIds.ListItemEvents, (int)ReplicatorEvent.Events.PersonalizeClientsideWebpart))
				{
					fillLevel |= ListItemEntityFillLevel.WebParts;
				}
			}
			else if (spList.BaseType == SPBaseType.DocumentLibrary &&
				(int)spList.BaseTemplate == (int)SPListTemplateType.DataConnectionLibrary &&
				spListItemVersion != null &&
				spListItemVersion.ListItem.File != null)
			{
				listItem = new DataConnectionLibraryItemEntity();
			}
			else if (spList.BaseTemplate == SPListTemplateType.DiscussionBoard)
			{
				listItem = new DiscussionBoardItemEntity();
			}
			else if (spList.Title == "Bamboo List Rollup Configuration")
			{
				// This check uses the list title, so it matches even when PrePackageEvent set a
				// different sub-event.
				listItem = new BambooListRollupListItemEntity();
			}
			else if (this.SubEventTypeId == (int)ListItemEvent.SubEvents.WorkflowTask)
			{
				listItem = new Brabefen.Replicator.Entities.WorkflowTaskEntity();
			}
			else if (this.SubEventTypeId == (int)ReplicatorEvent.SubEvents.NewsfeedItemEntity)
			{
				listItem = new Brabefen.Replicator.Entities.NewsfeedItemEntity();
			}
			else if (this.SubEventTypeId == (int)ReplicatorEvent.SubEvents.NintexFormListItemEntity)
			{
				listItem = new Brabefen.Replicator.Entities.NintexFormListItemEntity();
			}
			else if (EventTypeId == (int)ListItemEvent.Events.FolderAdd ||
				EventTypeId == (int)ListItemEvent.Events.FolderUpdate)
			{
				if (this.SubEventTypeId == (int)ReplicatorEvent.SubEvents.VIDEO_SET_ENTITY)
				{
					listItem = new Brabefen.Replicator.Entities.VideoSetEntity();
				}
				else if (this.SubEventTypeId == (int)ReplicatorEvent.SubEvents.DOC_SET_ENTITY)
				{
					listItem = new Brabefen.Replicator.Entities.DocSetEntity();
				}
				else
				{
					listItem = new ReplicatorFolderEntity();
				}
			}
			else if (EventTypeId == (int)ListItemEvent.Events.FolderDelete)
			{
				listItem = new ReplicatorFolderEntity();
			}
			else
			{
				listItem = new ReplicatorListItemEntity();
			}

			// The parent is set before filling so the entity is tied to the source list even when
			// it cannot be filled.
			listItem.ParentEntity = this.SourceList;

			// The entity is filled only when a version or item was loaded; a deleted item keeps
			// just the fields set in the delete case below.
			bool bDoFillEntity = false;
			if (spListItemVersion != null)
			{
				listItem.SetSPListItemVersion(this.SourceList, spListItemVersion);
				bDoFillEntity = true;
			}
			else if (spListItem != null)
			{
				listItem.SetSPListItem(this.SourceList, spListItem);
				bDoFillEntity = true;
			}
			else if (EventTypeId == (int)ListItemEvent.Events.FolderDelete)
			{
				// With no item left, a folder delete marks the entity as Folder so the name and
				// path logic below treats it as one.
				listItem.Type = Brabefen.Entities.ListItemEntityType.Folder;
			}

			if (bDoFillEntity)
			{
				EventController.EntityOperations.FillEntity(listItem, EntityFillLevel.Contents, fillLevel, this.SourceData);
			}

			// have to do this after the fill entity
			// listitems dont need to be "inside" of a list

			if (listItem.Type == Brabefen.Entities.ListItemEntityType.ListItem ||
				listItem.Type == Brabefen.Entities.ListItemEntityType.Folder)
			{
				// PreviousName allows us to have a better name for how this
				// thing was named when we checked things out
				if ((!String.IsNullOrEmpty(this.PreviousName)))
					listItem.EntityName = this.PreviousName;
				else if ((!String.IsNullOrEmpty(this.ItemName)))
					listItem.EntityName = this.ItemName;
			}

			// For deletes the source item is gone, so identity, list name, timestamp and location
			// are rebuilt from the event's own data.
			switch (EventTypeId)
			{
				case (int)ListItemEvent.Events.ListItemDelete:
				case (int)ListItemEvent.Events.FolderDelete:
					{
						listItem.EntityId = this.ItemGuid;
						listItem.ListName = EventController.EntityOperations.OperationHost.GetRemappedEntityName(this.SourceList.Title);
						listItem.Modified = this.EventTime;
						// Without a parent list ID, the replicator key is the stored
						// LorvevexReplicatorId when set, otherwise the item GUID.
						if (String.IsNullOrEmpty(this.ParentListID))
						{
							if (LorvevexReplicatorId != Guid.Empty)
							{
								listItem.ReplicatorId = LorvevexReplicatorId;
							}
							else
							{
								listItem.ReplicatorId = this.ItemGuid;
							}
						}
						else
						{
							try
							{
								// An unparseable parent list ID is ignored and leaves ParentListId
								// unchanged.
								listItem.ParentListId = new Guid(this.ParentListID);
							}
							catch { }

							listItem.ParentListItemId = this.ParentListItemID;
						}
						// SourceData holds "Type:path[:name]". For
						// "ListItem:sites/a/Lists/L/5_.000:Doc", the type is ListItem, the whole
						// path is kept and the name is "Doc"; for a Folder, the last path segment
						// is dropped from the query and used as the name.
						String[] sa = this.SourceData.Split(':');
						if (sa.Length > 1)
						{
							// Enum.Parse throws ArgumentException for an unknown type name, and
							// the catch at the end of the method handles it.
							listItem.Type = (Brabefen.Entities.ListItemEntityType)Enum.Parse(typeof(Brabefen.Entities.ListItemEntityType), sa[0]);
							Uri uri = new Uri(this.SourceList.ParentWeb.GetSPWeb().Url);
							String[] path = sa[1].Split('/');
							if (path.Length > 0)
							{
								String query = String.Empty;
								if (path.Length > 1)
								{
									if (listItem.Type == Brabefen.Entities.ListItemEntityType.ListItem)
									{
										query = String.Join("/", path, 0, path.Length);
									}
									else if (listItem.Type == Brabefen.Entities.ListItemEntityType.Folder)
									{
										query = String.Join("/", path, 0, path.Length - 1);
									}
								}
								else
								{
									query = path[0];
								}
								// Rebuilds an absolute URL from the scheme and host of the list's
								// parent web plus the site-relative query.
								String folderurl = uri.Scheme + "://" + uri.Authority + "/" + query;
								listItem.FolderPath = this.getListRelativePath(folderurl);
								// A name already taken from PreviousName or ItemName is kept; only
								// an empty name is filled from SourceData.
								if (String.IsNullOrEmpty(listItem.EntityName))
								{
									if (listItem.Type == Brabefen.Entities.ListItemEntityType.ListItem)
									{
										if (sa.Length > 2)
										{
											listItem.EntityName = sa[2];
										}
									}
									else if (listItem.Type == Brabefen.Entities.ListItemEntityType.Folder)
									{
										if (path.Length > 1)
										{
											listItem.EntityName = path[path.Length - 1];
										}

									}
								}
							}
						}
						break;
					}
			}
		}
		catch (ArgumentException)
		{
			if (this.ThrowException)
			{
				throw new ReplicatorException(ResourceText.GetString("LIST_ITEM_DNE"), ReplicatorException.Level.Error);
			}
		}

        // Reports the entity as filled even when an ArgumentException was swallowed and listItem
        // is null or unfilled.
        EntityFilled = true;
		return listItem;
	}

	/// <summary>
	/// Retrieves the new entity (in case of an update) according to the provided controller
	/// </summary>
	/// <param name="EventController">The controller wrapper</param>
	/// <param name="OldEntity">The old entity retrieved from the source list (in case of an update)</param>
	/// <param name="EntityFilled">Returns a value indicates whether it has been filled after processed</param>
	/// <returns>The replicator entity that represents the NEW version of the list item</returns>
	protected internal override IEntity RetrieveNewEntity(IReplicatorEventController EventController, IEntity OldEntity, out bool EntityFilled)
	{
		bool creatingStickyRemote = false;
		object o = null;

		// Reads the FetchAttachmentContents setting for this handler, with false as the default.
		creatingStickyRemote = ((ReplicatorEventController)EventController).TestSetting(creatingStickyRemote,
														   "Lorvevex.Replicator.EventHandlers.ListItemEvent",
														   ListItemEventSettings.FetchAttachmentContents.ToString(),
														   out o);
		// New entities always get metadata, property bag and permissions; web parts and
		// attachments are added only when the map or setting asks for them.
		ListItemEntityFillLevel listItemFillLevel = ListItemEntityFillLevel.Metadata | ListItemEntityFillLevel.PropertyBag | ListItemEntityFillLevel.Permissions;

        if (ReplicationMap.ContainsEvent(EventGroupIds.ListItemEvents, (int)ReplicatorEvent.Events.PersonalizeClientsideWebpart))
        {
            listItemFillLevel |= ListItemEntityFillLevel.WebParts;
        }

        if (creatingStickyRemote)
		{
			listItemFillLevel |= ListItemEntityFillLevel.Attachments;
		}

		// The contents-level overload below does the lookup and fill.
		EntityFilled = true;
		return this.RetrieveNewEntity(EventController, EntityFillLevel.Contents, listItemFillLevel);
	}

	/// <summary>
	/// Retrieves the new entity (in case of an update) according to the provided controller
	/// </summary>
	/// <param name="EventController">The controller wrapper</param>
	/// <returns>The replicator entity that represents the NEW version of the list item</returns>
	internal IEntity RetrieveNewEntity(IReplicatorEventController EventController, EntityFillLevel FillLevel, ListItemEntityFillLevel listItemFillLevel)
	{
		ReplicatorListItemEntity listItem = null;

		try
		{
			ControllerEvent controllerEvent = (ControllerEvent)EventController.Event;

            // Recycle bin restore skips the lookup, so this method returns null for it.
            if (controllerEvent.EventType != (int)ListItemEvent.Events.RecycleBinRestore)
            {
                listItem = (ReplicatorListItemEntity)EventController.EntityOperations.FindEntity(this.SourceList,
                    controllerEvent.OldEntity, controllerEvent.NewEntity);

                // FindEntity locates the item from the old and new entities; check-outs are filled
                // without list-item parts and then dated by their check-out time.
                if (EventController.Event.EventType != (int)ListItemEvent.Events.ListItemCheckout)
				{
					EventController.EntityOperations.FillEntity(listItem, FillLevel, listItemFillLevel, this.SourceData);
				}
				else
				{
					EventController.EntityOperations.FillEntity(listItem, FillLevel, default(ListItemEntityFillLevel), this.SourceData);
					// In checkout tasks, the SPListItem can be null.  It must have been removed from the queue during processing
					if (listItem.GetSPListItem() != null && listItem.GetSPListItem().File != null)
					{
						try
						{
							listItem.Modified = listItem.GetSPListItem().File.CheckedOutDate;
						}
						catch (SPException)
						{
							throw new ReplicatorException(ResourceText.GetString("LIST_ITEM_DNE"), ReplicatorException.Level.Error);
						}
					}
				}

				// Permanent deletion is forced only for meeting workspace webs and rule-driven
				// deletes.
				if (SPMeeting.IsMeetingWorkspaceWeb((SPWeb)this.SourceWeb) || this.EventTypeId == (int)ListItemEvent.Events.ListItemDeleteRule)
				{
					// WSS has a bug where you have to explicitly tell it to delete the 
					// files permanently in some cases if it was deleted from a recycle bin.
					// This flag will cause deletes only to happen in these cases
					listItem.ForceDeletePermanent = true;
				}

				if (listItem is FormLibraryItemEntity)
				{
					Brabefen.Replicator.Entities.FormLibraryItemEntity fiEntity = (listItem as Brabefen.Replicator.Entities.FormLibraryItemEntity);
					// A ListReplicationMap supplies the RelinkForms choice; any other map relinks
					// forms.
					if (this.ReplicationMap is Lorvevex.Replicator.ReplicationMaps.ListReplicationMap)
					{
						fiEntity.RelinkForm = (this.ReplicationMap as Lorvevex.Replicator.ReplicationMaps.ListReplicationMap).RelinkForms;
					}
					else
					{
						fiEntity.RelinkForm = true;
					}
				}
			}
		}
		catch (ArgumentException)
		{
			if (this.ThrowException)
			{
				throw new ReplicatorException(ResourceText.GetString("LIST_ITEM_DNE"), ReplicatorException.Level.Error);
			}
		}

		// For delete-type events, ThrowException is false, so a missing item returns null instead
		// of throwing.
		return listItem;
    }
    #endregion

    #region helper methods
    /// <summary>
    /// Decides from content type names only: a direct match on the two workflow task names, or a
    /// grandparent named as a workflow task or as the parent type; no content type means false.
    /// </summary>
    internal static bool IsSharepointWorkflowTask (SPListItem ListItem) {
        SPContentType ctype = ListItem.ContentType;
        if (ctype != null)
        {
            if (ctype.Name == WorkflowContentTypes.WorkflowTask)
            {
                return true;
            }
            else if (ctype.Name == WorkflowContentTypes.OfficeSharepointWFTask)
            {
                return true;
            }
       
            // Only the grandparent is checked, so a content type whose direct parent is the
            // workflow type but whose grandparent is not returns false.
            if (ctype.Parent != null && ctype.Parent.Parent != null && 
                    (ctype.Parent.Parent.Name == WorkflowContentTypes.WorkflowTask || ctype.Parent.Parent.Name == WorkflowContentTypes.ParentType))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// In the case of some list events and item events, this should be an indication if an exception should be thrown. 
    /// </summary>
    internal override bool ThrowException
    {
        get
        {
            // Throwing is the default; item delete, folder delete and rule delete turn it off
            // because their source item is expected to be gone.
            bool retVal = true;

            if (this.EventTypeId == (int)ListItemEvent.Events.ListItemDelete ||
                this.EventTypeId == (int)ListItemEvent.Events.FolderDelete ||
                this.EventTypeId == (int)ListItemEvent.Events.ListItemDeleteRule)
            {
                retVal = false;
            }

            return retVal;
        }
    }
    #endregion
    #region Event Specific Validation functions
    /// <summary>
    /// Method to run appropriate prerequisite checks for the Standard list item event
    /// </summary>
    public override void ValidateEventContainer()
	{
		base.ValidateEventContainer();

		// Any failure to resolve the parent list, or a null list, becomes one error-level
		// exception.
		bool ParentListMissing = false;

		ReplicatorListEntity reListItem = null;

		try
		{
			reListItem = this.SourceList;
		}
		catch (ArgumentException)
		{
			ParentListMissing = true;
		}
		catch (System.Collections.Generic.KeyNotFoundException)
		{
			ParentListMissing = true;
		}
		catch (UnauthorizedAccessException)
		{
			ParentListMissing = true;
		}

		if (reListItem == null)
		{
			ParentListMissing = true;
		}

		// Take care of the prereqs
		if (ParentListMissing)
		{
			ReplicatorException.ThrowException(ResourceText.GetString("WARNING_LIST_DELETED"), ReplicatorException.Level.Error);
		}

		SPListItem li = null;

		// Item lookup failures are swallowed here because a missing item is expected for deletes.
		try
		{
			li = this.SourceListItem;
		}
		catch (ArgumentException) { }
		catch (System.Collections.Generic.KeyNotFoundException)
		{ }
		catch (UnauthorizedAccessException)
		{ }
		catch (SPException)
		{ }

		// A delete whose item still exists is an error unless ForceAdd is set; the list title goes
		// into the message.
		if (this.EventTypeId == (int)Events.ListItemDelete && li != null && !this.ForceAdd)
		{
			ReplicatorException.ThrowException(ResourceText.GetString("WARNING_LIST_ITEM_STILL_EXISTS", reListItem.Title), ReplicatorException.Level.Error);
		}
	}

	/// <summary>
	/// Marks the controller event as system skipped if there is an unsupported condition.
	/// Please make sure you call the base class functionality if you override this method.
	/// </summary>
	/// <param name="EventController">the Event wrapper for replication</param>
	public override void PreProcessValidateEvent(IReplicatorEventController EventController)
	{
		// Only add and update events, for items or folders, are checked against the
		// template-creation rule.
		if ((this.EventTypeId == (int)ListItemEvent.Events.ListItemAdd ||
			this.EventTypeId == (int)ListItemEvent.Events.ListItemUpdate ||
			this.EventTypeId == (int)ListItemEvent.Events.FolderAdd ||
			this.EventTypeId == (int)ListItemEvent.Events.FolderUpdate))
		{
			if (!this.ForceAdd && checkSkipEvent(EventController))
			{
				EventController.Event.MarkSystemSkipped(ResourceText.GetString("ITEM_CREATED_TEMPLATE"));
			}
		}
	}

	protected bool checkSkipEvent(IReplicatorEventController EventController)
	{
		// Defaults to not skipping; an item that cannot be loaded is never skipped.
		bool bShouldSkip = false;

		bool tmpb = false;
		IEntityOperationHost host = (IEntityOperationHost)EventController;
		try
		{
			// Any exception while loading is logged with the method name and treated as no item.
			tmpb = (this.SourceListItem != null);
		}
		catch (Exception exx)
		{
			ReplicatorException.LogException(exx, "ListItemEvent::checkSkipEvent");
		}

		if (tmpb)
		{
			// An item is skipped when isItemIsOmitted returns true and checkCreationTime, given
			// the list's creation time and the configured ListCreateThreshold, returns false.
			bShouldSkip = !isItemIsOmitted() && !checkCreationTime(this.SourceList.GetSPList().Created, host.GetConfiguration<int>("Replicator.Settings.GeneralSettings.ListCreateThreshold"));
		}

		return bShouldSkip;
    }

    protected bool isItemIsOmitted()
    {
        // Returns false as soon as the item's name equals one of the localized default names, true
        // otherwise.
        bool retVal = true;
        foreach (string s in _omitItemDefaultNames)
        {
            // Localized in the source web's language so the comparison works on non-English sites.
            string defaultWikiItemName = SPUtility.GetLocalizedString(s, "core", this.SourceWeb.SPWeb.Language);
            string itemName = string.Empty;
            try
            {
                // A file's name without its extension is compared, then a folder name, then the
                // item title; a missing item leaves the name empty.
                if (this.SourceListItem != null)
                {
                    if (this.SourceListItem.File != null)
                    {
                        itemName = Path.GetFileNameWithoutExtension(this.SourceListItem.File.Name);
                    }
                    else if (this.SourceListItem.Folder != null)
                    {
                        itemName = this.SourceListItem.Folder.Name;
                    }
                    else
                    {
                        itemName = this.SourceListItem.Title;
                    }
                }
            }
            catch (ArgumentException) { }

            // The comparison is exact and case-sensitive.
            if (itemName.Equals(defaultWikiItemName))
            {
                retVal = false;
                break;
            }
        }
        return retVal;
    }
	#endregion
	#endregion
}
#endregion
}
