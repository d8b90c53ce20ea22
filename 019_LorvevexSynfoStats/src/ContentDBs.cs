/*
 * Turns a SharePoint content database collection into a DataTable with Name, AppPoolStatus and
 * HostServer string columns, one row per database, sorted by name. The constructor stores the
 * collection and builds the table at once; ReturnContentDBs then only hands back the result. No
 * row is filtered out, so a database whose properties all fail to read still yields a row of empty
 * strings.
 */
using System;
using Lorvevex;
using Microsoft.SharePoint.Administration;
using System.Data;

namespace Lorvevex.SynfoStats
{
    class ContentDBs
    {
        #region local variables

        /// <summary>
        /// Read only during construction; the table is built once and not refreshed.
        /// </summary>
        private SPContentDatabaseCollection _spContentDBs;
        private DataTable _contentDBs;

        #endregion

        #region constructor

        /// <summary>
        /// Load all content databases of the given collection.
        /// </summary>
        public ContentDBs(SPContentDatabaseCollection x)
        {
            _spContentDBs = x;
            loadContentDBs();
        }

        #endregion

        #region properties

        /// <summary>
        /// Returns a Data Table that represents each content database's details
        /// </summary>
        public DataTable ReturnContentDBs
        {
            get { return _contentDBs; }
        }

        #endregion

        #region Processing Functions

        /// <summary>
        /// Load all settings into the local content database collection. 
        /// </summary>
        private void loadContentDBs()
        {
            _contentDBs = new DataTable("ContentDatabase");
            // Table schema for ContentDatabase
            DataColumn dc = new DataColumn("Name", System.Type.GetType("System.String"));
            _contentDBs.Columns.Add(dc);
            dc = new DataColumn("AppPoolStatus", System.Type.GetType("System.String"));
            _contentDBs.Columns.Add(dc);
            dc = new DataColumn("HostServer", System.Type.GetType("System.String"));
            _contentDBs.Columns.Add(dc);

            string content_name;
            string content_status;
            string content_HostServer;

            foreach (SPContentDatabase spContentDB in _spContentDBs)
            {
                content_name = "";
                content_status = "";
                content_HostServer = "";
                SPContentDatabase spContentDBObj = null;
                try
                {
                    spContentDBObj = spContentDB;
                }
                catch (Exception ex)
                {
                    // On failure the error text becomes the Name, so the problem shows up in the
                    // sorted output under that text.
                    string rtCode = "Unable to access ManagementObject object. ERROR:" + ex.ToString() + ".";

                    content_name = rtCode;

                    Console.WriteLine(System.Environment.NewLine + rtCode + System.Environment.NewLine);
                }

                if (spContentDBObj != null)
                {
                    // Each property sits in its own try, so a failed read leaves only that column
                    // empty.
                    try
                    {
                        content_name = spContentDBObj.Name;
                    }
                    catch
                    {
                    }
                    try
                    {
                        // The AppPoolStatus column is filled from the content database's own
                        // Status, converted to its text name.
                        content_status = spContentDBObj.Status.ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        content_HostServer = spContentDBObj.Server;
                    }
                    catch
                    {
                    }
                }

                DataRow dr = _contentDBs.NewRow();
                dr["Name"] = content_name;
                dr["AppPoolStatus"] = content_status;
                dr["HostServer"] = content_HostServer;
                // Every database adds a row, even when all reads failed and the fields are empty.
                _contentDBs.Rows.Add(dr);
            }

            //Sorting
            DataView dvContentDBs;
            // Clone gives an empty table with the same schema, which is then filled in the
            // DataView's Name order.
            DataTable tblContentDBs = _contentDBs.Clone();
            tblContentDBs.Rows.Clear();
            dvContentDBs = new DataView(_contentDBs);
            dvContentDBs.Sort = "Name";

            foreach (DataRowView drv in dvContentDBs)
            {
                tblContentDBs.ImportRow(drv.Row);
            }

            // Replacing the field means ReturnContentDBs yields rows sorted by Name.
            _contentDBs = tblContentDBs;
        }

        #endregion
    }
}
