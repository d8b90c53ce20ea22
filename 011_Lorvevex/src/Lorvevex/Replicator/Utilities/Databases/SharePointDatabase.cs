using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Text;
using System.Xml;
using Microsoft.ApplicationBlocks.Data;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;
using Brabefen.Entities.SOM.LookAndFeel;
using Brabefen.Replicator.Utilities;
using Brabefen.EntityOperations.SOM;

namespace Lorvevex.Replicator.Utilities.Databases
{
	/// <summary>
	/// A <see cref="Database"/> on the database type running on controlling the content for SharePoint
	/// </summary>
	public class SharePointDatabase : Database, Brabefen.Connections.SOM.Interfaces.ISOMConnectionArtifact, Brabefen.Connections.IConnectionArtifact
	{
		#region Private Variables
		private bool _repVersionLoaded = false;
		private Version _repVersion = null;
		private bool _repDBNameLoaded = false;
		private string _repDBName = null;
		private bool _repTouchUpVersionLoaded = false;
		private Version _repTouchUpVersion = null;
		private bool _versionLoaded = false;
		private Version _version = null;
		/// <summary>
		/// This value has no flag. It is cached only once non-null, so the reflection lookup
		/// repeats on every access while it stays null.
		/// </summary>
		private object _wssVersionInfoObject = null;
		#endregion

		#region Construction
		/// <summary>
		/// Initializes a new instance of the <see cref="SharePointDatabase"/> class, using the given name and server.
		/// </summary>
		/// <param name="Name">Database name.</param>
		/// <param name="Server">Database server.</param>
		/// <param name="EnableConnectionPooling">Indicates if connection puling should be enabled.</param>
		public SharePointDatabase(string Name, string Server, bool EnableConnectionPooling)
			: base(Name, Server, EnableConnectionPooling) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="SharePointDatabase"/> class, using the specified
		/// content database.
		/// </summary>
		/// <param name="ContentDatabase">SharePoint content database.</param>
		/// <param name="EnableConnectionPooling">Indicates if connection puling should be enabled.</param>
		public SharePointDatabase(Microsoft.SharePoint.Administration.SPContentDatabase ContentDatabase, bool EnableConnectionPooling)
			: base(ContentDatabase.Name, ContentDatabase.Server, EnableConnectionPooling) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="SharePointDatabase"/> class, using the specified
		/// content database.
		/// </summary>
		/// <param name="ContentDatabase">SharePoint content database.</param>
		/// <param name="EnableConnectionPooling">Indicates if connection puling should be enabled.</param>
		public SharePointDatabase(Microsoft.SharePoint.Administration.SPContentDatabase ContentDatabase, bool EnableConnectionPooling, int CommandTimeOut)
			: base(ContentDatabase.Name, ContentDatabase.Server, EnableConnectionPooling, CommandTimeOut) { }
		
		/// <summary>
		/// Initializes a new instance of the <see cref="SharePointDatabase"/> class, using the given name and server.
		/// </summary>
		/// <param name="dbName">Database name.</param>
		/// <param name="ServerName">Database server.</param>
		/// <param name="EnableConnectionPooling">Indicates if connection puling should be enabled.</param>
		public SharePointDatabase(string dbName, string ServerName, bool EnableConnectionPooling, int CommandTimeOut)
			: base(dbName, ServerName, EnableConnectionPooling, CommandTimeOut) { }
		#endregion
		#region Public Properties
		public Version CurrentDBHookVersion
		{
			get
			{
				if (!_repVersionLoaded)
				{
					_repVersion = loadDBHookVersion();
					_repVersionLoaded = true;
				}

				return _repVersion;
			}
		}
		public string CurrentDBName
		{
			get
			{
				if (!_repDBNameLoaded)
				{
					_repDBName = loadDBName();
					_repDBNameLoaded = true;
				}

				return _repDBName;
			}
		}
		public Version CurrentDBTouchUpVersion
		{
			get
			{
				if (!_repTouchUpVersionLoaded)
				{
					_repTouchUpVersion = loadDBTouchUpVersion();
					_repTouchUpVersionLoaded = true;
				}

				return _repTouchUpVersion;
			}
		}
		public override Version Version
		{
			get
			{
				if (!_versionLoaded)
				{
					_version = loadVersion();
					_versionLoaded = true;
				}

				return _version;
			}
		}
		public object WSSVersionInfo
		{
			get
			{
				// The Replicator type and its WSSVersionInfo property are both found by name at
				// run time. Renaming either one leaves this null without any error. If the
				// assembly itself cannot be loaded, Assembly.Load throws to the caller.
				if (_wssVersionInfoObject == null && ReplicatorObject != null)
				{
					Type repType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
					if (repType != null)
					{
						PropertyInfo pi = repType.GetProperty("WSSVersionInfo");
						if (pi != null)
						{
							_wssVersionInfoObject = pi.GetValue(ReplicatorObject, null);
						}
					}
				}
				return _wssVersionInfoObject;
			}
		}
		#endregion
		#region Private Functions
		/// <summary>
		/// Every failure is swallowed and yields 0.0.0.0. This includes a missing procedure, a null
		/// scalar (new Version(null) throws) and a string that does not parse as a version.
		/// </summary>
		private Version loadDBHookVersion()
		{
			string strVersion;
			Version tempVersion = new Version("0.0.0.0");

			try
			{
				// beginDBOperation is called before Open and endDBOperation after Close in the
				// finally block, so the pair stays balanced even when Open or the query throws.
				beginDBOperation();

				this.Connection.Open();
				// The connection is switched to this.Name after opening, so the procedure resolves
				// in this content database whatever the connection's initial catalog is.
				this.Connection.ChangeDatabase(this.Name);

				strVersion = (string)SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorGetReplicatorVersion");

				tempVersion = new Version(strVersion);
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return tempVersion;
		}
		/// <summary>
		/// Returns string.Empty on any exception. A null scalar casts to null, so the result can
		/// also be null.
		/// </summary>
		private string loadDBName()
		{
			string dbName = string.Empty;

			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				dbName = (string)SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorGetReplicatorDBName");
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return dbName;
		}
		private Version loadDBTouchUpVersion()
		{
			string strVersion;
			Version tempVersion = new Version("0.0.0.0");

			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				strVersion = (string)SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorGetReplicatorTouchUpVersion");

				tempVersion = new Version(strVersion);
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return tempVersion;
		}
		private Version loadDBHookVersionPP()
		{
			string strVersion;
			Version tempVersion = new Version("0.0.0.0");

			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				strVersion = (string)SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "proc_LorvevexPresentationPublisherGetPPVersion");

				tempVersion = new Version(strVersion);
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return tempVersion;
		}
		private Version loadVersion()
		{
			string strVersion;
			Version tempVersion = new Version("0.0.0.0");

			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				strVersion = (string)SqlHelper.ExecuteScalar(this.Connection, CommandType.Text, "SELECT Version FROM SystemVersion");

				tempVersion = new Version(strVersion);
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return tempVersion;
		}
		#endregion
		#region Database Operations

		/// <summary>
		/// Wrapper for the 'filter site to site replication' extenddb sproc
		/// </summary>
		/// <param name="ReplicatorDBName"></param>
		/// <param name="Force"></param>
		public virtual void ExtendDB(string ReplicatorDBName, bool Force)
		{
		}

		/// <summary>
		/// Wrapper for the 'filter site to site replication' unextenddb sproc
		/// </summary>
		public virtual void UnextendDB()
		{
		}

		/// <summary>
		/// returns true if the database contains the category join table
		/// </summary>
		protected bool IsPortal
		{
			get
			{
				// The count is non-zero only when dbo.catjoint exists as a user table.
				string query = "select count(*) from dbo.sysobjects where (id = object_id(N'[dbo].[catjoint]') and OBJECTPROPERTY(id, N'IsTable') = 1)";
				return evaluateSQL(query);
			}
		}

		/// <summary>
		/// Checks to see if a file is ghosted
		/// </summary>
		/// <param name="File">The file to check</param>
		/// <returns></returns>
		public bool IsFileGhosted(SPFile File)
		{
			bool retVal = false;

			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				// Example: ServerRelativeUrl "/sites/a/Docs/x.doc" with Name "x.doc" gives
				// "/sites/a/Docs", which the next step turns into "sites/a/Docs".
				string DirName = File.ServerRelativeUrl.Replace("/" + File.Name, "");

				//Some DirName URLs begin with an '/' character.
				if (DirName.StartsWith("/"))
				{
					DirName = DirName.Remove(0, 1);
				}

				object returnVal = SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure,
					"proc_LorvevexReplicatorIsFileGhosted",
					new SqlParameter("@SiteID", File.ParentFolder.ParentWeb.Site.ID),
					new SqlParameter("@DirName", DirName),
					new SqlParameter("@LeafName", File.Name));

				// A null result converts to false, and any exception also leaves false, so false
				// covers both "not ghosted" and "could not check".
				retVal = Convert.ToBoolean(returnVal);
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return retVal;
		}

		/// <summary>
		/// Checks to see if a field has been ghosted
		/// </summary>
		/// <param name="Field">The field to check</param>
		/// <returns></returns>
		public bool IsFieldGhosted(SPField Field, SPSite Site)
		{
			bool retVal = false;

			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				object returnVal = SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure,
					"proc_LorvevexReplicatorIsFieldGhosted",
					new SqlParameter("@SiteID", Site.ID),
					new SqlParameter("@ID", Field.Id));
				retVal = Convert.ToBoolean(returnVal);
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return retVal;
		}

		/// <summary>
		/// Checks to see if a content type has been ghosted
		/// </summary>
		/// <param name="ContentType">The content type to check</param>
		/// <returns>Whether or not the specified content type has been ghosted</returns>
		public bool IsContentTypeGhosted(SPContentType ContentType, SPSite Site)
		{
			bool retVal = false;

			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				// Content type IDs are hexadecimal strings rather than GUIDs, so the ID is sent as
				// text.
				object returnVal = SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure,
					"proc_LorvevexReplicatorIsContentTypeGhosted",
					new SqlParameter("@SiteID", Site.ID),
					new SqlParameter("@ID", ContentType.Id.ToString()));
				retVal = Convert.ToBoolean(returnVal);
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return retVal;
		}

		/// <summary>
		/// Gets the next available id to use for a given list on the destination
		/// </summary>
		/// <param name="list">Destination list.</param>
		/// <returns>An <see cref="int"/> that is the next avaliable id.</returns>
		public int GetNextAvailableId(ReplicatorListEntity list)
		{
			int NextId = -1;

			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				SqlCommand cmd = this.Connection.CreateCommand();
				// WSS 3.0 keeps the counter in AllLists.tp_NextAvailableId. Every other version
				// reads AllListsAux.NextAvailableId.
				if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
				{
					cmd.CommandText = "SELECT NextAvailableId FROM AllListsAux where ListID=@ListID";
				}
				else
				{
					cmd.CommandText = "SELECT tp_NextAvailableId FROM AllLists where tp_ID=@ListID";
				}
				cmd.Parameters.AddWithValue("@ListID", list.EntityId);
				// A missing row returns null, and the unboxing cast throws. The catch then leaves
				// -1, so -1 means "no row" as well as "error".
				NextId = (int)cmd.ExecuteScalar();
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return NextId;
		}

		/// <summary>
		/// Updates a file that is ghosted with the specified names and dates.
		/// </summary>
		/// <param name="Web">Folder that contains the file.</param>
		/// <param name="OldDirName">The old folder path for the file.</param>
		/// <param name="OldLeafName">The old filename.</param>
		/// <param name="NewDirName">The new folder path for the file.</param>
		/// <param name="NewLeafName">The new filename.</param>
		/// <param name="CreatedDate">The created date.</param>
		/// <param name="ModifiedDate">The modified date.</param>
		public void UpdateFile(SPWeb Web, string OldDirName, string OldLeafName, string NewDirName, string NewLeafName,
			DateTime CreatedDate, DateTime ModifiedDate)
		{
			// Unlike the read methods, this does not open, switch or close the connection itself.
			beginDBOperation();
			try
			{
				bool bRetryNeeded = false;
				try
				{
					SqlHelper.ExecuteNonQuery(this.Connection, "proc_LorvevexReplicatorUpdateFile",
						new SqlParameter("@SiteID", Web.Site.ID),
						new SqlParameter("@WebID", Web.ID),
						new SqlParameter("@OldDirName", OldDirName),
						new SqlParameter("@OldLeafName", OldLeafName),
						new SqlParameter("@NewDirName", NewDirName),
						new SqlParameter("@NewLeafName", NewLeafName),
						new SqlParameter("@CreatedDate", CreatedDate),
						new SqlParameter("@ModifiedDate", ModifiedDate));
				}
				catch (InvalidOperationException) { }
				catch (SqlException err)
				{
					// Error 1205 is SQL Server's deadlock-victim error. If it appears anywhere in
					// the error collection, the call is retried.
					foreach (SqlError innerErr in err.Errors)
					{
						if (innerErr.Number == 1205)
						{
							bRetryNeeded = true;
						}
					}
				}
				// The call is retried only once, and if the retry fails its exception reaches the
				// caller. Other SqlExceptions and InvalidOperationException are swallowed without
				// a retry.
				if (bRetryNeeded)
				{
					SqlHelper.ExecuteNonQuery(this.Connection, "proc_LorvevexReplicatorUpdateFile",
						new SqlParameter("@SiteID", Web.Site.ID),
						new SqlParameter("@WebID", Web.ID),
						new SqlParameter("@OldDirName", OldDirName),
						new SqlParameter("@OldLeafName", OldLeafName),
						new SqlParameter("@NewDirName", NewDirName),
						new SqlParameter("@NewLeafName", NewLeafName),
						new SqlParameter("@CreatedDate", CreatedDate),
						new SqlParameter("@ModifiedDate", ModifiedDate));
				}
			}
			finally
			{
				endDBOperation();
			}
		}

		/// <summary>
		/// Returns the author and editor of the survey.
		/// </summary>
		/// <param name="newListItem">List item.</param>
		/// <param name="authorID">Author id.</param>
		/// <param name="editorID">Editor id.</param>
		/// <returns></returns>
		public void GetSurveyAuthorEditor(SPListItemVersion newListItem, out int AuthorId, out int EditorId)
		{
			//SUR-9: Set Author and Editor for inserted records.
			AuthorId = -1;
			EditorId = -1;

			try
			{
				// Both outputs are seeded with -1 and keep it whenever the procedure does not
				// supply a usable value.
				SqlParameter authorIDParam = new SqlParameter("@AuthorId", AuthorId);
				authorIDParam.Direction = ParameterDirection.Output;

				SqlParameter editorIDParam = new SqlParameter("@EditorId", EditorId);
				editorIDParam.Direction = ParameterDirection.Output;

				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorGetAuthorForSurvey",
					new SqlParameter("@SiteId", newListItem.ListItem.ParentList.ParentWeb.Site.ID),
					new SqlParameter("@ListId", newListItem.ListItem.ParentList.ID),
					new SqlParameter("@ListItemId", newListItem.ListItem.ID),
					authorIDParam,
					editorIDParam);

				// Each output is unboxed separately, so a DBNull author still lets the editor be
				// read, and the reverse.
				try
				{
					AuthorId = (int)authorIDParam.Value;
				}
				catch { }

				try
				{
					EditorId = (int)editorIDParam.Value;
				}
				catch { }
			}
			catch (InvalidOperationException) { }
			catch (SqlException err)
			{
				// The warning is logged only when LogExceptions is set, but the exception is
				// always rethrown. An InvalidOperationException instead leaves both ids at -1.
				if (LogExceptions)
					ReplicatorException.LogWarningException(err);
				throw;
			}
		}

		/// <summary>
		/// Updates the list item with the specified created date and modified date.
		/// </summary>
		/// <param name="Item">The list item to update.</param>
		/// <param name="CreatedDate">The created date.</param>
		/// <param name="ModifiedDate">The modified date.</param>
		public void UpdateListItem(SPListItem Item, int VersionId, DateTime CreatedDate, DateTime ModifiedDate, DateTime ModifiedFileDate, int Editor)
		{
			// DateTime.MinValue means "not supplied". The file modified date then falls back to
			// the item modified date.
			if (ModifiedFileDate == DateTime.MinValue)
			{
				ModifiedFileDate = ModifiedDate;
			}
			beginDBOperation();
			try
			{
				bool bRetryNeeded = false;
				try
				{
					SqlHelper.ExecuteNonQuery(this.Connection, "proc_LorvevexReplicatorUpdateListItem",
						new SqlParameter("@ListItemID", Item.ID),
						new SqlParameter("@ListID", Item.ParentList.ID),
						new SqlParameter("@CreatedDate", CreatedDate),
						new SqlParameter("@ModifiedDate", ModifiedDate),
						new SqlParameter("@ModifiedFileDate", ModifiedFileDate),
						new SqlParameter("@Editor", Editor),
						new SqlParameter("@Version", VersionId));
				}
				catch (InvalidOperationException) { }
				catch (SqlException err)
				{
					foreach (SqlError innerErr in err.Errors)
					{
						if (innerErr.Number == 1205)
						{
							bRetryNeeded = true;
						}
					}
				}
				if (bRetryNeeded)
				{
					SqlHelper.ExecuteNonQuery(this.Connection, "proc_LorvevexReplicatorUpdateListItem",
						new SqlParameter("@ListItemID", Item.ID),
						new SqlParameter("@ListID", Item.ParentList.ID),
						new SqlParameter("@CreatedDate", CreatedDate),
						new SqlParameter("@ModifiedDate", ModifiedDate),
						new SqlParameter("@ModifiedFileDate", ModifiedFileDate),
						new SqlParameter("@Editor", Editor),
						new SqlParameter("@Version", Item.Versions[0].VersionId));
				}
			}
			finally
			{
				endDBOperation();
			}
		}

		/// <summary>
		/// Gets the GUID for a specific Recycle Bin item by its URL and ItemID
		/// </summary>
		/// <param name="ItemPath">The Path of the Recycle Bin item.</param>
		/// <param name="ItemID">The ItemID of the Recycle Bin item</param>
		/// <returns></returns>
		public Guid GetRecycleBinItemGUID(string ItemPath, int ItemID)
		{
			Guid recycleBinItemGUID = Guid.Empty;
			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				// The nullable cast lets a null result (no matching item) become Guid.Empty
				// instead of throwing.
				recycleBinItemGUID = (Guid?)SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorFindRecycledItemId",
					new SqlParameter("@DirName", ItemPath),
					new SqlParameter("@DocLibRowId", ItemID)) ?? Guid.Empty;
			}
			catch (InvalidOperationException) { }
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return recycleBinItemGUID;
		}

		/// <summary>
		/// Checks the recycle bin to see if the specified list and list item ID exist.
		/// </summary>
		/// <param name="ListId"></param>
		/// <param name="ListItemId"></param>
		/// <returns>Boolean</returns>
		public bool CheckRecycleBinForItemId(Guid ListId, int ListItemId)
		{
			// The value is seeded with Int32.MinValue so that a swallowed
			// InvalidOperationException and a null result both end as false.
			object returnValue = Int32.MinValue;
			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				returnValue = SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "proc_LorvevexCheckRecycleBinForItemId",
					new SqlParameter("@ListId", ListId),
					new SqlParameter("@ListItemId", ListItemId));
			}
			catch (InvalidOperationException) { }
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			if (returnValue == null)
			{
				returnValue = Int32.MinValue;
			}

			// The scalar must be an int. Any other type throws InvalidCastException here, outside
			// the try.
			return (int)returnValue > 0;
		}

		/// <summary>
		/// Gets the GUID for a specific Recycle Bin item by its URL and its parent object ID
		/// </summary>
		/// <param name="ItemPath">The Path of the Recycle Bin item.</param>
		/// <param name="ItemID">The GUID of the Recycle Bin item's</param>
		/// <returns></returns>
		public Guid GetRecycleBinItemGUID(string ItemPath, Guid ParentListId, int ParentListItemID)
		{
			Guid recycleBinItemGUID = Guid.Empty;
			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				// This is a direct cast, so a null result throws NullReferenceException. Only
				// InvalidOperationException is caught, so that exception reaches the caller.
				recycleBinItemGUID = (Guid)SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorFindRecycledItemIdUsingParentIDs",
					new SqlParameter("@DirName", ItemPath),
					new SqlParameter("@ParentListID", "1:" + ParentListId.ToString()),  // Use 1:ParentListId to account for non SharePoint GUIDs
					new SqlParameter("@ParentListItemID", ParentListItemID));
			}
			catch (InvalidOperationException) { }
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return recycleBinItemGUID;
		}

		/// <summary>
		/// Gets the GUID for a specific Recycle Bin item by its URL and its parent object ID
		/// </summary>
		/// <param name="ItemPath">The Path of the Recycle Bin item.</param>
		/// <param name="ItemID">The GUID of the Recycle Bin item's</param>
		/// <returns></returns>
		public Guid GetRecycleBinItemByReplicatorKeys(string sqlWhere)
		{
			Guid RecycleBinItemGUID = Guid.Empty;
			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				RecycleBinItemGUID = (Guid)SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorFindRecycledItemIdByReplicatorKeys",
					new SqlParameter("@SQLWhere", sqlWhere));
			}
			catch (InvalidOperationException) { }
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return RecycleBinItemGUID;
		}

		/// <summary>
		/// Gets the GUID for a specific Recycle Bin item by its tp_DocId
		/// </summary>
		/// <param name="ItemPath">The tp_DocId of the Recycle Bin item.</param>
		/// <returns></returns>
		public Guid GetRecycleBinItemByUniqueId(Guid ListId, Guid ItemUniqueId)
		{
			Guid recycleBinItemGUID = Guid.Empty;
			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				recycleBinItemGUID = (Guid)SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorFindRecycledItemIdByUniqueId",
					new SqlParameter("@ListId", ListId),
					new SqlParameter("@tp_DocId", ItemUniqueId));
			}
			catch (InvalidOperationException) { }
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return recycleBinItemGUID;
		}

		/// <summary>
		/// Deletes the database with the given name, on the given server.
		/// </summary>
		/// <param name="CatchExceptions"><see langword="true"/> if exceptions should be caught.</param>
		public override void DeleteDatabase(bool CatchExceptions)
		{
			// A content database is never dropped. With CatchExceptions true this is a no-op.
			// Otherwise it always throws.
			if (!CatchExceptions)
				throw new ReplicatorException(ResourceText.GetString("CANT_DEL_THIS_TYPE_OF_DB", Name));
		}

		/// <summary>
		/// Retrieves the real database column name for a given list where the column on the sharepoint
		/// object model returns a converted name due to special characters.
		/// </summary>
		/// <param name="List">The list that contains the column to be retrieved.</param>
		/// <param name="Column">The column name to retrieve.</param>
		/// <returns></returns>
		private string getColumn(ReplicatorListEntity List, ListColumns Column, out int RowOrdinal)
		{
			// RowOrdinal stays 0 when the field schema has no RowOrdinal attribute.
			RowOrdinal = 0;
			SPList splist = List.GetSPList();

			try
			{
				SPField field = splist.Fields.GetFieldByInternalName(Column.ToString());

				string title = String.Empty;

				title = field.Title;
				string schemaXml = field.SchemaXml;

				XmlDocument xml = new XmlDocument();
				// With a null resolver, LoadXml does not fetch external DTDs or entities
				// referenced by the field schema XML.
				xml.XmlResolver = null;
				xml.LoadXml(schemaXml);

				if (xml.DocumentElement.Attributes.GetNamedItem("RowOrdinal") != null)
				{
					RowOrdinal = Convert.ToInt32(xml.DocumentElement.Attributes.GetNamedItem("RowOrdinal").Value);
				}

				// A missing field or a missing ColName attribute throws, and the method returns ""
				// instead.
				return xml.DocumentElement.Attributes.GetNamedItem("ColName").Value;

			}
			catch { }

			return "";
		}

		/// <summary>
		/// Gets the a list of items that match the report criteria.
		/// </summary>
		/// <param name="List">The list to report on.</param>
		/// <param name="ListReport">Contains the output of the query.</param>
		/// <param name="ListRelativeUrl">The list relative url.</param>
		/// <param name="ReportOnlySpecifiedFolderFilter">A flag indicating if the report should only cover the site's root folder.</param>
		public void GetReportItems(ReplicatorListEntity List, Guid ReplicationObjectID, ListReportDS ListReport, string ListRelativeUrl, bool ReportOnlySpecifiedFolderFilter)
		{
			beginDBOperation();

			string itemTitleCol = string.Empty;
			int itemTitleRO = 0;

			int repObjIDColRO = 0;
			int parentIDColRO = 0;

			SPList list = List.GetSPList();

			// Links lists show the URL column as their title, so it is reported in place of Title.
			if (list.BaseTemplate == SPListTemplateType.Links)
			{
				itemTitleCol = getColumn(List, ListColumns.URL, out itemTitleRO);
			}
			else
			{
				itemTitleCol = getColumn(List, ListColumns.Title, out itemTitleRO);
			}

			// getColumn returns "" for an absent column, and the empty name is passed to the
			// procedure as is.
			string repObjectIDCol = getColumn(List, ListColumns.ParentReplicationObjectID, out repObjIDColRO);
			string parentListItemIDCol = getColumn(List, ListColumns.ParentListItemID, out parentIDColRO);

			try
			{
				//use a stored proc specific to DOCLIB if the list type is a document library
				string storedProc = string.Empty;
				if (list.BaseType == SPBaseType.DocumentLibrary)
				{
					storedProc = "proc_LorvevexReplicatorGetReportDocLibItems";
				}
				else
				{
					storedProc = "proc_LorvevexReplicatorGetReportItems";
				}

				// The rows land in the "ListItems" table of ListReport.
				SqlHelper.FillDataset(this.Connection, storedProc, ListReport,
					new string[] { "ListItems" },
					new SqlParameter("@ListID", List.EntityId),
					new SqlParameter("@ReplicationObjectID", ReplicationObjectID),
					new SqlParameter("@ListBaseType", list.BaseType),
					new SqlParameter("@ListTitle", List.Title),
					new SqlParameter("@ListRelativeURL", ListRelativeUrl),
					new SqlParameter("@OnlySpecifiedFolder", ReportOnlySpecifiedFolderFilter),
					new SqlParameter("@LocalModifiedTime", DateTime.Now),
					new SqlParameter("@ItemTitleColumn", itemTitleCol),
					new SqlParameter("@RepObjectColumn", repObjectIDCol),
					new SqlParameter("@ParentIDColumn", parentListItemIDCol));
			}
			catch (InvalidOperationException) { }
			finally
			{
				endDBOperation();
			}
		}

		/// <summary>
		/// Adds the specified item to the cloning suppression table. The
		/// cloning suppression table is used to insure that items are not
		/// accidentally spawned into destination lists when they are inserted
		/// into or updated on the source.
		/// </summary>
		/// <param name="WebId"></param>
		/// <param name="ListId"></param>
		/// <param name="ItemId"></param>
		public void AddIgnoreClone(Guid WebId, Guid ListId, int ItemId)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorAddIgnoreClone",
					new SqlParameter("@WebId", WebId),
					new SqlParameter("@ListId", ListId),
					new SqlParameter("@ListItemId", ItemId));
			}
			catch (InvalidOperationException) { }
			catch (SqlException err)
			{
				if (LogExceptions)
					ReplicatorException.LogWarningException(err);
				throw;
			}
		}

		/// <summary>
		/// Removes the specified item from the cloning suppression table. The
		/// cloning suppression table is used to insure that items are not
		/// accidentally spawned into destination lists when they are inserted
		/// into or updated on the source.
		/// </summary>
		/// <param name="WebId"></param>
		/// <param name="ListId"></param>
		/// <param name="ItemId"></param>
		public void RemoveIgnoreClone(Guid WebId, Guid ListId, int ItemId)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorDeleteIgnoreClone",
					new SqlParameter("@WebId", WebId),
					new SqlParameter("@ListId", ListId),
					new SqlParameter("@ListItemId", ItemId));
			}
			catch (InvalidOperationException) { }
			catch (SqlException err)
			{
				if (LogExceptions)
					ReplicatorException.LogWarningException(err);
				throw;
			}
		}

		/// <summary>
		/// Updates the list settings table storing the column that
		/// will be used to match list items back to their parent replicator object.
		/// </summary>
		/// <param name="ListId"></param>
		public void AddListSettings(ReplicatorListEntity List)
		{
			try
			{
				int repIDColRowOrdinal = 0;
				int parentIDColRowOrdinal = 0;
				int titleColRowOrdinal = 0;
				int title2ColRowOrdinal = 0;


				string repIDColName = getColumn(List, ListColumns.ParentReplicationObjectID, out repIDColRowOrdinal);
				string parentIDColName = getColumn(List, ListColumns.ParentListItemID, out parentIDColRowOrdinal);
				string titleColName = getColumn(List, ListColumns.Title, out titleColRowOrdinal);
				// There is never a second title column. It is sent as empty with ordinal 0.
				string title2ColName = string.Empty;

				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorAddListSettings",
					new SqlParameter("@ListId", List.EntityId),
					new SqlParameter("@RepObjectColumn", repIDColName),
					new SqlParameter("@RepObjectColumnRowOrdinal", repIDColRowOrdinal),
					new SqlParameter("@ParentIDColumn", parentIDColName),
					new SqlParameter("@ParentIDColumnRowOrdinal", parentIDColRowOrdinal),
					new SqlParameter("@TitleColumn", titleColName),
					new SqlParameter("@TitleColumnRowOrdinal", titleColRowOrdinal),
					new SqlParameter("@Title2Column", title2ColName),
					new SqlParameter("@Title2ColumnRowOrdinal", title2ColRowOrdinal)
					);
			}
			catch (InvalidOperationException) { }
			catch (SqlException err)
			{
				// Error 2812 is SQL Server's "could not find stored procedure". A content database
				// without the replicator procedure is skipped silently instead of being logged and
				// rethrown.
				if (err.Number == 2812)
					return;
				else
				{
					if (LogExceptions)
						ReplicatorException.LogWarningException(err);
					throw;
				}
			}
		}

		/// <summary>
		/// Updates the Created and Modified dates in the WorkflowAssociations table for a WF Association.
		/// </summary>
		/// <param name="Id"></param>
		/// <param name="Created"></param>
		/// <param name="Modified"></param>
		public void UpdateWorkflowAssociation(Guid Id, DateTime Created, DateTime Modified)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorUpdateWFAssociation",
					new SqlParameter("@Id", Id),
					new SqlParameter("@Created", Created),
					new SqlParameter("@Modified", Modified));
			}
			catch (InvalidOperationException) { }
			catch (SqlException err)
			{
				if (LogExceptions)
					ReplicatorException.LogWarningException(err);
				throw;
			}
		}

		/// <summary>
		/// Updates the cache table where SharePoint (content database level) stores the cached
		/// values for event receivers.  This affects the workflow.
		/// </summary>
		/// <param name="TaskListId"></param>
		/// <param name="ItemId"></param>
		/// <param name="ItemName"></param>
		/// <param name="ItemFullUrl"></param>
		public void UpdateEventCache(Guid TaskListId, int ItemId, string ItemName, string ItemFullUrl)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorUpdateEventCache",
					new SqlParameter("@tasklistid", TaskListId),
					new SqlParameter("@itemid", ItemId),
					new SqlParameter("@itemname", ItemName),
					new SqlParameter("@itemfullurl", ItemFullUrl));
			}
			catch (InvalidOperationException) { }
			catch (SqlException err)
			{
				if (LogExceptions)
					ReplicatorException.LogWarningException(err);
				throw;
			}
		}

		/// <summary>
		/// Updates the workflow history items with the changes in the list item.
		/// </summary>
		public void UpdateWorkflowHistory(Guid HistoryListId, Guid WorkFlowInstanceId, int ItemId, DateTime CreatedDate, string UserNameSource, string UserNameDest, int UserId, bool UpdateWorkflow)
		{
			try
			{
				int retVal = SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorUpdateWorkflowHistory",
					new SqlParameter("@HistoryListId", HistoryListId),
					new SqlParameter("@WorkflowInstanceId", WorkFlowInstanceId),
					new SqlParameter("@ItemId", ItemId),
					new SqlParameter("@CreatedDate", CreatedDate),
					new SqlParameter("@UserNameSource", UserNameSource),
					new SqlParameter("@UserNameDest", UserNameDest),
					new SqlParameter("@UserId", UserId),
					new SqlParameter("@UpdateWorkflow", UpdateWorkflow));
			}
			catch (InvalidOperationException) { }
			catch (SqlException err)
			{
				if (LogExceptions)
					ReplicatorException.LogWarningException(err);
				throw;
			}
		}

		/// <summary>
		/// Updates the specified field to 'True' in bulk
		/// </summary>
		/// <param name="query">The query to execute</param>
		public void UpdateWorkflowHistoryFlag(string query)
		{
			try
			{
				// The SQL text runs exactly as given, so the caller owns its content.
				int retVal = SqlHelper.ExecuteNonQuery(this.Connection, CommandType.Text, query);
			}
			catch (InvalidOperationException) { }
			catch (SqlException err)
			{
				if (LogExceptions)
					ReplicatorException.LogWarningException(err);
				throw;
			}
		}

		/// <summary>
		/// Gets the ID to find a previous workflow instance.
		/// </summary>
		/// <param name="Query">The query to grab the ID.</param>
		/// <returns>The ID to find the previous instance.</returns>
		public Guid GetPreviousWorkflowVersionId(string Query)
		{
			Guid itemId = Guid.Empty;
			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				object returnVal = SqlHelper.ExecuteScalar(this.Connection, CommandType.Text, Query);

				// A query with no rows returns null, not DBNull. null.ToString() then throws, and
				// the catch leaves Guid.Empty. Text that is not a GUID also ends as Guid.Empty.
				if (returnVal != DBNull.Value)
				{
					itemId = new Guid(returnVal.ToString());
				}

				return itemId;
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return itemId;
		}

		/// <summary>
		/// Gets the created date for the Item ID of a Workflow History List.
		/// </summary>
		/// <param name="Query">The query to grab the created date.</param>
		/// <returns>The created date.</returns>
		public DateTime GetWorkflowHistoryCreateDate(string Query)
		{
			// DateTime.Now is the fallback when the query fails or returns DBNull.
			DateTime createdDate = DateTime.Now;
			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				object returnVal = SqlHelper.ExecuteScalar(this.Connection, CommandType.Text, Query);

				// A query with no rows returns null, not DBNull. Convert.ToDateTime(null) yields
				// DateTime.MinValue, not the DateTime.Now default.
				if (returnVal != DBNull.Value)
				{
					createdDate = Convert.ToDateTime(returnVal);
				}
				return createdDate;
			}
			catch
			{
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return createdDate;
		}

		/// <summary>
		/// Grabs the ID of an item based on the incoming SQL
		/// </summary>
		/// <param name="Query">The query to execute.</param>
		/// <returns>The item ID.</returns>
		public int GetWorkflowApproverId(string Query)
		{
			int itemId = -1;
			// There is no catch block, so the connection is still closed and the operation ended
			// before any exception leaves.
			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				object returnVal = SqlHelper.ExecuteScalar(this.Connection, CommandType.Text, Query);

				// Only null is mapped to -1. A DBNull result makes Convert.ToInt32 throw, and
				// nothing is caught here, so the exception reaches the caller after the connection
				// is closed.
				if (returnVal != null)
				{
					itemId = Convert.ToInt32(returnVal);
				}

				return itemId;
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}
		}

		/// <summary>
		/// Returns the SQL similar to the GetWorkflowHistoryVersionId that
		/// gets workflow data
		/// </summary>
		/// <param name="Query"></param>
		/// <returns></returns>
		public string GetWorkflowData(string Query)
		{
			string sqlResult = string.Empty;
			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);
				object returnVal = SqlHelper.ExecuteScalar(this.Connection, CommandType.Text, Query);
				// Convert.ToString(DBNull.Value) gives an empty string, so both no row and a NULL
				// value return "".
				if (returnVal != null)
				{
					sqlResult = Convert.ToString(returnVal);
				}

				return sqlResult;
			}
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}
		}

		/// <summary>
		/// Gets the parent list item for a workflow.
		/// </summary>
		/// <param name="WorkflowInstanceId">Workflow Instance id.</param>
		/// <returns>The parent item for the workflow.</returns>
		public string GetWorkflowParentListItem(Guid WorkflowInstanceId)
		{
			string itemId = string.Empty;
			try
			{
				beginDBOperation();

				this.Connection.Open();
				this.Connection.ChangeDatabase(this.Name);

				// Unlike the default, a missing row returns null rather than string.Empty.
				itemId = (string)SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "proc_LorvevexReplicatorGetWorkflowParentListItem",
					new SqlParameter("@WorkflowInstanceId", WorkflowInstanceId));
			}
			catch (InvalidOperationException) { }
			finally
			{
				this.Connection.Close();
				endDBOperation();
			}

			return itemId;
		}

		/// <summary>
		/// Performs same operation as <c>AddIgnoreClone(Guid WebId, Guid ListId, int ItemId)</c>
		/// </summary>
		/// <param name="ListItem"></param>
		/// <param name="ParentList"></param>
		public void AddIgnoreClone(Brabefen.Replicator.Entities.ReplicatorListItemEntity ListItem, Brabefen.Replicator.Entities.ReplicatorListEntity ParentList)
		{
			// The web id is taken from the list's parent entity.
			AddIgnoreClone(ParentList.ParentEntity.EntityId, ParentList.EntityId, ListItem.Id);
		}

		/// <summary>
		/// Performs same operation as <c>RemoveIgnoreClone(Guid WebId, Guid ListId, int ItemId)</c>
		/// </summary>
		/// <param name="ListItem"></param>
		/// <param name="ParentList"></param>
		public void RemoveIgnoreClone(Brabefen.Replicator.Entities.ReplicatorListItemEntity ListItem, Brabefen.Replicator.Entities.ReplicatorListEntity ParentList)
		{
			RemoveIgnoreClone(ParentList.ParentEntity.EntityId, ParentList.EntityId, ListItem.Id);
		}

		/// <summary>
		/// Performs same operation as <c>UpdateListItem(SPListItem Item, int VersionId, DateTime CreatedDate, DateTime ModifiedDate, DateTime ModifiedFileDate, int Editor) </c> except it uses the appropriate typecasting method to set out type variables
		/// </summary>
		/// <param name="ListItemEntity"></param>
		/// <param name="VersionId"></param>
		/// <param name="CreatedDate"></param>
		/// <param name="ModifiedDate"></param>
		/// <param name="ModifiedFileDate"></param>
		/// <param name="Editor"></param>
		public void UpdateListItem(Brabefen.Replicator.Entities.ReplicatorListItemEntity ListItemEntity, int VersionId, DateTime CreatedDate, DateTime ModifiedDate, DateTime ModifiedFileDate, int Editor)
		{
			// Does nothing when the entity has no backing SPListItem.
			if (ListItemEntity.GetSPListItem() != null)
				UpdateListItem(ListItemEntity.GetSPListItem(), VersionId, CreatedDate, ModifiedDate, ModifiedFileDate, Editor);
		}

		/// <summary>
		/// Updates a ReplicatorListItem checkout info
		/// </summary>
		/// <param name="ListItemEntity"></param>
		/// <param name="CheckOutUser"></param>
		/// <param name="NewCheckoutDate"></param>
		public virtual void UpdateCheckOut(Brabefen.Replicator.Entities.ReplicatorListItemEntity ListItemEntity, Brabefen.Replicator.Entities.ReplicatorUserEntity CheckOutUser, DateTime NewCheckoutDate)
		{
		}

		/// <summary>
		/// Updates a ReplicatorListItem checkout info
		/// </summary>
		/// <param name="ListItemEntity"></param>
		/// <param name="CheckOutUser"></param>
		/// <param name="NewCheckoutDate"></param>
		public virtual void UpdateCheckOut(Brabefen.Replicator.Entities.ReplicatorWebEntity ParentWeb, Brabefen.Replicator.Entities.ReplicatorListItemEntity ListItemEntity, DateTime CheckOutDate, DateTime NewCheckoutDate, Brabefen.Replicator.Entities.ReplicatorUserEntity OldUser, Brabefen.Replicator.Entities.ReplicatorUserEntity NewUser)
		{
		}

		/// <summary>
		///  Performs same operation as <c> GetSurveyAuthorEditor(SPListItemVersion newListItem, out int authorID, out int editorID)</c>, except typecast for listitemversion is done appropriately
		/// </summary>
		/// <param name="NewListItem"></param>
		/// <param name="AuthorId"></param>
		/// <param name="EditorId"></param>
		public void GetSurveyAuthorEditor(Brabefen.Replicator.Entities.ReplicatorListItemEntity NewListItem, out int AuthorId, out int EditorId)
		{
			SPListItemVersion newListItem = NewListItem.GetSPListItemVersion();
			GetSurveyAuthorEditor(newListItem, out AuthorId, out EditorId);
		}

		/// <summary>
		/// Performs same operation as <c>UpdateEventCache(Guid TaskListId, int ItemId, string ItemName, string ItemFullUrl)</c>, except it operates on ReplicatorListItemEntity
		/// </summary>
		/// <param name="WorkflowListItem"></param>
		public void UpdateContentDatabaseEventCache(ReplicatorSiteEntity Site, ReplicatorListItemEntity WorkflowListItem, Guid WorkflowInstanceId)
		{
			SPWorkflowTaskCollection taskCollection = null;
			try
			{
				// A null site or list item surfaces as NullReferenceException and is reported as a
				// ReplicatorException instead.
				taskCollection = Site.GetSPSite().WorkflowManager.GetWorkflowTasks(WorkflowListItem.GetSPListItem(), WorkflowInstanceId);
			}
			catch (System.NullReferenceException)
			{
				throw new ReplicatorException(ResourceText.GetString("WORKFLOW_UNABLE_TO_ACCESS_TASK_COLLECTION"));
			}

			if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("ListItemWorkflowInstance::StartWorkflow", "Got task collection."); }

			if (taskCollection != null)
			{
				foreach (SPWorkflowTask task in taskCollection)
				{
					//if sql server it bypasses OM hence no event receivers fire for sql databases
					UpdateEventCache(task.ParentList.ID, task.ID, task.Name, task.Url);
				}
			}
		}

		/// <summary>
		/// The base implementation returns null. A derived type supplies the web part.
		/// </summary>
		public virtual ISPWebPart SharePointWebPart
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Gets the guid of the recycle bin item
		/// </summary>
		/// <param name="ParentListEntity"></param>
		/// <returns></returns>
		public virtual Guid GetRecycleBinItemGuid(Brabefen.Replicator.Entities.ReplicatorListItemEntity ListItemEntity, Brabefen.Replicator.Entities.ReplicatorListEntity ParentListEntity)
		{
			// The base implementation always returns Guid.Empty.
			return Guid.Empty;
		}

		/// <summary>
		/// Performs the same operation as <c>public void UpdateFile(SPWeb Web, string OldDirName, string OldLeafName, string NewDirName, string NewLeafName, DateTime CreatedDate, DateTime ModifiedDate)</c>. Though this operates on ReplicatorListItemEntity, and performs typecast on spFile appropriately
		/// </summary>
		/// <param name="FileEntity"></param>
		public void UpdateFile(Brabefen.Replicator.Entities.ReplicatorListItemEntity FileEntity, Brabefen.Replicator.Entities.ReplicatorListItemEntity OldFileEntity, Brabefen.Replicator.Entities.ReplicatorListItemEntity NewFileEntity)
		{
			// PlatformEntity must be an SPFile, or this cast throws InvalidCastException.
			SPFile File = (SPFile)FileEntity.PlatformEntity;

			string siteRelativeUrl = File.ParentFolder.ParentWeb.ServerRelativeUrl;

			// The leading slash is dropped, so web "/sites/a" becomes "sites/a" and the root web
			// "/" becomes "".
			if (siteRelativeUrl.StartsWith("/"))
				siteRelativeUrl = siteRelativeUrl.Substring(1, siteRelativeUrl.Length - 1);

			string DirName = siteRelativeUrl;
			string NewDirName = siteRelativeUrl;

			// A slash is added only between non-empty parts. Example: "sites/a" with folder
			// "Docs/Sub" gives "sites/a/Docs/Sub", and "" with "Docs" gives "Docs".
			if (OldFileEntity.FolderPath.Length > 0)
			{
				if (DirName.Length > 0)
					DirName += "/";
				DirName += OldFileEntity.FolderPath;
			}

			if (NewFileEntity.FolderPath.Length > 0)
			{
				if (NewDirName.Length > 0)
					NewDirName += "/";
				NewDirName += NewFileEntity.FolderPath;
			}

			UpdateFile(File.ParentFolder.ParentWeb, DirName, OldFileEntity.EntityName, NewDirName, NewFileEntity.EntityName,
				NewFileEntity.Created, NewFileEntity.Modified);

		}
		#region Private Helper Classes
		/// <summary>
		/// The member names are passed through ToString() as SharePoint field internal names in
		/// getColumn, so renaming a value changes which field is looked up.
		/// </summary>
		protected enum ListColumns
		{
			Modified,
			Title,
			URL,
			ParentReplicationObjectID,
			ParentListItemID
		}
		#endregion
		#endregion
	}
}
