/*
 * Collects IIS information in one of three modes chosen by the constructor: the parameterless form
 * reads the IIS major and minor version from the registry, the IDictionary form lists application
 * pools as Name and Type, and the SPVirtualServer collection form lists virtual servers in seven
 * string columns. Each constructor fills only its own result, so ReturnIISVersion stays empty for
 * the table modes and ReturnIISInfo is null in version mode. Both table loaders build rows, then
 * copy them into a clone of the schema in sorted order before replacing the field.
 */
using System;
using System.Collections.Generic;
using Lorvevex;
using Microsoft.Win32;
using Microsoft.SharePoint.Administration;
using System.Data;
using System.Collections;

namespace Lorvevex.SynfoStats
{
    class IISInfo
    {
        #region constant variables

        /// <summary>
        /// registry constants
        /// </summary>
        const string REG_IIS = @"SYSTEM\CurrentControlSet\Services\W3SVC\Parameters\";
        /// <summary>
        /// Value names read under the W3SVC Parameters key; the version string joins them as
        /// Major.Minor.
        /// </summary>
        const string REG_IIS_MAJOR = "MajorVersion";
        const string REG_IIS_MINOR = "MinorVersion";

        #endregion

        #region local variables

        /// <summary>
        /// variables used for general IIS info
        /// </summary>
        string _iisVersion = "";

        /// <summary>
        /// dictionary variables used for Application info
        /// </summary>
        IDictionary _iDicAppPools;

        /// <summary>
        /// collection and data variables used for VirtualServer info
        /// </summary>
        SPVirtualServerCollection _spVSCollect;

        /// <summary>
        /// Datatable to store Application and VirtualServer info
        /// </summary>
        DataTable _iisInfo;
        
        #endregion

        #region properties

        /// <summary>
        /// Returns the IIS version number
        /// </summary>
        public string ReturnIISVersion
        {
            // Holds "" unless the parameterless constructor ran; on a read failure it holds error
            // text instead of a number.
            get { return _iisVersion; }
        }

        /// <summary>
        /// Returns a Data Table that represents each element for iis info - used by both the Applications and VirtualServers data
        /// </summary>
        public DataTable ReturnIISInfo
        {
            // Shared by both table modes; the table name, ApplicationPools or VirtualServers,
            // tells which schema it has.
            get { return _iisInfo; }
        }

        #endregion

        #region constructors

        /// <summary>
        /// General constructor for version info
        /// </summary>
        public IISInfo()
        {
            // Only the version is read; _iisInfo is left null.
            Version();
        }

        /// <summary>
        /// Application constructor for application info
        /// </summary>
        /// <param name="x"></param>
        public IISInfo(IDictionary x)
        {
            // Each entry's key becomes the pool name and its value's text becomes the type.
            _iDicAppPools = x;
            loadAppPools();
        }

        /// <summary>
        /// VirtualServer constructor; 
        /// </summary>
        public IISInfo(SPVirtualServerCollection x)
        {
            // The collection is enumerated once here; the table is not refreshed later.
            _spVSCollect = x;
            loadVirtualServer();
        }
        #endregion

        #region Processing Functions

        /// <summary>
        /// Reads both values through RegHelper and concatenates them with a dot, e.g. major "7" and
        /// minor "5" give "7.5".
        /// </summary>
        private void Version()
        {
            try
            {
                string MajorVersion = RegHelper.readRegistryKey(Registry.LocalMachine, REG_IIS, REG_IIS_MAJOR);
                string MinorVersion = RegHelper.readRegistryKey(Registry.LocalMachine, REG_IIS, REG_IIS_MINOR);

                _iisVersion = MajorVersion + "." + MinorVersion;
            }
            catch (Exception ex)
            {
                string rtCode = "Unable to process IISVersion. ERROR:" + ex.ToString() + ".";

                // If either read throws, the version is replaced by the error message, so callers
                // cannot assume a numeric string.
                _iisVersion = rtCode;

                Console.WriteLine(System.Environment.NewLine + rtCode + System.Environment.NewLine);
            }
        }

        /// <summary>
        /// Load all IIS Application collection. 
        /// </summary>
        private void loadAppPools()
        {
            _iisInfo = new DataTable("ApplicationPools");
            // Table schema for Applications
            DataColumn dc = new DataColumn("Name", System.Type.GetType("System.String"));
            _iisInfo.Columns.Add(dc);
            dc = new DataColumn("Type", System.Type.GetType("System.String"));
            _iisInfo.Columns.Add(dc);

            string app_Name;
            string app_Type;

            foreach (DictionaryEntry de in _iDicAppPools)
            {
                app_Name = "";
                app_Type = "";
                // DictionaryEntry is a struct, so the default value has a null Key; that null is
                // what the check below uses to tell whether an entry was obtained.
                DictionaryEntry deObj = new DictionaryEntry();
                try
                {
                    deObj = de;
                }
                catch (Exception ex)
                {
                    string rtCode = "Unable to access DictionaryEntry object. ERROR:" + ex.ToString() + ".";

                    app_Name = rtCode;

                    Console.WriteLine(System.Environment.NewLine + rtCode + System.Environment.NewLine);
                }

                
                // When the key is null the row is still added, holding the error text or empty
                // strings.
                if (deObj.Key != null) // check de is initialised
                {
                    try
                    {
                        app_Name = deObj.Key.ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        // A null Value makes ToString throw; the catch leaves Type empty while
                        // Name is kept.
                        app_Type = deObj.Value.ToString();
                    }
                    catch
                    {
                    }
                }

                DataRow dr = _iisInfo.NewRow();
                dr["Name"] = app_Name;
                dr["Type"] = app_Type;
                _iisInfo.Rows.Add(dr);
            }

            //Sorting
            DataView dvIISInfo;
            // Clone copies the schema only; rows are imported in the DataView's Name order.
            DataTable tblIISInfo = _iisInfo.Clone();
            tblIISInfo.Rows.Clear();
            dvIISInfo = new DataView(_iisInfo);
            dvIISInfo.Sort = "Name";

            foreach (DataRowView drv in dvIISInfo)
            {
                tblIISInfo.ImportRow(drv.Row);
            }

            // The sorted copy replaces the working table returned by ReturnIISInfo.
            _iisInfo = tblIISInfo;
        }

        /// <summary>
        /// Load all IIS VirtualServer collection. 
        /// </summary>
        private void loadVirtualServer()
        {
            // Only one loader runs per instance, so this field holds just the virtual server table
            // in this mode.
            _iisInfo = new DataTable("VirtualServers");
            // Table schema for VirtualServers
            DataColumn dc = new DataColumn("Description", System.Type.GetType("System.String"));
            _iisInfo.Columns.Add(dc);
            dc = new DataColumn("URL", System.Type.GetType("System.String"));
            _iisInfo.Columns.Add(dc);
            dc = new DataColumn("State", System.Type.GetType("System.String"));
            _iisInfo.Columns.Add(dc);
            dc = new DataColumn("ApplicationPool", System.Type.GetType("System.String"));
            _iisInfo.Columns.Add(dc);
            dc = new DataColumn("Port", System.Type.GetType("System.String"));
            _iisInfo.Columns.Add(dc);
            dc = new DataColumn("HostName", System.Type.GetType("System.String"));
            _iisInfo.Columns.Add(dc);
            dc = new DataColumn("SitePath", System.Type.GetType("System.String"));
            _iisInfo.Columns.Add(dc);

            string vs_Description;
            string vs_URL;
            string vs_State;
            string vs_ApplicationPool;
            string vs_Port;
            string vs_HostName;
            string vs_SitePath;

            // Each virtual server yields one row, even if every property read fails.
            foreach (SPVirtualServer spVirtualServer in _spVSCollect)
            {
                vs_Description = "";
                vs_URL = "";
                vs_State = "";
                vs_ApplicationPool = "";
                vs_Port = "";
                vs_HostName = "";
                vs_SitePath = "";
                SPVirtualServer spVirtualServerObj = null;
                try
                {
                    spVirtualServerObj = spVirtualServer;
                }
                catch (Exception ex)
                {
                    string rtCode = "Unable to access SPVirtualServer object. ERROR:" + ex.ToString() + ".";

                    vs_Description = rtCode;

                    Console.WriteLine(System.Environment.NewLine + rtCode + System.Environment.NewLine);
                }

                if (spVirtualServerObj != null)
                {
                    try
                    {
                        // Every property is read in its own try, so a null value or failing
                        // property leaves only that column empty.
                        vs_Description = spVirtualServerObj.Description.ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        vs_URL = spVirtualServerObj.Url.ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        vs_State = spVirtualServerObj.State.ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        // The ApplicationPool column stores the pool identifier as text.
                        vs_ApplicationPool = spVirtualServerObj.ApplicationPoolId.ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        vs_Port = spVirtualServerObj.Port.ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        vs_HostName = spVirtualServerObj.HostName.ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        // SitePath goes through IisWebSiteSettings; if that object is null, the
                        // dereference throws and SitePath stays empty.
                        vs_SitePath = spVirtualServerObj.IisWebSiteSettings.Path.ToString();
                    }
                    catch
                    {
                    }
                }

                DataRow dr = _iisInfo.NewRow();
                dr["Description"] = vs_Description;
                dr["URL"] = vs_URL;
                dr["State"] = vs_State;
                dr["ApplicationPool"] = vs_ApplicationPool;
                dr["Port"] = vs_Port;
                dr["HostName"] = vs_HostName;
                dr["SitePath"] = vs_SitePath;
                _iisInfo.Rows.Add(dr);
            }

            //Sorting
            DataView dvVirtualServer;
            DataTable tblVirtualServer = _iisInfo.Clone();
            tblVirtualServer.Rows.Clear();
            dvVirtualServer = new DataView(_iisInfo);
            // Ordered by Description text ascending, e.g. "Intranet" before "Portal".
            dvVirtualServer.Sort = "Description";

            foreach (DataRowView drv in dvVirtualServer)
            {
                tblVirtualServer.ImportRow(drv.Row);
            }

            // ReturnIISInfo now returns the sorted virtual server table.
            _iisInfo = tblVirtualServer;
        }

        #endregion
    }
}
