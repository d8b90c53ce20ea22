/*
 * Converts a SharePoint timer job definition collection into a DataTable of TypeName, Status and
 * LastRunTime strings, one row per job, sorted by type name. The constructor stores the collection
 * and loads the table immediately; ReturnJobDefs then returns the finished table. LastRunTime is
 * converted to UTC and formatted through DateTimeConversion, and every property is read in its own
 * try so a failure leaves only that column empty.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.Data;

namespace Lorvevex.SynfoStats
{
    class JobDefinition
    {
        #region local variables

        /// <summary>
        /// Read only during construction.
        /// </summary>
        private SPJobDefinitionCollection _spJobDefCollect;
        private DataTable _jobDefs;

        #endregion

        #region constructor

        /// <summary>
        /// Load all job definitions of the given collection.
        /// </summary>
        public JobDefinition(SPJobDefinitionCollection y)
        {
            _spJobDefCollect = y;
            loadJobDefs();
        }

        #endregion

        #region properties

        /// <summary>
        /// Returns a Data Table that represents each job definition detail
        /// </summary>
        public DataTable ReturnJobDefs
        {
            get { return _jobDefs; }
        }

        #endregion

        #region Processing Functions

        /// <summary>
        /// Load all settings into the local job definition collection. 
        /// </summary>
        private void loadJobDefs()
        {
            _jobDefs = new DataTable("JobDefinitions");
            // Table schema for JobDefinition details
            DataColumn dc = new DataColumn("TypeName", System.Type.GetType("System.String"));
            _jobDefs.Columns.Add(dc);
            dc = new DataColumn("Status", System.Type.GetType("System.String"));
            _jobDefs.Columns.Add(dc);
            dc = new DataColumn("LastRunTime", System.Type.GetType("System.String"));
            _jobDefs.Columns.Add(dc);

            string job_TypeName;
            string job_Status;
            string job_LastRunTime;

            foreach (SPJobDefinition spJobDef in _spJobDefCollect)
            {
                job_TypeName = "";
                job_Status = "";
                job_LastRunTime = "";
                SPJobDefinition spJobDefObj = null;
                try
                {
                    spJobDefObj = spJobDef;
                }
                catch (Exception ex)
                {
                    string rtCode = "Unable to access SPJobDefinition object. ERROR:" + ex.ToString() + ".";

                    // The error text is put in TypeName so the failed job is still listed.
                    job_TypeName = rtCode;

                    Console.WriteLine(System.Environment.NewLine + rtCode + System.Environment.NewLine);
                }

                if (spJobDefObj != null)
                {
                    try
                    {
                        job_TypeName = spJobDefObj.TypeName;
                    }
                    catch
                    {
                    }
                    try
                    {
                        job_Status = spJobDefObj.Status.ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        // A converter is created per job; if conversion throws, LastRunTime is
                        // left empty while the other columns are kept.
                        DateTimeConversion dtc = new DateTimeConversion();
                        // ToUniversalTime runs before formatting, so the text is in UTC rather
                        // than server local time.
                        job_LastRunTime = dtc.Conversion(spJobDefObj.LastRunTime.ToUniversalTime());
                    }
                    catch
                    {
                    }
                }

                DataRow dr = _jobDefs.NewRow();
                dr["TypeName"] = job_TypeName;
                dr["Status"] = job_Status;
                dr["LastRunTime"] = job_LastRunTime;
                // No row is filtered out, so jobs whose reads all fail appear as empty rows.
                _jobDefs.Rows.Add(dr);
            }

            //Sorting
            DataView dvJobDefinitions;
            // Clone gives an empty table with the same schema to receive rows in sorted order.
            DataTable tblJobDefinitions = _jobDefs.Clone();
            tblJobDefinitions.Rows.Clear();
            dvJobDefinitions = new DataView(_jobDefs);
            // Sorted ascending by TypeName text; jobs sharing a type name end up next to each
            // other.
            dvJobDefinitions.Sort = "TypeName";

            foreach (DataRowView drv in dvJobDefinitions)
            {
                tblJobDefinitions.ImportRow(drv.Row);
            }

            // The sorted copy replaces the original table that ReturnJobDefs exposes.
            _jobDefs = tblJobDefinitions;
        }

        #endregion
    }
}
