/*
 * Reads installed-application details from the subkeys of a registry key supplied by the caller
 * and exposes them as a DataTable sorted by display name. The constructor does all the work: it
 * stores the key, calls loadApplications, then closes the key, so ReturnApplications only returns
 * the finished table. Each subkey gives one candidate row of four string columns, and only rows
 * with a non-empty display name are kept.
 */
using System;
using Microsoft.Win32;
using System.Data;

namespace Lorvevex.SynfoStats
{
    internal class ApplicationManager
    {
        #region local variables

        /// <summary>
        /// Only used while the constructor runs; it is closed right after loading, so nothing else
        /// may read from it.
        /// </summary>
        private RegistryKey _regKey;
        private DataTable _applications;

        #endregion

        #region constructor

        /// <summary>
        /// Load all installed applications listed under the given registry key, then close the key.
        /// </summary>
        public ApplicationManager(RegistryKey x)
        {
            _regKey = x;

            loadApplications();

            // Closing here also closes the caller's key object, so a caller must not reuse the key
            // it passed in.
            _regKey.Close();
        }

        #endregion

        #region properties

        /// <summary>
        /// Returns a Data Table that represents each application's display details
        /// </summary>
        public DataTable ReturnApplications
        {
            get { return _applications; }
        }

        #endregion
        
        #region Processing Functions

        /// <summary>
        /// Load all settings into the local applications collection. 
        /// </summary>
        private void loadApplications()
        {
            // Every column is a string, so all registry values are stored as their text form.
            _applications = new DataTable("Applications");
            // Table schema for Applications
            DataColumn dc = new DataColumn("DisplayName", System.Type.GetType("System.String"));
            _applications.Columns.Add(dc);
            dc = new DataColumn("CompanyName", System.Type.GetType("System.String"));
            _applications.Columns.Add(dc);
            dc = new DataColumn("Version", System.Type.GetType("System.String"));
            _applications.Columns.Add(dc);
            dc = new DataColumn("InstallDate", System.Type.GetType("System.String"));
            _applications.Columns.Add(dc);

            string str_DisplayName;
            string str_CompanyName;
            string str_Version;
            string str_InstallDate;

            foreach (string tempKey in _regKey.GetSubKeyNames())
            {
                str_DisplayName = "";
                str_CompanyName = "";
                str_Version = "";
                str_InstallDate = "";

                // OpenSubKey gives null when the subkey cannot be found; then all four fields stay
                // empty and the row is dropped at the length check below.
                RegistryKey regKeySub = null;
                try
                {
                    regKeySub = _regKey.OpenSubKey(tempKey);
                }
                catch (Exception ex)
                {
                    string rtCode = "Unable to access RegistryKey object. ERROR:" + ex.ToString() + ".";

                    // Putting the error text in DisplayName gives it a non-zero length, so a
                    // subkey that throws on opening still appears as a row.
                    str_DisplayName = rtCode;

                    Console.WriteLine(System.Environment.NewLine + rtCode + System.Environment.NewLine);
                }

                if (regKeySub != null)
                {
                    // Each value is read in its own try so that one failing read leaves just that
                    // column empty while the others are still filled.
                    object registryValue = null;
                    try
                    {
                        registryValue = regKeySub.GetValue("DisplayName");
                        if (registryValue != null)
                        {
                            str_DisplayName = registryValue.ToString();
                        }
                    }
                    catch
                    {
                    }

                    registryValue = null;
                    try
                    {
                        registryValue = regKeySub.GetValue("Publisher");
                        if (registryValue != null)
                        {
                            str_CompanyName = registryValue.ToString();
                        }
                    }
                    catch
                    {
                    }

                    registryValue = null;
                    try
                    {
                        registryValue = regKeySub.GetValue("DisplayVersion");
                        if (registryValue != null)
                        {
                            str_Version = registryValue.ToString();
                        }
                    }
                    catch
                    {
                    }

                    registryValue = null;
                    try
                    {
                        registryValue = regKeySub.GetValue("InstallDate");
                        if (registryValue != null)
                        {
                            // InstallDate is kept as whatever text the stored value converts to;
                            // no date parsing happens here.
                            str_InstallDate = registryValue.ToString();
                        }
                    }
                    catch
                    {
                    }
                }

                DataRow dr = _applications.NewRow();
                dr["DisplayName"] = str_DisplayName;
                dr["CompanyName"] = str_CompanyName;
                dr["Version"] = str_Version;
                dr["InstallDate"] = str_InstallDate;

                // Subkeys with no DisplayName value, or an empty one, are left out of the table.
                if (str_DisplayName.Length > 0)
                {
                    _applications.Rows.Add(dr);
                }
            }

            //Sorting
            DataView dvApplications;
            // Clone copies only the schema and table name, giving an empty table of the same shape
            // to receive rows in sorted order.
            DataTable tblApplications = _applications.Clone();
            tblApplications.Rows.Clear();
            dvApplications = new DataView(_applications);
            // Ascending sort on the DisplayName text, e.g. rows "Zeta" then "Alpha" come out as
            // "Alpha", "Zeta".
            dvApplications.Sort = "DisplayName";

            foreach (DataRowView drv in dvApplications)
            {
                tblApplications.ImportRow(drv.Row);
            }

            // The sorted copy replaces the unsorted table, so ReturnApplications yields rows in
            // display-name order.
            _applications = tblApplications;
        }

        #endregion
    }
}
