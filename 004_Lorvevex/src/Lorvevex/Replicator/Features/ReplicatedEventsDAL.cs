/*
 * Reads replication data from SQL Server for the Replicator features. Status queries go to a
 * database named after the farm's configuration database with "_Lorvevex" appended, on the same
 * server, through a connection that is built once and then reused. List queries go to a named
 * content database on that same server. RetrieveMostRecentReplicatedEventStatus turns the newest
 * ReplicatedEvents row for one item into a status name and a date shown in the viewer's regional
 * settings. GetNextAvailableId reads the ID the next new item of a list will receive. Most
 * failures end in an empty string or -1 rather than an exception.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using Microsoft.SharePoint;
using System.Globalization;
using Microsoft.SharePoint.Administration;

namespace Lorvevex.Replicator.Features
{
    /// <summary>
    /// Reads replication status from the "_Lorvevex" database beside the configuration database,
    /// and list data from a content database.
    /// </summary>
    internal class ReplicatedEventsDAL
    {
        /// <summary>
        /// Cached by the Connection property and reused across calls; no code in this class opens
        /// or closes it.
        /// </summary>
        SqlConnection _connection;
        /// <summary>
        /// Filled by GetDBAndServerName and then reused.
        /// </summary>
        private string _dbName;
        private string _serverName;
        private bool _connectionPooling = true;

        public ReplicatedEventsDAL()
        {
        }

        public string RetrieveMostRecentReplicatedEventStatus(Guid webAppID, Guid webId, Guid listId, int itemId, string urlSPWeb)
        {
            try
            {
                // Both queries pick the same row, the newest by StatusDate for one item; status
                // and date are fetched in two separate round trips.
                string queryStatus = "Select TOP(1) Status FROM ReplicatedEvents WHERE (WebApplicationID = '" + webAppID.ToString("D") + "' AND WebId='"
                                            + webId.ToString("D") + "'AND ListId='" + listId.ToString("D") + "' AND ItemId='" + itemId + "') ORDER BY StatusDate DESC";

                string queryDate = "Select TOP(1) StatusDate FROM ReplicatedEvents WHERE (WebApplicationID = '" + webAppID.ToString("D") + "' AND WebId='"
                            + webId.ToString("D") + "'AND ListId='" + listId.ToString("D") + "' AND ItemId='" + itemId + "') ORDER BY StatusDate DESC";

                int statusNumber = -1;
                string statusDate = string.Empty;

                try
                {
                    // With no matching row, ExecuteScalar returns null and ToString throws. The
                    // catch then leaves statusNumber at -1, and the method returns an empty
                    // string.
                    statusNumber = int.Parse(SqlHelper.ExecuteScalar(Connection, CommandType.Text, queryStatus).ToString());
                    statusDate = SqlHelper.ExecuteScalar(Connection, CommandType.Text, queryDate).ToString();
                }
                catch { }

                string strToReturn = string.Empty;
                if (statusNumber != -1)
                {
                    // Enum.Parse on the numeric text maps the stored value to its EventStatus
                    // name. A number that matches no member comes back as the number itself, for
                    // example 99 gives "99".
                    string status = ((EventStatus)Enum.Parse(typeof(EventStatus), statusNumber.ToString())).ToString();

                    // The result has the form "<status name> - <local date>".
                    strToReturn = string.Format("{0} - {1}", status, ChangeFormatStatusDate(statusDate, urlSPWeb));
                }

                return strToReturn;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private string ChangeFormatStatusDate(string statusDate, string urlSPWeb)
        {
            try
            {
                // Needs SPContext.Current. Outside a web request, or when the date does not parse,
                // the catch returns the stored text unchanged.
                DateTime statusDateParsed = DateTime.Parse(statusDate);

                SPUser currentUser = SPContext.Current.Web.CurrentUser;
                // The current user's regional settings are used first; the web's settings are the
                // fallback when there is no user or the user has none.
                SPRegionalSettings regionalSettings = (currentUser != null) ? currentUser.RegionalSettings : null;

                if (regionalSettings == null)
                    regionalSettings = SPContext.Current.Web.RegionalSettings;

                CultureInfo culture = CultureInfo.GetCultureInfo(Convert.ToInt32(regionalSettings.LocaleId));

                // The stored value is treated as UTC and shifted to the chosen time zone, then
                // formatted with the culture for LocaleId; for example, LocaleId 1033 gives en-US
                // formatting.
                statusDateParsed = regionalSettings.TimeZone.UTCToLocalTime(statusDateParsed);

                statusDate = statusDateParsed.ToString(CultureInfo.CreateSpecificCulture(culture.Name));
            }
            catch { }

            return statusDate;
        }

        /// <summary>
        /// Reads the list's next item ID directly from the content database on the configuration
        /// database's server. Any failure, including a missing row, returns -1.
        /// </summary>
        public int GetNextAvailableId(Guid ListID, string ContentDatabaseName)
        {
            int id = -1;

            SqlConnection deleteConn = new SqlConnection();
            deleteConn.ConnectionString = getConnectionStringForDBName(ContentDatabaseName);

            try
            {
                deleteConn.Open();

                SqlCommand deleteCmd = deleteConn.CreateCommand();

                // The table and column depend on the SharePoint version: WSS 3.0 keeps the counter
                // in AllLists.tp_NextAvailableId, other versions in AllListsAux.NextAvailableId.
                if (SharePoint.GetMajorVersion != SharePoint.SharePointVersion.WSS30)
                    deleteCmd.CommandText = string.Format("SELECT NextAvailableId FROM AllListsAux where ListID='{0}'", ListID.ToString());
                else
                    deleteCmd.CommandText = string.Format("SELECT tp_NextAvailableId FROM AllLists where tp_ID='{0}'", ListID.ToString());

                // The cast throws on null or a non-int value; the empty catch then keeps -1.
                id = (int)deleteCmd.ExecuteScalar();
            }
            catch { }
            finally
            {
                deleteConn.Close();
            }

            return id;
        }

        internal System.Data.SqlClient.SqlConnection Connection
        {
            get
            {
                // Created on first use. While it is closed, its connection string is rebuilt, so
                // database and server names found later are picked up.
                if (_connection == null)
                {
                    SqlConnection conn = new SqlConnection();
                    conn.ConnectionString = ConnectionString;
                    _connection = conn;
                }
                if (this._connection.State == ConnectionState.Closed)
                {
                    this._connection.ConnectionString = ConnectionString;
                }
                return this._connection;
            }
        }

        internal virtual string ConnectionString
        {
            get
            {
                GetDBAndServerName();

                // For example, configuration database "Config" on server "SQL01" gives "data
                // source=SQL01;Connect Timeout=300;initial catalog=Config_Lorvevex;integrated
                // security=SSPI". The timeout is in seconds.
                string ConnectionString = "data source=" + _serverName + ";" +
                    "Connect Timeout=" + 300 + ";" +
                   "initial catalog=" + _dbName;
                ConnectionString += ";" +
                   "integrated security=SSPI";
                if (!_connectionPooling)
                {
                    ConnectionString += ";Pooling=false";
                }
                return ConnectionString;
            }
        }

        internal string getConnectionStringForDBName(string ContentDBName)
        {
            GetDBAndServerName();

            // Uses the same format as ConnectionString, but the catalog is the given content
            // database; the server is still the configuration database's server.
            string ConnectionString = "data source=" + _serverName + ";" +
                "Connect Timeout=" + 300 + ";" +
               "initial catalog=" + ContentDBName;
            ConnectionString += ";" +
               "integrated security=SSPI";
            if (!_connectionPooling)
            {
                ConnectionString += ";Pooling=false";
            }
            return ConnectionString;
        }

        private void GetDBAndServerName() 
        {
            // The lookup runs only until _dbName is set. If reading the configuration database
            // name throws, _dbName stays empty and the next call tries again.
            if (string.IsNullOrEmpty(_dbName))
            {
                using (SPGlobalAdmin globalAdmin = new SPGlobalAdmin())
                {
                    try
                    {
                        _dbName = globalAdmin.ConfigDatabaseName + "_Lorvevex";
                        _serverName = globalAdmin.ConfigDatabaseServer;
                    }
                    catch
                    {
                    }
                }
            }
        }

        public bool EnableConnectionPooling
        {
            get { return _connectionPooling; }
        }
    }
}
