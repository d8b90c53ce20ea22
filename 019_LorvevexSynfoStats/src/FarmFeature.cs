/*
 * Builds a DataTable of SharePoint feature definitions with Name, Version, Scope and Status string
 * columns, one row for every definition in the supplied collection, sorted by name. The
 * constructor saves the collection and loads the table right away, after which ReturnFeatures only
 * returns it. Each property is read in its own try block, so a definition whose reads fail still
 * yields a row with the affected columns left empty.
 */
using System;
using Lorvevex;
using Microsoft.SharePoint.Administration;
using System.Data;

namespace Lorvevex.SynfoStats
{
    class FarmFeature
    {
        #region local variables

        /// <summary>
        /// Used only while loadFeatures runs in the constructor.
        /// </summary>
        private SPFeatureDefinitionCollection _spFeatureDefCollect;
        private DataTable _features;

        #endregion

        #region constructor

        /// <summary>
        /// Load all feature definitions of the given collection.
        /// </summary>
        public FarmFeature(SPFeatureDefinitionCollection x)
        {
            _spFeatureDefCollect = x;
            loadFeatures();
        }

        #endregion

        #region properties

        /// <summary>
        /// Returns a Data Table that represents each feature's details
        /// </summary>
        public DataTable ReturnFeatures
        {
            get { return _features; }
        }

        #endregion

        #region Processing Functions

        /// <summary>
        /// Load all settings into the local features collection. 
        /// </summary>
        private void loadFeatures()
        {
            _features = new DataTable("Features");
            // Table schema for Features
            DataColumn dc = new DataColumn("Name", System.Type.GetType("System.String"));
            _features.Columns.Add(dc);
            dc = new DataColumn("Version", System.Type.GetType("System.String"));
            _features.Columns.Add(dc);
            dc = new DataColumn("Scope", System.Type.GetType("System.String"));
            _features.Columns.Add(dc);
            dc = new DataColumn("Status", System.Type.GetType("System.String"));
            _features.Columns.Add(dc);

            string feature_name;
            string feature_version;
            string feature_scope;
            string feature_status;

            foreach (SPFeatureDefinition spFeatureDef in _spFeatureDefCollect)
            {
                feature_name = "";
                feature_version = "";
                feature_scope = "";
                feature_status = "";
                SPFeatureDefinition spFeatureDefObj = null;
                try
                {
                    spFeatureDefObj = spFeatureDef;
                }
                catch (Exception ex)
                {
                    // The error text goes into Name so the failed item is still listed and sorts
                    // by that text.
                    string rtCode = "Unable to access SPFeatureDefinition object. ERROR:" + ex.ToString() + ".";

                    feature_name = rtCode;

                    Console.WriteLine(System.Environment.NewLine + rtCode + System.Environment.NewLine);
                }

                if (spFeatureDefObj != null)
                {
                    try
                    {
                        feature_name = spFeatureDefObj.DisplayName;
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Version, Scope and Status are stored as the text form of their values,
                        // so the table never holds typed objects.
                        feature_version = spFeatureDefObj.Version.ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        feature_scope = spFeatureDefObj.Scope.ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        feature_status = spFeatureDefObj.Status.ToString();
                    }
                    catch
                    {
                    }
                }

                DataRow dr = _features.NewRow();
                dr["Name"] = feature_name;
                dr["Version"] = feature_version;
                dr["Scope"] = feature_scope;
                dr["Status"] = feature_status;
                // No filtering: each definition adds exactly one row, even when every field is
                // empty.
                _features.Rows.Add(dr);
            }

            //Sorting
            DataView dvFeatures;
            // Clone yields an empty table with the same columns and table name, ready to take the
            // rows in sorted order.
            DataTable tblFeatures = _features.Clone();
            tblFeatures.Rows.Clear();
            dvFeatures = new DataView(_features);
            // Ascending sort by Name text; rows with an empty Name come before named ones.
            dvFeatures.Sort = "Name";

            foreach (DataRowView drv in dvFeatures)
            {
                // ImportRow copies each row's values into the new table, keeping the view's order.
                tblFeatures.ImportRow(drv.Row);
            }

            // The sorted table replaces the original, which is what ReturnFeatures returns.
            _features = tblFeatures;
        }

        #endregion
    }
}
