using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.Utilities
{
	/// <summary>
	/// Wraps one source list item and records only what is needed to find its counterpart in
	/// another list: list title and ID, item ID, unique and replicator IDs, parent IDs, created
	/// date, folder path and up to two match values. The SharePoint and server handles are not
	/// serialized, so after deserialization or LoadXML, SetContext must supply the Web before List
	/// or SPListItem can be used.
	/// </summary>
	[Serializable]
	internal class ListItem : EntityBase, Brabefen.EntityOperations.SOM.FieldTypes.ISetContext, IDisposable
	{
        /// <summary>
		/// Name of the ReplicationObjectID field
		/// </summary>
		internal const string REPLICATIONOBJECTIDFIELDNAME = "ParentReplicationObjectID";

        /// <summary>
		/// Name of the ParentListItemID field
		/// </summary>
		internal const string LISTITEMIDFIELDNAME = "ParentListItemID";

        [NonSerialized]
        private Lorvevex.Replicator.PublishServer _publishServer;

        private string _listTitle = string.Empty;
        
        [NonSerialized]
        private ReplicatorListEntity _list;
        
        [NonSerialized]
        private Web _web;
        
        private Guid _listID = Guid.Empty;
        
        private int _sourceListItemID = -1;

        [NonSerialized]
        private SPListItem _listItem;

        protected Guid _uniqueId;
        protected Guid _parentReplicationObjectID;
        protected int _parentListItemID = -1;
        protected Guid _lorvevexReplicatorId;
        protected DateTime _createdDate = DateTime.MinValue;
        protected string _folderPath = string.Empty;
        protected string _match1 = null;
        protected string _match2 = null;
        protected string _match1Field = string.Empty;
        protected string _match2Field = string.Empty;
        private bool _allowMatchTitleOnly;
        
        [NonSerialized]
        private Lorvevex.Replicator.ReplicationMaps.ReplicationMap _replicationMap;

        protected Lorvevex.Replicator.PublishServer PublishServer
        {
            get
            {
                return _publishServer;
            }
        }

        protected ReplicatorListEntity List
        {
            get
            {
                // Resolved lazily by title because the entity is not serialized. Only _listTitle
                // survives, so this needs a Web and a list with that same title in it.
                if (_list == null)
                    _list = this.Web.Lists[_listTitle];
                return _list;
            }
        }

        protected Web Web
        {
            get
            {
                return _web;
            }
        }

        public SPListItem SPListItem
        {
            get
            {
                // For a wrapper built from another site, this returns the matching item in this
                // Web's list, not the source item. It can be null when no strategy finds a match.
                if (_listItem == null)
                    _listItem = findExistingItem(List, true);
                return _listItem;
            }
        }

        public int ID
        {
            get
            {
                return _sourceListItemID;
            }
        }

        public Guid ReplicatorId
        {
            get
            {
                return _lorvevexReplicatorId;
            }
            internal set
            {
                _lorvevexReplicatorId = value;
            }
        }

        public Guid UniqueId
        {
            get
            {
                return _uniqueId;
            }
            internal set
            {
                _uniqueId = value;
            }
        }

        internal ListItem()
        {
        }

        internal ListItem(ReplicatorListItemEntity ListItemEntity)
        {
            _uniqueId = ListItemEntity.EntityId;
            _lorvevexReplicatorId = ListItemEntity.ReplicatorId;
        }

        internal ListItem(Web Web, SPListItem ListItem, bool AllowMatchTitleOnly)
        {
            _web = Web;
            _allowMatchTitleOnly = AllowMatchTitleOnly;
            //Force pick up of root folder in this list.  Root folder by defauly not included in listitem collection.
            Web.SPWeb.Lists.IncludeRootFolder = true;
            loadState(ListItem);
        }

        public static ListItem Create(Web Web, SPListItem ListItem, bool AllowMatchTitleOnly)
        {
            ListItem li = null;
            // Document library items get the DocLibItem subclass so that its overrides of
            // loadState and the queries are used. All other base types use this class.
            SPBaseType spType = ListItem.ParentList.BaseType;
            if (spType == SPBaseType.DocumentLibrary)
                li = new DocLibItem(Web, ListItem, AllowMatchTitleOnly);
            else
                li = new ListItem(Web, ListItem, AllowMatchTitleOnly);

            return li;
        }

        protected void setParentIDs(int ItemID, int CopyProofID, string ParentListID, int ParentListItemID)
        {
            // Parent IDs are taken only when the copy-proof ID equals the item's own ID. An item
            // copied from a replicated item keeps the other item's stamp, for example "12;7" on
            // item 30, and is then not treated as a replica of item 12.
            if (ItemID == CopyProofID)
            {
                if (ParentListID != null)
                {
                    // A stored value of the form "1:{guid}" keeps only the part after the colon. A
                    // value that does not parse as a GUID leaves _parentReplicationObjectID
                    // unchanged.
                    string[] arrParentListID = ParentListID.Split(':');
                    if (arrParentListID.Length == 2)
                        ParentListID = arrParentListID[1];

                    try
                    {
                        _parentReplicationObjectID = new Guid(ParentListID);
                    }
                    catch { }
                }
                _parentListItemID = ParentListItemID;
            }
        }

        protected void setParentIDs(int ItemID, int CopyProofID, Guid LorvevexReplicatorId)
        {
            // With no parent list, the stamp holds the source item's unique ID, not a list item
            // ID.
            if (ItemID == CopyProofID)
            {
                _parentReplicationObjectID = Guid.Empty;
                _lorvevexReplicatorId = LorvevexReplicatorId;
            }
        }

        /// <summary>
        /// The stamp has the form "id;copyProofId", or just "id". Without a ';' the copy-proof ID
        /// defaults to ItemID, so the check in the overloads always passes. For example, "12;30" on
        /// item 30 gives id 12 and copy-proof 30, and is accepted.
        /// </summary>
        protected void setParentIDs(int ItemID, string ParentListID, string LorvevexReplicatorId)
        {
            if (string.IsNullOrEmpty(LorvevexReplicatorId))
                return;

            int CopyProofId = ItemID;

            if (LorvevexReplicatorId.IndexOf(";") > -1)
            {
                try
                {
                    string[] IDParts = LorvevexReplicatorId.Split(';');
                    LorvevexReplicatorId = IDParts[0];
                    CopyProofId = Convert.ToInt32(IDParts[1]);
                }
                catch
                {
                }
            }
            // The stamp is read as a GUID when no parent list ID is set, and as an integer item ID
            // otherwise. This mirrors the two stamp forms that the queries search for.
            if (string.IsNullOrEmpty(ParentListID))
            {
                setParentIDs(ItemID, CopyProofId, new Guid(LorvevexReplicatorId));
            }
            else
            {
                setParentIDs(ItemID, CopyProofId, ParentListID, Convert.ToInt32(LorvevexReplicatorId));
            }

        }

        internal ListItem(SPListItem ListItem)
		{
			loadState(ListItem);
		}

		protected virtual void loadState(SPListItem ListItem)
		{
			// Reads the list through this.Web, so the constructor without a Web only works where
			// Web is already set.
			_list = Web.Lists[ListItem.ParentList.Title];
			_listID = _list.EntityId;
			_listTitle = _list.Title;
			_sourceListItemID = ListItem.ID;
			_uniqueId = ListItem.UniqueId;
			// Defaults to the item's own unique ID. setParentIDs overwrites it only when the item
			// carries a replication stamp of its own.
			_lorvevexReplicatorId = _uniqueId;
			string refParentListID = string.Empty;
			string refReplicationID = string.Empty;

			// The stamp columns may not exist on the list. A missing column leaves the value
			// empty, and setParentIDs then returns without changing anything.
			try
			{
                refParentListID = (string)(ListItem as SPItem)[REPLICATIONOBJECTIDFIELDNAME];
			}
			catch { }

			try
			{
                refReplicationID = (string)(ListItem as SPItem)[LISTITEMIDFIELDNAME];
			}
			catch { }

			setParentIDs(ListItem.ID, refParentListID, refReplicationID);

			try
			{
				SPTimeZone TimeZone = _list.ParentWeb.GetEffectiveTimeZone();
				_createdDate = (DateTime)ListItem["Created"];
				// Created is stored as UTC because runQuery sets DatesInUtc and the Created match
				// in getListQueryByTitle compares against this value. If the read fails, the
				// current time is used instead, so a date-based match will then almost never
				// succeed.
				_createdDate = TimeZone.LocalTimeToUTC(_createdDate);
			}
			catch
			{
				_createdDate = DateTime.UtcNow;
			}

			try
			{
				_match1 = (string)ListItem["Title"];
				_match1Field = "Title";
			}
			catch { }

			// When there is no Title value, the first non-empty text column of the content type is
			// used as the match value, if the setting allows it.
			if (_match1 == null && this.Web.Replicator.Settings.GeneralSettings.SearchForUniqueTextColumn == true)
			{
				ArrayList TextFields = new ArrayList();
				SPFieldCollection Fields = ListItem.Fields;

				try
				{
					// Content type fields are preferred over list fields so that only columns of
					// this item's type are scanned. If that read fails, the list fields remain.
					Fields = ListItem.ContentType.Fields;
				}
				catch { }

				foreach (SPField Field in Fields)
				{
					if (Field.Type == SPFieldType.Text)
					{
						if (Field.Required == true)
						{
							TextFields.Add(Field.InternalName);
						}
						else
						{
							TextFields.Insert(TextFields.Count, Field.InternalName);
						}
					}
				}

				foreach (string Fieldname in TextFields)
				{
					string FName = (string)ListItem[Fieldname];

					if (FName != null && FName.Length > 0)
					{
						try
						{
							_match1 = FName;
							_match1Field = Fieldname;
							break;
						}
						catch
						{
							break;
						}
					}
				}
			}

			try
			{
                SPListTemplateType type = _list.GetSPList().BaseTemplate;
				switch (type)
				{
					case SPListTemplateType.Links:
						//Link List
						try
						{
							string linkURL = string.Empty;

							try
							{
								linkURL = (string)ListItem["URL"];
								// A URL field value has the form "address, description". Only the
								// address part is kept as the match value.
								int end = linkURL.IndexOf(", ");

								if (end > -1)
									linkURL = linkURL.Substring(0, end);

								_match1 = linkURL;
								_match1Field = "URL";
							}
							catch
							{
								// If the URL read fails, _match1 keeps the Title value read
								// earlier.
								linkURL = ListItem.Title;
							}
						}
						catch { }
						break;

					case SPListTemplateType.Contacts:
						//people
						_match2 = (string)ListItem["FirstName"];
						_match2Field = "FirstName";
						break;

					case SPListTemplateType.DiscussionBoard:
						//discussion
						_match2 = Convert.ToString((double)ListItem["Order"]);
						_match2Field = "Order";
						break;

					case SPListTemplateType.Meetings:
						//meetings
						int instanceId = int.MinValue;

						try
						{
							instanceId = Convert.ToInt32(ListItem["InstanceID"]);
						}
						catch { }

						_match2 = instanceId.ToString();
						_match2Field = "InstanceID";
						break;
				}
			}
			catch { }

			SPFolder folder = ListItem.Folder;

			if (folder != null)
				_folderPath = getListRelativePath(_list, folder.ServerRelativeUrl);
		}

        public string ListTitle
        {
            get
            {
                return _listTitle;
            }
            internal set
            {
                _listTitle = value;
            }
        }

        public Lorvevex.Replicator.ReplicationMaps.ReplicationMap ReplicationMap
        {
            get
            {
                return _replicationMap;
            }
        }

        public virtual void SetContext(IConnection Connection, object Context, IEntityOperationHost OperationsHost)
		{
			// The cast assumes an SOM connection. An SPWeb context is mapped to the publish
			// server's Web of the same site ID and web ID, and any other context must already be a
			// Web.
			Brabefen.Connections.SOM.Connection fsConnection = (Brabefen.Connections.SOM.Connection)Connection;
			SPPublishServer publishserver = fsConnection.PublishServer;
			if (Context is SPWeb)
			{
				SPWeb spweb = (SPWeb)Context;
				_web = publishserver.Sites[spweb.Site.ID].AllWebs[spweb.ID];
			}
			else if (Context is Web)
				_web = (Web)Context;
			else
				_web = (Web)Context;
			_publishServer = publishserver;
		}

		#region Helpers
        public static implicit operator SPListItem(ListItem Item)
		{
			return Item.SPListItem;
		}

		protected virtual string getListQueryByListID(Guid ListID, int ItemID)
		{
			// Matches target items stamped with this source: the ParentReplicationObjectID column
			// is "1:{listId}", and the ParentListItemID column is either "{itemId}" alone or
			// starts with "{itemId};". For item 7 that is "7" or "7;…". The ';' in BeginsWith
			// keeps item 7 from also matching "70".
			return string.Format("<Where><And><Eq><FieldRef Name='{0}'/><Value Type='Text'>1:{1}</Value></Eq><Or><BeginsWith><FieldRef Name='{2}'/><Value Type='Text'>{3};</Value></BeginsWith><Eq><FieldRef Name='{2}'/><Value Type='Text'>{3}</Value></Eq></Or></And></Where>", REPLICATIONOBJECTIDFIELDNAME, ListID.ToString(), LISTITEMIDFIELDNAME, ItemID.ToString());
		}

		protected virtual string getListQueryByUniqueID(Guid UniqueId)
		{
			// Matches stamps that start with the GUID, either alone or followed by ";copyProofId".
			return "<Where><BeginsWith><FieldRef Name='ParentListItemID'/><Value Type='Text'>" + UniqueId.ToString() + "</Value></BeginsWith></Where>";
		}

        /// <summary>
		/// Gets a specified <c>dataList</c> by specifying a <c>query</c> and a <c>folder</c> without indicating if 
		/// subFolders should be searched.
		/// </summary>
		/// <param name="List">the <c>dataList</c> to search</param>
		/// <param name="Query">the <c>query</c> which defines the search.</param>
		/// <param name="folder">The <c>folder</c> which object belongs to</param>
		/// <returns>a <c>SPListItemCollection</c> object</returns>
		private SPListItemCollection runQuery(SPList List, string Query, SPFolder folder)
		{
			SPListItemCollection oList;
			SPQuery oQuery = new SPQuery();
			// DatesInUtc is needed for the Created comparison in getListQueryByTitle, which is
			// built from a UTC value.
			oQuery.DatesInUtc = true;
			oQuery.Query = Query;
			oQuery.Folder = folder;

			oList = List.GetItems(oQuery);

			// Search is depth-first, and the first folder with any hit wins. Items in later
			// sibling folders are never looked at once a match is found.
			if (oList.Count == 0)
			{
				// If no items were found in the specified folder, let's scan the subfolders
				foreach (SPFolder subfolder in folder.SubFolders)
				{
					//Recursively seach all subfolders for the item
					oList = runQuery(List, Query, subfolder);
					if (oList.Count > 0)
						break;
				}
			}
			return oList;
		}

        /// <summary>
		/// Gets a specified <c>dataList</c> by specifying a <c>query</c>, optionally indicating if 
		/// subFolders should be searched.  If no subfolders are indicated, 
		/// the root folder of the <c>dataList</c> is used.
		/// </summary>
		/// <param name="List">the <c>dataList</c> to search</param>
		/// <param name="Query">the <c>query</c> which defines the search.</param>
		/// <param name="searchSubFolders">Indicates if the folders of the list are searched when nothing is found.</param>
		/// <returns>a <c>SPListItemCollection object</c></returns>
		private SPListItemCollection runQuery(SPList List, string Query, bool searchSubFolders)
		{
			SPListItemCollection oList;
			SPQuery oQuery = new SPQuery();
			oQuery.DatesInUtc = true;
			oQuery.Query = Query;

			oList = List.GetItems(oQuery);

			// Falls back to querying each folder of the list in turn, stopping at the first folder
			// that returns items.
			if (oList.Count == 0 & searchSubFolders)
			{
				foreach (SPListItem folder in List.Folders)
				{
					oList = runQuery(List, Query, folder.Folder);
					if (oList.Count > 0)
						break;
				}
			}
			return oList;
		}

        /// <summary>
		/// Find a specified folder from a root location
		/// </summary>
		/// <param name="FolderPath">The folder path from the root folder of the list</param>
		/// <param name="RootList">the parent list that has the root folder that will be searched.</param>
		/// <param name="CreateIfMissing">determines if the folder queried will be created if it does not exist.</param>
		/// <returns>the <c>folder</c> object</returns>
		protected SPFolder findFolder(string FolderPath, SPList RootList, bool CreateIfMissing)
		{
			// A path like "A/B/" splits into "A", "B", "". The trailing empty segment makes the
			// recursion return the folder reached so far.
			Queue qFolderPath = new Queue(FolderPath.Split('/'));
			return findFolder(qFolderPath, RootList, RootList.RootFolder, CreateIfMissing);
		}

        /// <summary>
		/// Find a specified folder as a child of a spcified parent.
		/// </summary>
		/// <param name="FolderPath">The remaining child path of folders to search for.</param>
		/// <param name="RootList">The root list that has the rootfolder that will be searched.</param>
		/// <param name="ParentFolder">the parent folder that will be searched to find any child folder.</param>
		/// <param name="CreateIfMissing">determines if the folder queried will be created if it does not exist.</param>
		/// <returns></returns>
		protected SPFolder findFolder(Queue FolderPath, SPList RootList, SPFolder ParentFolder, bool CreateIfMissing)
		{
			if (FolderPath.Count == 0)
				return ParentFolder;

			SPFolder NewFolder = null;
			string FolderName = (string)FolderPath.Dequeue();

			foreach (SPFolder sfolder in ParentFolder.SubFolders)
			{
				if (sfolder.Name == FolderName)
				{
					NewFolder = sfolder;
					break;
				}
			}
			if (NewFolder == null)
			{
				// An empty segment that matches no subfolder returns the current folder. This
				// covers an empty _folderPath as well as a leading or trailing '/'.
				if (FolderName.Length == 0)
				{
					//this is the root folder! Deals with lists whose root folders live in document libraries
					return ParentFolder;
				}

				if (CreateIfMissing == true)
				{
					// Creating a folder happens only with CreateIfMissing; otherwise a missing
					// segment returns null.
					SPListItem NewSPFolder = RootList.Folders.Add(ParentFolder.ServerRelativeUrl, SPFileSystemObjectType.Folder, FolderName);
					NewSPFolder.Update();
					NewFolder = NewSPFolder.Folder;
				}
				else
				{
					return null;
				}
			}
			return findFolder(FolderPath, RootList, NewFolder, CreateIfMissing);
		}

		protected string getListRelativePath(ReplicatorListEntity List, string RelativePath)
		{
			//RelativeUrl of item is full path to item if it's not in a subfolder; otherwise, it's Subfolder/Item.
			//It does not contain the root folder of the list or the path to the list.
            string listRelativePath;
            // A full URL is compared against web URL plus root folder, and a server-relative path
            // against the root folder's server-relative URL. Both forms end in '/'.
            if (RelativePath.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase))
                listRelativePath = List.GetSPList().ParentWeb.Url + "/" + List.GetSPList().RootFolder.Url + "/";
            else
                listRelativePath = List.GetSPList().RootFolder.ServerRelativeUrl + "/";
            
			if (!RelativePath.StartsWith("/"))
				RelativePath = "/" + RelativePath;

			if (!RelativePath.EndsWith("/"))
				RelativePath += "/";

			// The prefix is cut by its length, so it is assumed to start at position 0. For
			// example, "/sites/a/Docs/Sub/X" under root "/sites/a/Docs" gives "Sub/X/".
			int index = RelativePath.IndexOf(listRelativePath);
			if (index == -1)
				throw new ReplicatorException(ResourceText.GetString("UNABLE_DETERMINE_FLDR", RelativePath));
			return RelativePath.Substring(listRelativePath.Length);
		}

		/// <summary>
		/// Locates the item as defined by the query, optionally specifying if the subfolders of the root folder need to be queried.
		/// </summary>
		/// <param name="ParentList">The parent list that will be queried</param>
		/// <param name="Query">The query that will be used to find the item</param>
		/// <param name="ExcludeFolderFromQuery">Indicates if the query should not be handled within a folder.</param>
		/// <returns>The SharePoint list item object if found; otherwise it returns null</returns>
		protected SPListItem findExistingItem(ReplicatorListEntity ParentList, string Query, bool ExcludeFolderFromQuery)
		{
			SPListItemCollection ChildItems = null;
			SPListItem ChildItem = null;
			SPFolder fldr = null;

			// Meeting lists are queried without a folder, and so are callers that ask to exclude
			// it. Otherwise the search starts in the folder matching the source item's path.
			if (ParentList.GetSPList().BaseTemplate == SPListTemplateType.Meetings | ExcludeFolderFromQuery)
			{
				fldr = null;
			}
			else
			{
				fldr = findFolder(_folderPath, ParentList.GetSPList(), false);
			}

			try
			{
				// Queries from the source folder when that folder exists in the target, and
				// otherwise from the list root, falling back to every folder. Query errors leave
				// no result.
				if (fldr != null && fldr.Exists)
					ChildItems = runQuery(ParentList.GetSPList(), Query, fldr);
				else
					ChildItems = runQuery(ParentList.GetSPList(), Query, true);
			}
			catch { }
			
			if (ChildItems != null && ChildItems.Count > 0)
			{
				foreach (SPListItem child in ChildItems)
				{
					int copyProofId = int.MinValue;
					copyProofId = GetCopyProofId(child);

					// An item whose copy-proof ID equals its own ID is an exact match and ends the
					// search. Unstamped items are kept only as a fallback, and the last one seen
					// wins. Items stamped with another item's ID are copies and are skipped.
					if (copyProofId == child.ID || copyProofId == int.MinValue)
					{
						ChildItem = child;
						if (copyProofId != int.MinValue)
							break;
					}
				}
			}
			return ChildItem;
		}

		/// <summary>
		/// Returns int.MinValue when the column is missing or empty, has no ';', or has a
		/// non-numeric part after it.
		/// </summary>
		private static int GetCopyProofId(SPListItem ListItem)
		{
			string parentListItemValue = string.Empty;
			int copyProofId = int.MinValue;

			try
			{
                parentListItemValue = (string)(ListItem as SPItem)[LISTITEMIDFIELDNAME];
			}
			catch
			{
			}

			if (!string.IsNullOrEmpty(parentListItemValue) && parentListItemValue.IndexOf(";") > -1)
			{
				try
				{
					string[] parts = parentListItemValue.Split(';');
					parentListItemValue = parts[0];
					copyProofId = Convert.ToInt32(parts[1]);
				}
				catch
				{
					//simply pass, as if no match is found, we will search again in the next function
				}
			}

			return copyProofId;
		}

		/// <summary>
		/// The strategies are tried from most to least specific: the replicator ID stamp, then the
		/// replicator ID as the item's own unique ID, then the source list and item stamp, then the
		/// recorded parent item ID, then the source unique ID, and last the title, created date and
		/// other match fields. The first hit wins.
		/// </summary>
		public virtual SPListItem findExistingItem(ReplicatorListEntity ParentList, bool ThrowExceptionIfMissing)
		{
			string QUERY = string.Empty;
			SPListItem ChildItem = null;

			QUERY = getListQueryByUniqueID(_lorvevexReplicatorId);
			ChildItem = findExistingItem(ParentList, QUERY, true);

			if (ChildItem == null && _lorvevexReplicatorId != Guid.Empty)
			{
				try
				{
					ChildItem = ParentList.GetSPList().GetItemByUniqueId(_lorvevexReplicatorId);
				}
				catch { }
			}

			if (ChildItem == null)
			{
				QUERY = getListQueryByListID(_listID, _sourceListItemID);
				ChildItem = findExistingItem(ParentList, QUERY, false);
			}

			if (ChildItem == null)
			{
				// Used only when the recorded parent list is this list or unknown. When no parent
				// is recorded, the ID is -1, GetItemById fails, and the error is ignored.
				if (ParentList.EntityId == _parentReplicationObjectID || _parentReplicationObjectID == Guid.Empty)
				{
					try
					{
						ChildItem = ParentList.GetSPList().GetItemById(_parentListItemID);
					}
					catch { }
				}
			}

			if (ChildItem == null && _uniqueId != Guid.Empty)
			{
				try
				{
					ChildItem = ParentList.GetSPList().GetItemByUniqueId(_uniqueId);
				}
				catch { }
			}

			if (ChildItem == null)
			{
				QUERY = getListQueryByTitle(ParentList.GetSPList());
				if (QUERY != string.Empty)
				{
					ChildItem = findExistingItem(ParentList, QUERY, false);
				}
			}
			return ChildItem;
		}

		/// <summary>
		/// Gets the query that is used to find an element by the Title.
		/// </summary>
		/// <param name="ParentList">The parent list object</param>
		/// <returns>a query that uses the Title column.</returns>
		protected virtual string getListQueryByTitle(SPList ParentList)
		{
			string Query = string.Empty;
			string addFieldsQuery = string.Empty;
			string baseFieldsQuery = string.Empty;

			// Without AllowMatchTitleOnly, the created date must also match exactly. StorageTZ
			// compares it against the stored UTC value.
			if (!_allowMatchTitleOnly)
			{
				addFieldsQuery = "<Eq><FieldRef Name='Created'/><Value Type='DateTime' IncludeTimeValue='TRUE' StorageTZ='TRUE'>" + SPUtility.CreateISO8601DateTimeFromSystemDateTime(_createdDate) + "</Value></Eq>";
			}

			if (_match1 != null)
			{
				if (_match1Field == null) _match1Field = "Title";
				// Issue lists are matched on IssueID instead of Title.
				if (ParentList.BaseType == SPBaseType.Issue)
				{
					//issue Title field does not exist so we need to use the IssueID which also has index=true.
					baseFieldsQuery = "<Eq><FieldRef Name='IssueID'/><Value Type='Counter'>" + SecurityElement.Escape(_match1) + "</Value></Eq>";
				}
				else
				{
					switch (ParentList.BaseTemplate)
					{
						case SPListTemplateType.Contacts:  //people
							// Contacts match on the first value plus FirstName when FirstName has
							// a value; otherwise they fall back to the default single-field match.
							if (_match2 != null && _match2.Length > 0)
							{
								if (_match2Field == null) _match1Field = "FirstName";
								baseFieldsQuery = "<And><Eq><FieldRef Name='" + _match1Field + "'/><Value Type='Text'>" + SecurityElement.Escape(_match1) + "</Value></Eq><Eq><FieldRef Name='" + _match2Field + "'/><Value Type='Text'>" + SecurityElement.Escape(_match2) + "</Value></Eq></And>";
								break;
							}
							goto default;


                        case SPListTemplateType.Links:  //Link List
                            baseFieldsQuery = "<Eq><FieldRef Name='" + _match1Field + "'/><Value Type='Text'>" + SecurityElement.Escape(_match1) + "</Value></Eq>";
							break;

						case SPListTemplateType.Meetings:  //meetings 
							//don't know how often the meeting instance id will exist because it's not 
							//a search column and doesn't have an index and it isn't always created.  
							//But, it should provide a much neater index for calendar listitem entries
							//than relying on instance ID alone
							if (_match2 != null)
							{
								baseFieldsQuery = "<And><Eq><FieldRef Name='" + _match1Field + "'/><Value Type='Text'>" + SecurityElement.Escape(_match1) + "</Value></Eq><Eq><FieldRef Name='InstanceID'/><Value Type='int'>" + SecurityElement.Escape(_match2) + "</Value></Eq></And>";
								break;
							}
							break;

						default:
							// Values are XML-escaped because they are placed inside the CAML text.
							baseFieldsQuery = "<Eq><FieldRef Name='" + _match1Field + "'/><Value Type='Text'>" + SecurityElement.Escape(_match1) + "</Value></Eq>";
							break;
					}
				}
			}

			string whereQueryType;
			// The And wrapper is used only when both parts exist. A single condition goes directly
			// into Where.
			if (baseFieldsQuery.Length > 0 && addFieldsQuery.Length > 0)
				whereQueryType = "<Where><And>{0}{1}</And></Where>";
			else if (baseFieldsQuery.Length > 0 || addFieldsQuery.Length > 0)
				whereQueryType = "<Where>{0}{1}</Where>";
			else
				return string.Empty;

			Query = string.Format(whereQueryType, baseFieldsQuery, addFieldsQuery);
			return Query;
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			if (_listItem != null)
			{
				_listItem = null;
			}
		}

		#endregion

		#region Overrides
		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string XmlElementName = "Entity";
			if (!string.IsNullOrEmpty(ElementName))
				XmlElementName = ElementName;

			// Only the list title and the two IDs are written on top of the base data. Everything
			// else is rebuilt from SharePoint once a context is set.
			XmlElement element = base.SaveToXML(XmlDoc, XmlNamespace, XmlElementName, SchemaVersion, SaveContents);
			element.Attributes.Append(XmlDoc.CreateAttribute("ListTitle")).Value = _listTitle;
			element.Attributes.Append(XmlDoc.CreateAttribute("ReplicatorId")).Value = XmlConvert.ToString(ReplicatorId);
			element.Attributes.Append(XmlDoc.CreateAttribute("UniqueId")).Value = XmlConvert.ToString(UniqueId);
			return element;
		}

		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);
			_listTitle = Element.GetAttribute("ListTitle");
			// XmlConvert.ToGuid throws when the attribute is missing or empty, so the XML must
			// come from SaveToXML.
			ReplicatorId = XmlConvert.ToGuid(Element.GetAttribute("ReplicatorId"));
			UniqueId = XmlConvert.ToGuid(Element.GetAttribute("UniqueId"));
		}
		#endregion
	}
}
