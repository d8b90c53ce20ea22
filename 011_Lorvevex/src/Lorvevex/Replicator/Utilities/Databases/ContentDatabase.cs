using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Collections;
using Microsoft.ApplicationBlocks.Data;
using System.Reflection;
using Microsoft.SharePoint;
using System.Data;
using System.Xml;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Lorvevex.Common;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Brabefen.Entities.SOM.LookAndFeel;
using Microsoft.SharePoint.WebPartPages;

namespace Lorvevex.Replicator.Utilities.Databases
{
    /// <summary>
    /// Summary description for ContentDatabase.
    /// </summary>
    public class ContentDatabase : SharePointDatabase
    {
        /// <summary>
        /// Filled from the SharePoint content database's own connection string in both
        /// constructors. ConnectionString returns this value unchanged.
        /// </summary>
        private string _connectionString = string.Empty;
        #region Private Members

        // this version number will be used to determine whether or not to run the content database hook. if the version here is 
        // greater than the version stored in the extended database (or the extended database doesn't exist), the hooks will run.
        private const string DBHOOKVERSION = "7.4.1.0";
        // List Item Id Field Name
        internal const string LISTITEMIDFIELDNAME = "ParentListItemID"; // Do not change this name.

        /// <summary>
        /// Kept so ExtendDB can check NeedsUpgrade and SharePointWebPart can read the database name
        /// and server.
        /// </summary>
        private SPContentDatabase _spContentDB;

        #endregion

        #region Public Constructors
        /// <summary>
        /// Constructor for ContentDatabaseObject
        /// </summary>
        /// <param name="ContentDatabase">SharePoint Content Database</param>
        /// <param name="EnableConnectionPooling">Enable the connection pooling</param>
        public ContentDatabase(SPContentDatabase ContentDatabase, bool EnableConnectionPooling)
            : base(ContentDatabase.Name, ContentDatabase.Server, EnableConnectionPooling)
        {
            // A null ContentDatabase fails in the base constructor call, before this body runs.
            _connectionString = ContentDatabase.DatabaseConnectionString;
            _spContentDB = ContentDatabase;
        }
        /// <summary>
        /// Constructor for ContentDatabaseObject
        /// </summary>
        /// <param name="ContentDatabase">SharePoint Content Database</param>
        /// <param name="EnableConnectionPooling">Enable the connection pooling</param>
        /// <param name="CommandTimeOut">Database command timeout</param>
        public ContentDatabase(SPContentDatabase ContentDatabase, bool EnableConnectionPooling, int CommandTimeOut)
            : base(ContentDatabase.Name, ContentDatabase.Server, EnableConnectionPooling, CommandTimeOut)
        {
            _connectionString = ContentDatabase.DatabaseConnectionString;
            _spContentDB = ContentDatabase;
        }
        #endregion

        #region Public Members
        #region Public Properties
        /// <summary>
        /// Returns the Lorvevex Replicator database version.
        /// </summary>
        public System.Version DBHookVersion
        {
            // A new Version is parsed on every read. ExtendDB compares it with
            // CurrentDBHookVersion through Version's value equality, so the separate instances do
            // not matter.
            get { return new System.Version(DBHOOKVERSION); }
        }

        public SPContentDatabase SPContentDB
        {
            get { return _spContentDB; }
        }

        /// <summary>
        /// Returns the version number of the extended touch up (which runs when the database is unextended before upgrading, when there were multiple versions)
        /// </summary>
        public System.Version DBTouchUpVersion
        {
            // Parsed from DBTOUCHUPVERSION on every read and compared by value with
            // CurrentDBTouchUpVersion in ExtendDB.
            get { return new System.Version(DBTOUCHUPVERSION); }
        }

        // this version number will be used to determine whether or not to run the touch up hooks.  When a completely new replicator touch up is needed
        // we will update this version number.  if in doubt as to whether a dbtouchup is necessary, increse the version number.  when this hook is run
        // the previous version will first be removed and then the new ones added.  

        // Warning: the content databse version check is done during the SharePoint database upgrade. its possible that if you change this reference it 
        // could throw off the SharePoint database upgrade.  preferably, if when you change the version number and release a new database and previous versions 
        // of replicator were not compatible.  You should remove the extended dbs from all sites first through a different method. 
        private const string DBTOUCHUPVERSION = "7.4.1.0";

        /// <summary>
        /// The database connection string.
        /// </summary>
        public override string ConnectionString
        {
            get
            {
                return this._connectionString;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// This method changes the current content database allow it to work with the replicator. 
        /// It will first check to see if it has the version currently installed. 
        /// </summary>
        /// <exception cref="ReplicatorException">content version database not supported or database birthday set to recently</exception>
        /// <param name="ReplicatorDBName"></param>
        /// <param name="Force"></param>
        public override void ExtendDB(string ReplicatorDBName, bool Force)
        {
            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("ContentDatabase::ExtendDB", "Start");

            bool fExtendDB = true;

            // Checks run in this order: supported version, pending SharePoint upgrade, license,
            // main hooks, then touch up. The first two throw before any SQL is executed.
            SupportedWSSVersion wssVersionInfo = (SupportedWSSVersion)WSSVersionInfo;

            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("ContentDatabase::ExtendDB", "Replicator.WSSVersionInfo.Supported:" + wssVersionInfo.Supported.ToString());

            if (!wssVersionInfo.Supported)
                throw (new ReplicatorException("Unable to extend content database, unsupported version of SharePoint found. '" + wssVersionInfo.Version + "'"));

            if (_spContentDB.NeedsUpgrade)
                throw new ReplicatorException("Unable to extend content database, SharePoint database needs upgrade. " + _spContentDB.Name);

            Hashtable htReplacements = new Hashtable();

            // The same replacement table feeds the extend and touch-up scripts. The unextend
            // scripts are loaded without replacements.
            htReplacements["REPLICATORDBNAME"] = ReplicatorDBName;


            if (fExtendDB)
            {
                // get the executing assembly, and replicator object.
                Assembly aExecuting = Assembly.GetExecutingAssembly();
                Replicator repObject = (Replicator)this.ReplicatorObject;

                // make sure they have valid license for thisId. otherwise back it out.
                if (!repObject.License.IsEnabledFeature(LicenseFeatureType.AllowReplicationOfCapturedEvents) &&
                    repObject.License.RuntimeLicense)
                {
                    // Without the captured-events feature on a runtime license, existing hooks are
                    // removed instead of installed. The touch-up check below still runs in that
                    // case.
                    if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("ContentDatabase::ExtendDB", "AllowReplicationOfCapturedEvents not licensed. Unextending content database.");

                    UnextendDB();
                }

                else if (((this.DBHookVersion != this.CurrentDBHookVersion || ReplicatorDBName != this.CurrentDBName) || (Force)) && wssVersionInfo.ContentDBExtendScript != string.Empty && !this.SPContentDB.NeedsUpgrade)
                {
                    // extend our current site template, but make sure the version is right and the replicator staging database exists.
                    // if we alraedy have a db hook version, then we have to unextend it.
                    if (this.CurrentDBHookVersion != new System.Version(0, 0, 0, 0))
                        UnextendDB();

                    // execute the sql.
                    ICollection scripts = getSQLScripts(aExecuting, "Brabefen.Replicator.Utilities.Databases.DBScripts.SharePoint.", wssVersionInfo.ContentDBExtendScript, htReplacements);
                    this.executeSQL(scripts, false, true);
                }

                // Start touch up check.
                if ((this.DBTouchUpVersion != this.CurrentDBTouchUpVersion | Force) && wssVersionInfo.ContentDBExtendTouchUpScript != string.Empty)
                {
                    // Unextend to clean previous version changes.
                    if (this.CurrentDBTouchUpVersion != new System.Version(0, 0, 0, 0))
                        UnextendDBTouchup();

                    // The touch up does not depend on the main hook step. A version mismatch or
                    // Force triggers it, and a touch up already recorded is removed first.
                    ICollection scripts = getSQLScripts(aExecuting, "Brabefen.Replicator.Utilities.Databases.DBScripts.SharePoint.", wssVersionInfo.ContentDBExtendTouchUpScript, htReplacements);
                    this.executeSQL(scripts, false, true);
                }
            }

            else
                throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_EXT_SP_CONTENT_DB_PLZ_CONTACT_SYN", this.Version.ToString()));

            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("ContentDatabase::ExtendDB", "End");

        }

        /// <summary>
        /// Removes the replicator hooks inserted into the content database.
        /// </summary>
        public override void UnextendDB()
        {

            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("ContentDatabase::UnextendDB", "Start");

            // get version of replicator we're trying to unextend.
            // find the sharepoint version of the site.
            SupportedWSSVersion wssVersionInfo = (SupportedWSSVersion)WSSVersionInfo;

            // Does nothing when the SharePoint version is unsupported or defines no unextend
            // script.
            if (wssVersionInfo.Supported && wssVersionInfo.ContentDBUnExtendScript != string.Empty)
            {
                // if our version is supported and we have an unextend script.
                Assembly aExecuting = Assembly.GetExecutingAssembly();
                ICollection scripts = getSQLScripts(aExecuting, "Brabefen.Replicator.Utilities.Databases.DBScripts.SharePoint.", wssVersionInfo.ContentDBUnExtendScript);
                this.executeSQL(scripts, false, true);
            }

            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("ContentDatabase::UnextendDB", "End");
        }

        /// <summary>
        /// Removes the replicator hooks inserted into the content database for touch up.
        /// </summary>
        public void UnextendDBTouchup()
        {
            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("ContentDatabase::UnextendDBTouchup", "Start");

            // get version of replicator we're trying to unextend.
            // find the sharepoint version of the site.
            SupportedWSSVersion wssVersionInfo = (SupportedWSSVersion)WSSVersionInfo;

            // Same guard as UnextendDB, using the touch-up unextend script instead.
            if (wssVersionInfo.Supported && wssVersionInfo.ContentDBUnExtendTouchUpScript != string.Empty)
            {
                // if our version is supported and we have an unextend script.
                Assembly aExecuting = Assembly.GetExecutingAssembly();
                ICollection scripts = getSQLScripts(aExecuting, "Brabefen.Replicator.Utilities.Databases.DBScripts.SharePoint.", wssVersionInfo.ContentDBUnExtendTouchUpScript);
                this.executeSQL(scripts, false, true);
            }

            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("ContentDatabase::UnextendDBTouchup", "End");
        }

        /// <summary>
        /// Walks up ParentFolder until it reaches a folder whose name equals ListTitle, appending a
        /// slash after each name. Example: list "Docs" with folders Docs/A/B gives "Docs/A/B/".
        /// Assumes some ancestor carries the list title as its name.
        /// </summary>
        protected string buildFolderPathRelativeToList(string ListTitle, SPFolder Folder)
        {
            if (Folder.Name == ListTitle)
                return Folder.Name + "/";

            return buildFolderPathRelativeToList(ListTitle, Folder.ParentFolder) + Folder.Name + "/";
        }

        /// <summary>
        /// Updates the Database Check Out History
        /// </summary>
        /// <param name="ParentWeb">Parent Rst List</param>
        /// <param name="ListItem">Old List Item</param>
        /// <param name="CheckOutDate">Old CheckOut Date</param>
        /// <param name="NewCheckoutDate">New Check Out Date</param>
        /// <param name="OldUser">Old User</param>
        /// <param name="NewUser">New User</param>
        public void UpdateCheckOut(ReplicatorWebEntity Web, SPListItem ListItem, DateTime CheckOutDate, DateTime NewCheckoutDate, SPUser OldUser, SPUser NewUser)
        {

            // Paired with endDBOperation in the finally block, so the operation is closed even
            // when the retry throws.
            this.beginDBOperation();

            try
            {
                // The procedure is tried at most twice. Only SQL error 1205 (deadlock victim) in
                // any entry of Errors triggers the retry. Other SQL errors are rethrown with their
                // stack, and a failure on the second attempt propagates.
                bool deadlockOccured = false;
                // I choose to run it up to two times, in case we get a deadlock
                try
                {
                    SqlHelper.ExecuteNonQuery(this.Connection, "proc_LorvevexReplicatorUpdateCheckOut"
                    , new SqlParameter("@SiteId", Web.GetSPWeb().Site.ID)
                    , new SqlParameter("@WebId", Web.GetSPWeb().ID)
                    , new SqlParameter("@ListId", ListItem.ParentList.ID)
                    , new SqlParameter("@DoclibRowId", ListItem.ID)
                    , new SqlParameter("@OldUser", OldUser.ID)
                    , new SqlParameter("@NewUser", NewUser.ID)
                    , new SqlParameter("@NewCheckoutDate", NewCheckoutDate));
                }
                catch (SqlException e)
                {
                    foreach (SqlError err in e.Errors)
                    {
                        // SQL Server Error 1205 is a deadlock error
                        if (err.Number == 1205)
                        {
                            deadlockOccured = true;
                        }
                    }

                    if (!deadlockOccured)
                        throw;
                }

                if (deadlockOccured) // try again
                {
                    SqlHelper.ExecuteNonQuery(this.Connection, "proc_LorvevexReplicatorUpdateCheckOut"
                    , new SqlParameter("@SiteId", Web.GetSPWeb().Site.ID)
                    , new SqlParameter("@WebId", Web.GetSPWeb().ID)
                    , new SqlParameter("@ListId", ListItem.ParentList.ID)
                    , new SqlParameter("@DoclibRowId", ListItem.ID)
                    , new SqlParameter("@OldUser", OldUser.ID)
                    , new SqlParameter("@NewUser", NewUser.ID)
                    , new SqlParameter("@NewCheckoutDate", NewCheckoutDate));
                }
            }
            finally
            {
                this.endDBOperation();
            }
        }

        /// <summary>
        /// Updates Database Checked Out History
        /// </summary>
        /// <param name="ListItemEntity">Rst List Item</param>
        /// <param name="CheckOutUser">Check Out User</param>
        /// <param name="NewCheckoutDate">New Check Out Date</param>
        public override void UpdateCheckOut(ReplicatorListItemEntity ListItemEntity, ReplicatorUserEntity CheckOutUser, DateTime NewCheckoutDate)
        {
            // make sure the user exists in the new site.
            if (CheckOutUser.GetSPUser() != null)
            {
                // get the date the item was checked out.
                DateTime checkedOutDate = ListItemEntity.GetSPListItem().File.CheckedOutDate;
                // Does nothing when the target user does not resolve in this site. The old user is
                // the file's current CheckedOutBy.
                this.UpdateCheckOut(ListItemEntity.ParentList.ParentWeb, ListItemEntity.GetSPListItem(), checkedOutDate, NewCheckoutDate, ListItemEntity.GetSPListItem().File.CheckedOutBy, CheckOutUser.GetSPUser());
            }
        }

        /// <summary>
        /// Updates Database Checked Out History
        /// </summary>
        /// <param name="ParentWeb">Rst Title</param>
        /// <param name="ListItemEntity">Rst List Item</param>
        /// <param name="CheckOutDate">Check Out Date</param>
        /// <param name="NewCheckoutDate">New Check Out Date</param>
        /// <param name="OldUser">Old User</param>
        /// <param name="NewUser">New User</param>
        public override void UpdateCheckOut(ReplicatorWebEntity ParentWeb, ReplicatorListItemEntity ListItemEntity, DateTime CheckOutDate, DateTime NewCheckoutDate, ReplicatorUserEntity OldUser, ReplicatorUserEntity NewUser)
        {
            // Both users must resolve to SharePoint users, otherwise nothing is updated. The
            // file's current CheckedOutDate is passed on.
            if (OldUser.GetSPUser() != null && NewUser.GetSPUser() != null)
            {
                DateTime checkedOutDate = ListItemEntity.GetSPListItem().File.CheckedOutDate;
                this.UpdateCheckOut(ParentWeb, ListItemEntity.GetSPListItem(), checkedOutDate, NewCheckoutDate, OldUser.GetSPUser(), NewUser.GetSPUser());
            }
        }

        /// <summary>
        /// Returns a SharePoint WebPart representing the database connection on the server.
        /// </summary>
        public override ISPWebPart SharePointWebPart
        {
            get
            {
                // Returns null when no SharePoint content database is held. Each read builds a new
                // web part.
                Replicator repObject = (Replicator)this.ReplicatorObject;

                SharePointWebPart webPart = null;

                if (this.SPContentDB != null)
                    webPart = new SharePointWebPart(repObject, this.SPContentDB.Name, this.SPContentDB.Server, false);
                return webPart;
            }
        }
        /// <summary>
        /// Gets the recycle bin item guid for use when recylcing an item.
        /// </summary>
        public override Guid GetRecycleBinItemGuid(ReplicatorListItemEntity ListItemEntity, ReplicatorListEntity ParentListEntity)
        {
            Guid spItemId = Guid.Empty;
            // Example: root folder "Lists/Tasks/" and FolderPath "/Sub/A" give
            // "Lists/Tasks/Sub/A". The trims keep exactly one slash at the join.
            string folderPath = ParentListEntity.GetSPList().RootFolder.Url;

            if (!string.IsNullOrEmpty(ListItemEntity.FolderPath))
            {
                folderPath = folderPath.TrimEnd('/') + "/" + ListItemEntity.FolderPath.TrimStart('/');
            }

            // Lookups run in this order: by folder and item id, by unique id, by replicator id, by
            // the ParentListItemID field, then by matching columns. Each later lookup runs only
            // while the result is still Guid.Empty. Items of this list are looked up by their
            // parent list item id, others by list id and item id.
            if (ListItemEntity.ParentListId == ParentListEntity.EntityId)
            {
                spItemId = this.GetRecycleBinItemGUID(folderPath, ListItemEntity.ParentListItemId);
            }
            else
            {
                spItemId = this.GetRecycleBinItemGUID(folderPath, ParentListEntity.EntityId, ListItemEntity.Id);
            }

            // try to find item by uniqueID
            if (spItemId == Guid.Empty && ListItemEntity.EntityId != Guid.Empty)
                spItemId = this.GetRecycleBinItemByUniqueId(ParentListEntity.EntityId, ListItemEntity.EntityId);

            // try to find item by replicator ID
            if (spItemId == Guid.Empty && ListItemEntity.ReplicatorId != Guid.Empty)
                spItemId = this.GetRecycleBinItemByUniqueId(ParentListEntity.EntityId, ListItemEntity.ReplicatorId);

            // try to find item with replicatorID
            if (spItemId == Guid.Empty)
            {
                // if we have a special field dedicated to containing the ReplicatorID (to link it to the destination), use to find.
                string replicatorID = ListItemEntity.ReplicatorId.ToString();

                if (!string.IsNullOrEmpty(replicatorID))
                {
                    try
                    {
                        // Any error here, such as a list without the ParentListItemID field, is
                        // swallowed so the column-match lookup below still runs.
                        SPField fieldId = ParentListEntity.GetFields().GetFieldByInternalName(Databases.ContentDatabase.LISTITEMIDFIELDNAME);
                        if (fieldId != null) spItemId = this.getItemIdFromWhereClauseUsingField(fieldId, replicatorID);
                    }
                    catch
                    {
                    }
                }
            }

            // try to find item with matching columns
            if (spItemId == Guid.Empty)
            {
                // Last resort. It also matches the Created date when one is set.
                spItemId = getItemIdFromWhereClauseUsingColumnMatch(ListItemEntity, ParentListEntity.ParentWeb, true);
            }

            return spItemId;
        }

        #endregion
        #endregion

        #region Private/Protected Members
        /// <summary>
        /// This method is used to return the item id from the table using the field.
        /// </summary>
        /// <param name="spField"></param>
        /// <param name="FieldValue"></param>
        /// <returns></returns>
        private Guid getItemIdFromWhereClauseUsingField(SPField spField, string FieldValue)
        {
            Guid spItemId = Guid.Empty;

            string wCase = string.Empty;

            if (spField != null)
            {
                string dbColumnName = this.getDBColNameFromField(spField);
                if (!string.IsNullOrEmpty(dbColumnName) && !string.IsNullOrEmpty(FieldValue))
                {
                    // Prefix match on the column, limited to the field's list. Single quotes are
                    // doubled, so ab'c becomes LIKE 'ab''c%'. An empty column name or value leaves
                    // the result Guid.Empty.
                    wCase = "WHERE tp_ListId='" + spField.ParentList.ID + "' and " + dbColumnName + " LIKE '" + FieldValue.Replace("'", "''") + "%'";
                    if (spItemId == Guid.Empty && !string.IsNullOrEmpty(wCase))
                        spItemId = this.GetRecycleBinItemByReplicatorKeys(wCase);
                }
            }

            return spItemId;
        }

        /// <summary>
        /// This function will return a valid item id from the recycly bin using the destination list where clause.
        /// </summary>
        /// <returns>Item Id</returns>
        private Guid getItemIdFromWhereClauseUsingColumnMatch(ReplicatorListItemEntity OldListItemEntity, ReplicatorWebEntity ParentWeb, bool UseCreatedDate)
        {
            // The list is resolved by the old item's list title in the given web. This runs
            // outside any try block, so an error here reaches the caller.
            ReplicatorListEntity tempList = new ReplicatorListEntity();
            tempList.SetSPList(ParentWeb, ParentWeb.GetSPWeb().Lists[OldListItemEntity.ListName]);

            Guid spItemId = Guid.Empty;

            string wCase = string.Empty;

            // The clause is built from up to two match fields and the Created date. The second
            // field starts the clause if the first added nothing, otherwise it is joined with AND.
            // Fields with empty values are skipped. Created is formatted as ISO 8601 by SPUtility
            // and is appended only to an existing clause, so a date alone never forms a query.
            if (OldListItemEntity.MatchFields != null)
            {
                if (OldListItemEntity.MatchFields[0] != null && !string.IsNullOrEmpty(OldListItemEntity.MatchFields[0].InternalName))
                {
                    try
                    {
                        SPField columnFieldOne = tempList.GetFields().GetFieldByInternalName(OldListItemEntity.MatchFields[0].InternalName);

                        if (columnFieldOne != null)
                        {
                            string dbColumnNameMatchOne = this.getDBColNameFromField(columnFieldOne);
                            if (!string.IsNullOrEmpty(OldListItemEntity.MatchFields[0].Value.ToString()))
                            {
                                wCase = "WHERE tp_ListId='" + tempList.EntityId + "'" +
                                    " and " + dbColumnNameMatchOne + "='" + OldListItemEntity.MatchFields[0].Value.ToString().Replace("'", "''") + "'";
                            }
                        }
                    }
                    catch
                    {
                        // we will swallow any exceptions from here. the reason is since we use match fields for more things other then just pickups,
                        // (ie workflow associations, List events) the primary key we pass in could be invalid. 
                    }
                }
                if (OldListItemEntity.MatchFields[1] != null && !string.IsNullOrEmpty(OldListItemEntity.MatchFields[1].InternalName))
                {
                    try
                    {
                        SPField columnFieldTwo = tempList.GetFields().GetFieldByInternalName(OldListItemEntity.MatchFields[1].InternalName);

                        if (columnFieldTwo != null)
                        {
                            string dbColumnNameMatchTwo = this.getDBColNameFromField(columnFieldTwo);
                            if (!string.IsNullOrEmpty(OldListItemEntity.MatchFields[1].Value.ToString()))
                            {
                                if (string.IsNullOrEmpty(wCase))
                                    wCase = "WHERE tp_ListId='" + tempList.EntityId + "'" +
                                        " and " + dbColumnNameMatchTwo + "='" + OldListItemEntity.MatchFields[1].Value.ToString().Replace("'", "''") + "'";

                                else
                                    wCase = wCase + " AND " + dbColumnNameMatchTwo + "='" + OldListItemEntity.MatchFields[1].Value.ToString().Replace("'", "''") + "'";
                            }
                        }
                    }
                    catch
                    {
                        // this should never happen
                    }
                }

                if (UseCreatedDate && OldListItemEntity.Created != DateTime.MinValue)
                {
                    try
                    {
                        SPField columnFieldTwo = tempList.GetFields().GetFieldByInternalName("Created");

                        if (columnFieldTwo != null)
                        {
                            string dbColumnNameMatchTwo = this.getDBColNameFromField(columnFieldTwo);

                            if (!string.IsNullOrEmpty(wCase))
                                wCase = wCase + " AND " + dbColumnNameMatchTwo + "='" + SPUtility.CreateISO8601DateTimeFromSystemDateTime(OldListItemEntity.Created) + "'";
                        }
                    }
                    catch
                    {
                        // this should never happen
                    }
                }
            }
            // try to find the item, using the key from before.
            if (!string.IsNullOrEmpty(wCase) && spItemId == Guid.Empty && !string.IsNullOrEmpty(wCase))
                spItemId = this.GetRecycleBinItemByReplicatorKeys(wCase);

            // couldn't find it in the Recycle Bin.
            return spItemId;
        }

        /// <summary>
        /// Returns the db column name from a SPField.
        /// </summary>
        private string getDBColNameFromField(SPField spField)
        {
            // Reads the ColName attribute of the schema's first node; for example, a field stored
            // in column nvarchar3 yields "nvarchar3". The null XmlResolver disables external
            // resolution. A schema without ColName throws here, and the callers in this class call
            // it inside try blocks.
            string strDBColumnName = string.Empty;

            if (spField != null)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(spField.SchemaXml);

                if (xmlDoc.HasChildNodes)
                {
                    strDBColumnName = xmlDoc.ChildNodes[0].Attributes["ColName"].Value;
                }
            }

            return strDBColumnName;
        }
        #endregion
    }
}
