/*
 * Builds a DataTable named "WebApplications" holding each SharePoint web application's name,
 * application pool name and pool status, sorted by name. The constructor stores the collection and
 * fills the table at once, so ReturnWebApps is ready as soon as construction finishes. Every
 * property read has its own try block, so one failing read leaves only that column as an empty
 * string, and a row is still added for every web application enumerated.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.Data;

namespace Lorvevex.SynfoStats
{
    class WebApps
    {
        /// <summary>
        /// Source collection, read only by loadWebApps during construction.
        /// </summary>
        private SPWebApplicationCollection _spWebAppCollect;
        private DataTable _webApps;

        public WebApps(SPWebApplicationCollection x)
        {
            _spWebAppCollect = x;
            loadWebApps();
        }

        public DataTable ReturnWebApps
        {
            get { return _webApps; }
        }

        /// <summary>
        /// Fills the table row by row in enumeration order, then rebuilds it in Name order.
        /// </summary>
        private void loadWebApps()
        {
            _webApps = new DataTable("WebApplications");
            DataColumn name = new DataColumn("Name", System.Type.GetType("System.String"));
            _webApps.Columns.Add(name);
            DataColumn appPoolName = new DataColumn("AppPoolName", System.Type.GetType("System.String"));
            _webApps.Columns.Add(appPoolName);
            DataColumn appPoolStatus = new DataColumn("AppPoolStatus", System.Type.GetType("System.String"));
            _webApps.Columns.Add(appPoolStatus);

            string appName;
            string appPoolNm;
            string appPoolStat;
            SPWebApplication webApp;
            string errMsg;
            DataRow drow;

            foreach (SPWebApplication webAppX in _spWebAppCollect)
            {
                // Reset on every pass so a failed read cannot carry a value over from the previous
                // web application.
                appName = "";
                appPoolNm = "";
                appPoolStat = "";
                webApp = null;

                try
                {
                    webApp = webAppX;
                }
                catch (Exception e)
                {
                    errMsg = "Unable to access SPWebApplication object. ERROR:" + e.ToString() + ".";
                    // The error text goes into the Name column, so it appears in the table in
                    // place of a name.
                    appName = errMsg;
                    Console.WriteLine(Environment.NewLine + errMsg + Environment.NewLine);
                }

                if (webApp != null)
                {
                    // An empty catch leaves appName as "" when Name cannot be read.
                    try
                    {
                        appName = webApp.Name;
                    }
                    catch
                    {
                    }

                    try
                    {
                        appPoolNm = webApp.ApplicationPool.Name;
                    }
                    catch
                    {
                    }

                    try
                    {
                        appPoolStat = webApp.ApplicationPool.Status.ToString();
                    }
                    catch
                    {
                    }
                }

                // Reached even when webApp is null, so that entry still gets a row, carrying the
                // error text or empty strings.
                drow = _webApps.NewRow();
                drow["Name"] = appName;
                drow["AppPoolName"] = appPoolNm;
                drow["AppPoolStatus"] = appPoolStat;
                _webApps.Rows.Add(drow);
            }

            DataTable newDT;
            DataView dv;
            // Clone copies only the schema and table name, so newDT starts with no rows.
            newDT = _webApps.Clone();
            newDT.Rows.Clear();
            dv = new DataView(_webApps);
            // Sorts the view ascending by the Name string; error rows sort among the names by
            // their text.
            dv.Sort = "Name"; // Order them

            // Importing rows in view order gives newDT its rows already sorted.
            foreach (DataRowView i in dv)
            {
                newDT.ImportRow(i.Row);
            }

            // The sorted copy replaces the unsorted table that ReturnWebApps would otherwise
            // return.
            _webApps = newDT;
        }
    }
}
