using System;
using System.Collections.Generic;
using System.Globalization;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities.Databases;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Lorvevex.Replicator.Rules.Conditions;
using Lorvevex.Replicator.Utilities;
using Brabefen.Entities;
using System.Web;
using Brabefen.EntityOperations.SOM;
namespace Brabefen.EntityOperations
{
    /// <summary>
    /// Contains extension methods for objects related to Replication reporting.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Gets the report for the list
        /// </summary>
        /// <param name="List">Object being extended</param>
        /// <param name="Connection">Connection</param>
        /// <param name="ParentWeb">Parent web.</param>
        /// <param name="ReportOnlySpecifiedFolderFilter">if true, include items only direcly in the specified folder</param>
        public static ReplicationReport ExportReport(this ReplicatorListEntity List, IConnection Connection, ReplicatorWebEntity ParentWeb, Guid MapId, string ListRelativeURL, bool ReportOnlySpecifiedFolderFilter)
        {
            //Export rows of reports
            ListReportDS ListReport = new ListReportDS();
            // Reports for the list are filled from the content database that holds the parent
            // web's site.
            ReplicationReport rep = new ReplicationReport(MapId, 3);
            ContentDatabase ContentDatabase = (Connection as Brabefen.Connections.SOM.Connection).SharePointConfigDatabase.GetContentDatabase(ParentWeb.GetSPWeb().Site);
            ContentDatabase.GetReportItems(List, MapId, ListReport, ListRelativeURL, ReportOnlySpecifiedFolderFilter);

            //fakes out the remap url expression to allow export to work and populates URL for reports
            var l = List.GetSPList();
            rep.ListRootFolderName = l.RootFolder.Name;
            rep.ListUrl = l.RootFolder.ServerRelativeUrl;
            rep.ListCreatedTime = l.Created;

            Connection.AddReplicatorSettings(List, ParentWeb);
            // Document libraries keep their display form under /Forms while other lists keep it at
            // the root folder, so the item id can be appended to ListUrl.
            if (l.BaseType == Microsoft.SharePoint.SPBaseType.DocumentLibrary)
            {
                rep.ListUrl += "/Forms/DispForm.aspx?ID=";
            }
            else
            {
                rep.ListUrl += "/DispForm.aspx?ID=";
            }

            rep.ListReport = ListReport;
            rep.Culture = CultureInfo.CurrentCulture.Name;
            // Offset of the exporting machine at the moment of export, stored so times can be read
            // back in that zone.
            rep.ExportUTCOffset = System.TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).ToString();

            return rep;
        }

        /// <summary>
        /// Performs rule operation
        /// </summary>
        /// <param name="Field">Object being extended</param>
        /// <param name="ListItem">List item entity</param>
        /// <param name="repField">Field</param>
        /// <param name="Operator">Operator object.</param>
        /// <param name="RuleColumnValue">Rule column value</param>

        public static bool ProcessRuleOperation(this Field Field, ReplicatorListItemEntity ListItem, Field repField, RuleConditionBase.Operators Operator, string RuleColumnValue)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Rules", "Start - Field::ProcessRuleOperation");
            }

            int nCompareValue = -1;
            bool status = false;
            string strOriginalCompareValue = string.Empty;
            // Field-specific preparation yields both a numeric and an original string compare
            // value; the shared comparison then picks which to use for the operator.
            Field.PrepareRuleOperation(ListItem, repField, RuleColumnValue, out nCompareValue, out strOriginalCompareValue);

            status = RuleConditionBase.ProcessRuleCompareValue(ListItem, true, Operator, nCompareValue, strOriginalCompareValue, RuleColumnValue);

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Rules", "Field::ProcessRuleOperation", "result=" + status.ToString());
                GeneralSettings.TraceExecution("Rules", "End - Field::ProcessRuleOperation");
            }
            return status;
        }
    }
}
