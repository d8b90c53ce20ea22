/*
 * Fills the KPI tab of the replicator monitor, only on a first load and only when the parent
 * monitor says the KPI tab's data should load. On an administrative farm with the elite license
 * features, the admin display lists the per-farm results from AdminFarmStatusKPISetsResult, and a
 * chosen entry is shown in the detail display instead. Any other farm shows its local KPI set,
 * with the admin farm name when one is configured.
 */
using System;
using System.Web.UI.WebControls;
using Lorvevex.Common;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.WebUICommon;
using Brabefen.Diagnostics;
using Brabefen.Replicator.KPI;
using Brabefen.KPI.Resultant;

namespace Lorvevex.Replicator.CentralAdmin
{
    /// <summary>
    /// Represents the KPI tab in the Monitor Replicator page of the CentralAdmin web application
    /// </summary>
    public class MonitorReplicator_KPI_UC : ReplicatorUserControl
    {
        protected KPIDisplay ucKPIDisplay;
        protected AdminKPIDisplay ucAdminKPIDisplay;
        protected Label lblKPIDisplayTitle;
        protected Panel pnlAdminFarmName;
        protected Label lblAdminFarmName;
        protected Label lblHealthStatusLastUpdated;
        protected PlaceHolder PlaceHolderNoKpis;
        protected Label lblKpiNoRows;

        /// <summary>
        /// Cache for AdminFarmStatusKPISetsResult: null until the property is first read, then
        /// reused for the life of this control instance.
        /// </summary>
        private KPIResultantSet _adminFarmStatusKPISetsResultant;

        /// <summary>
        /// public constructor
        /// </summary>
        public MonitorReplicator_KPI_UC() : base(WebType.CentralAdmin) { }

        /// <summary>
        /// OnLoad event for the Page
        /// </summary>
        /// <param name="sender">The object that sent this event</param>
        /// <param name="e">Event Data</param>
        protected override void Page_Load(object sender, EventArgs e)
        {
            // Nothing below runs unless the parent monitor page reports that the KPI tab's data is
            // to be loaded.
            if (MonitorReplicator.LoadTabData(MonitorReplicator.SelectedTabs.KPI))
            {
                base.Page_Load(sender, e);
                if (!IsPostBack)
                {
                    ReplicatorTelemetry.MonitorReplicator_Summary();
                    using (Replicator replicator = new Replicator())
                    {
                        ReplicatorKPISet kpiSet = null;
                        // Elite mode needs both an enterprise license and the
                        // filters-and-farm-settings bulk upload feature; without either, even an
                        // admin farm takes the local-farm branch.
                        bool isEliteMode = false;
                        //lets check if filters and farm settings bulk upload is available - if so, admin farm is available
                        if (((LorvevexLicense)replicator.License).EnterpriseLicense 
                            && ((LorvevexLicense)replicator.License).IsEnabledFeature(LicenseFeatureType.FiltersAndFarmSettingsBulkUpload))
                        {
                            isEliteMode = true;
                        }
                        
                        if (replicator.IsAdminFarm && isEliteMode)
                        {
                            ucAdminKPIDisplay.Visible = true;
                            if (AdminFarmStatusKPISetsResult != null)
                            {
                                ucAdminKPIDisplay.KPIs = AdminFarmStatusKPISetsResult;
                            }
                            // A value of -1 means no admin KPI set is chosen, so the list stays
                            // visible and kpiSet stays null.
                            int selectedKPIIndex = ucAdminKPIDisplay.SelectedAdminKPISet;
                            if (selectedKPIIndex != -1)
                            {
                                // The index is applied to AdminFarmStatusKPISetsResult, ordered by
                                // the status sort with the current farm administrator's entry
                                // moved first; that entry's Id then picks the stored admin KPI
                                // set.
                                Guid kpiID = AdminFarmStatusKPISetsResult[selectedKPIIndex].Id;
                                kpiSet = replicator.AdminFarmStatusKPISets.GetKPISetByID(kpiID);
                                // Hiding the list leaves only the detail display, which the block
                                // below fills from the chosen set.
                                ucAdminKPIDisplay.Visible = false;
                            }
                        }
                        else
                        {
                            // The admin farm name panel is shown only when a name is configured.
                            if (!string.IsNullOrEmpty(replicator.AdministrativeFarmSettings.AdminFarmName))
                            {
                                lblAdminFarmName.Text = ResourceText.GetString("REPLICATOR_STATUS_SUMMARY_ADMINISTRATIVE_FARM_NAME",
                                                                               replicator.AdministrativeFarmSettings.AdminFarmName);
                                pnlAdminFarmName.Visible = true;
                            }
                            kpiSet = replicator.LocalFarmStatusKPISet;
                        }
                        if (kpiSet != null)
                        {
                            string farmName = !string.IsNullOrEmpty(replicator.FarmFriendlyName) ? replicator.FarmFriendlyName : Environment.MachineName;
                            // The set's own name is used unless it equals one of the two default
                            // set names; then the farm's friendly name, or the machine name when
                            // that is empty, is used. Example: the local default set on a farm
                            // without a friendly name is titled with the machine name.
                            string overallHealthName = !kpiSet.Name.Equals(ResourceText.GetString("CURRENT_FARM_ADMINISTRATOR_KPI_SET_NAME"))
                                                       && !kpiSet.Name.Equals(ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_NAME"))
                                                           ? kpiSet.Name
                                                           : farmName;

                            lblKPIDisplayTitle.Text = GetString("REPLICATOR_STATUS_SUMMARY_REPLICATOR_HEALTH", overallHealthName);
                            ucKPIDisplay.Visible = true;
                            PlaceHolderNoKpis.Visible = false;
                            string statusLastUpdatedString = GetString("REPLICATOR_STATUS_UPDATE_PENDING");
                            // A LastEvaluated equal to the SQL minimum date counts as never
                            // evaluated, so the pending text stays; otherwise the local time is
                            // shown.
                            if (kpiSet.LastEvaluated != (DateTime)System.Data.SqlTypes.SqlDateTime.MinValue)
                            {
                                DateTime lastUpdatedTime = kpiSet.LastEvaluated.ToLocalTime();
                                statusLastUpdatedString = GetString("REPLICATOR_STATUS_LAST_UPDATED", lastUpdatedTime.ToString("MM-dd-yyyy h:mm tt"));
                            }
                            lblHealthStatusLastUpdated.Text = statusLastUpdatedString;
                            ucKPIDisplay.KPIs = kpiSet.KPIResults;
                            // Binds this control and its child controls so both displays render
                            // the values just assigned.
                            DataBind();
                            return;
                        }
                        // An admin farm with a null set gets no message here; in elite mode the
                        // admin list is what remains visible.
                        if (kpiSet == null && !replicator.IsAdminFarm)
                        {
                            lblKpiNoRows.Text = GetString("REPLICATOR_STATUS_KPI_NO_KPIS");
                            PlaceHolderNoKpis.Visible = true;
                            ucKPIDisplay.Visible = false;
                        }
                    }
                }
            }
        }

        public KPIResultantSet AdminFarmStatusKPISetsResult
        {
            get
            {
                // Built on the first read only; later reads return the cached set even if the
                // stored KPI sets change meanwhile.
                if (_adminFarmStatusKPISetsResultant == null)
                {
                    // The replicator is disposed once the set is built; only the KPI result
                    // objects are kept.
                    Replicator replicator = new Replicator();
                    using (replicator)
                    {
                        _adminFarmStatusKPISetsResultant = new KPIResultantSet(KPIConstants.KPI_SET_REPLICATOR_STATUS_ID,
                                                                               ResourceText.GetString("ADMINISTRATIVE_FARM_KPI_SET_RESULT_NAME"),
                                                                               replicator.AdministrativeFarmSettings.AdminFarmName);
                        KPIResultantSet currentFarmAdminKPIResults = null;
                        foreach (ReplicatorKPISet kpiSet in replicator.AdminFarmStatusKPISets)
                        {
                            // A set whose name matches the current-farm administrator resource
                            // string is renamed to it and remembered; if several match, the last
                            // one wins.
                            if (kpiSet.Name.Equals(ResourceText.GetString("CURRENT_FARM_ADMINISTRATOR_KPI_SET_NAME")))
                            {
                                kpiSet.KPIResults.Name = ResourceText.GetString("CURRENT_FARM_ADMINISTRATOR_KPI_SET_NAME");
                                currentFarmAdminKPIResults = kpiSet.KPIResults;
                            }
                            _adminFarmStatusKPISetsResultant.Add(kpiSet.KPIResults);
                        }
                        _adminFarmStatusKPISetsResultant.SortByStatus(false);
                        if (currentFarmAdminKPIResults != null)
                        {
                            // After the status sort, the current farm administrator's results move
                            // to the front, so that entry leads whatever its status.
                            _adminFarmStatusKPISetsResultant.MoveElementAtBegin(currentFarmAdminKPIResults);
                        }
                    }
                }
                return _adminFarmStatusKPISetsResultant;
            }
        }

        #region Web Form Designer generated code
        /// <summary>
        /// Raises the <see cref="E:System.Web.UI.Control.Init" /> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs" /> that contains the event data.</param>
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
		
        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {    
            this.Error += new System.EventHandler(this.Page_Error);
            this.Unload += new System.EventHandler(this.Page_Unload);
            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion
    }
}
