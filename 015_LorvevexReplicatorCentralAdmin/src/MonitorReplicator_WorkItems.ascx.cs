/*
 * Shows running work items and all replication engines in two grids on the Central Admin
 * monitoring page. Page_Load continues only when MonitorReplicator.LoadTabData accepts the Working
 * tab. It then reads the Debug query flag and sets headers and binds both grids on every request.
 * The flag shows two sequence columns and adds "Debug=1" to links built during binding, so it must
 * be read before setDgWorkItems and the bind calls. The other helpers turn untyped bound values
 * into images, links and text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Brabefen.Diagnostics;
using Lorvevex.Replicator.WebUICommon;

namespace Lorvevex.Replicator.CentralAdmin
{
	public class MonitorReplicator_WorkItems_UC : ReplicatorUserControl 
    {
        protected System.Web.UI.WebControls.DataGrid dgWorkItems;
        protected System.Web.UI.WebControls.DataGrid dgEngines;
        protected System.Web.UI.WebControls.Label lblEnginesNoRows;
        protected System.Web.UI.WebControls.Label lblWorkItemsNoRows;
        protected System.Web.UI.WebControls.PlaceHolder PlaceHolderNoEngines;
        protected System.Web.UI.WebControls.PlaceHolder PlaceHolderNoWorkItems;

        /// <summary>
        /// Set in Page_Load; it stays false unless the "Debug" query value parses to exactly 1.
        /// </summary>
        private bool _debugMode = false;

        public MonitorReplicator_WorkItems_UC() : base(WebType.CentralAdmin)
        {
        }

        protected override void Page_Load(object sender, System.EventArgs e)
        {
            if (MonitorReplicator.LoadTabData(MonitorReplicator.SelectedTabs.Working))
            {
                base.Page_Load(sender, e);

                try
                {
                    // int.Parse throws for a missing or non-numeric value, and the empty catch
                    // then leaves _debugMode false.
                    _debugMode = (int.Parse(Request.QueryString["Debug"]) == 1);
                }
                catch
                {}

                if (!IsPostBack)
                {
                    ReplicatorTelemetry.MonitorReplicator_WorkItems();
                }

                // Order matters: headers and column visibility are set before each grid binds, and
                // both depend on _debugMode having been read above.
                setDgWorkItems();
                bindWorkItems();

                setDgEngines();
                bindEngines();
            }
        }




        #region Web Form Designer generated code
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
			this.Error += new System.EventHandler(Page_Error);
			this.Unload += new System.EventHandler(Page_Unload);
			this.Load += new System.EventHandler(Page_Load);

		}
        #endregion        

        /// <summary>
        /// Returns "" for null, the outbound image for ReplicationDirection.Outbound, and the
        /// inbound image for every other direction; a non-null value of another type makes the cast
        /// throw.
        /// </summary>
        public string GetPackageDirectionImage(object Direction)
        {
            string url = "images/ReplicatorPackageInbound.png";
            if (Direction != null)
            {
                if ((Brabefen.Replicator.Interfaces.ReplicationDirection)Direction == Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound)
                {
                    url = "images/ReplicatorPackageOutbound.png";
                }
            }
            else
            {
                url = string.Empty;
            }

            return url;
        }


        /// <summary>
        /// Builds a link to MonitorPackages.aspx sorted by sequence number ascending, preselecting
        /// the given sequence key and the item's direction; if either argument is null it returns
        /// "". Only the sequence key is URL-encoded; the other values are an ID and an enum name
        /// added as their ToString text.
        /// </summary>
        public string GetMonitorUrl(object QueueItem, object SequeunceKey)
        {
            string url = string.Empty;
            if (SequeunceKey != null && QueueItem != null)
            {
                ReplicationQueueItem queueItem = (ReplicationQueueItem)QueueItem;

                url = "MonitorPackages.aspx?" +
                    "WebApplicationId=" + queueItem.PublishServer.ID.ToString() +
                    "&amp;" +
                    "SORTEXPRESSION=SequenceNumber" +
                    "&amp;" +
                    "SORTDIRECTION=ASC" +
                    "&amp;" +
                    "SELECTEDSEQUENCEKEY=" + this.Server.UrlEncode(SequeunceKey.ToString()) +
                    "&amp;" +
                    "SELECTEDDIRECTION=" + queueItem.LogicalDirection.ToString();

                if (_debugMode)
                {
                    // This separator is a bare "&", while the ones before it are "&amp;".
                    url += "&Debug=1";
                }
            }
            else
            {
                url = string.Empty;
            }

            return url;
        }

        /// <summary>
        /// Returns the direction's enum name, or "n/a" for null.
        /// </summary>
        protected string GetReplicationDirection(object Direction)
        {
            string directionDescription = "n/a";
            if (Direction != null)
            {
                directionDescription = ((Brabefen.Replicator.Interfaces.ReplicationDirection)Direction).ToString();
            }

            return directionDescription;

        }

        /// <summary>
        /// Returns the family's Name, or "n/a" for null.
        /// </summary>
        protected string GetMapfamilyName(object ReplicationMapFamily)
        {
            string name = "n/a";
            if (ReplicationMapFamily != null)
            {
                name = ((Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily)ReplicationMapFamily).Name;
            }

            return name;
        }


        /// <summary>
        /// Lists every classification on the publishing server whose QueueNumber matches the
        /// package's classification, joined with ", ". For example, two classifications named A and
        /// B both on queue 3 give "A, B". No match or a null item gives "".
        /// </summary>
        protected string GetClassification(object QueueItem)
        {
            string name = string.Empty;
            if (QueueItem != null)
            {
                ReplicationQueueItem queueItem = (ReplicationQueueItem)QueueItem;
                
                int classification = queueItem.ReplicationPackage.Classification.QueueNumber;

                foreach (Lorvevex.Replicator.Classification currentClassification in queueItem.PublishServer.Classifications)
                {
                    if (currentClassification.QueueNumber == classification)
                    {
                        if (!string.IsNullOrEmpty(name))
                        {
                            name += ", ";
                        }

                        name += currentClassification.Name;
                    }
                }
            }

            return name;
        }


        /// <summary>
        /// Builds the same package-details link as the transfers control, adding "&amp;Debug=1" in
        /// debug mode; unlike GetMonitorUrl it returns "" only for a null item.
        /// </summary>
        protected string GetPackageUrl(object QueueItem)
        {
            string url = string.Empty;
            if (QueueItem != null)
            {
                ReplicationQueueItem queueItem = (ReplicationQueueItem)QueueItem;

                url = WSSName + "/ReplicationPackageDetails.aspx?" +
                    "VirtualServer=" + queueItem.PublishServer.ID.ToString() +
                    "&amp;" +
                    "PackageID=" + queueItem.PackageID.ToString() +
                    "&amp;" +
                    "Direction=" + queueItem.LogicalDirection.ToString();

                if (_debugMode)
                {
                    url += "&Debug=1";
                }
            }

            return url;
        }

        /// <summary>
        /// Parses the bound value's text as a bool. "True" in any letter case gives the utility
        /// role text, then ", ", then the package-processing text. Any other text gives only the
        /// package-processing text, and null gives "".
        /// </summary>
        protected string GetEngineRoles(object UtilityEngine)
        {
            bool utilityBool = false;
            string engineRoles = string.Empty;
            if (UtilityEngine != null)
            {
                bool.TryParse(UtilityEngine.ToString(), out utilityBool);
                    if (utilityBool)
                    {
                        engineRoles += Lorvevex.Replicator.Utilities.ResourceText.GetString("REPLICATOR_STATUS_ENGINE_UTILITY");
                        engineRoles += ", ";
                    }

                    engineRoles += Lorvevex.Replicator.Utilities.ResourceText.GetString("REPLICATOR_STATUS_ENGINE_PACKAGE_PROCESSING");
            }


            return engineRoles;
        }

        /// <summary>
        /// These column indexes must match the engine grid's column order.
        /// </summary>
        private void setDgEngines()
        {
            this.dgEngines.Columns[0].HeaderText = GetString("REPLICATOR_STATUS_ENGINE_NAME_HDR");
            this.dgEngines.Columns[1].HeaderText = GetString("REPLICATOR_STATUS_ENGINE_RUNNING_HDR");
            this.dgEngines.Columns[2].HeaderText = GetString("REPLICATOR_STATUS_ENGINE_LAST_PING_TIME_HDR");
            this.dgEngines.Columns[3].HeaderText = GetString("REPLICATOR_STATUS_ENGINE_SERVICES_HDR");
            this.lblEnginesNoRows.Text = GetString("REPLICATOR_STATUS_ENGINE_NO_ENGINES");
        }

        private void setDgWorkItems()
        {
            this.dgWorkItems.Columns[1].HeaderText = GetString("REPLICATOR_STATUS_WORK_ITEMS_SCOPE_HDR");
            this.dgWorkItems.Columns[2].HeaderText = GetString("REPLICATOR_STATUS_WORK_ITEMS_CLASSIFICATION_HDR");
            this.dgWorkItems.Columns[3].HeaderText = GetString("REPLICATOR_STATUS_WORK_ITEMS_RUNNING_FOR_HDR");
            this.dgWorkItems.Columns[4].HeaderText = GetString("REPLICATOR_STATUS_WORK_ITEMS_ENGINE_HDR");
            this.dgWorkItems.Columns[5].HeaderText = GetString("REPLICATOR_STATUS_WORK_ITEMS_DIRECTION_HDR");
            this.dgWorkItems.Columns[6].HeaderText = GetString("REPLICATOR_STATUS_WORK_ITEMS_PACKAGE_HDR");
            this.dgWorkItems.Columns[7].HeaderText = GetString("SEQUENCE_KEY");
            this.dgWorkItems.Columns[8].HeaderText = GetString("SEQUENCE_NUMBER");
            this.lblWorkItemsNoRows.Text = GetString("REPLICATOR_STATUS_ENGINE_NO_WORKITEMS");

            // The sequence key and sequence number columns, 7 and 8, appear only in debug mode.
            if (_debugMode)
            {
                dgWorkItems.Columns[7].Visible = true;
                dgWorkItems.Columns[8].Visible = true;
            }
            else
            {
                dgWorkItems.Columns[7].Visible = false;
                dgWorkItems.Columns[8].Visible = false;
            }
        }

        protected void dgWorkItems_ItemDataBound(object sender, System.Web.UI.WebControls.DataGridItemEventArgs e)
        {
            //Add created time as tool tip to the running time cell
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                Lorvevex.Replicator.WorkItems.WorkItem wi = (Lorvevex.Replicator.WorkItems.WorkItem)e.Item.DataItem;

                System.Web.UI.WebControls.TableCell runningTimeCell = e.Item.Cells[3];
                // ToLocalTime uses the server's time zone; a value of kind Unspecified is treated
                // as UTC, and one already Local comes back unchanged.
                DateTime dt = wi.CreatedTime;
                dt = dt.ToLocalTime();
                runningTimeCell.ToolTip = dt.ToString();
            }
        }

        protected void dgEngines_ItemDataBound(object sender, System.Web.UI.WebControls.DataGridItemEventArgs e)
        {
            //Show the engine state as image and tool tip
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                // The engine is looked up by name, taken from the trimmed text of the first
                // control in cell 0; that control must be a DataBoundLiteralControl or the cast
                // throws.
                ReplicationEngine engine = this.Replicator.ReplicationEngines[((System.Web.UI.DataBoundLiteralControl)e.Item.Cells[0].Controls[0]).Text.Trim()];
                System.Web.UI.WebControls.Image imgEnabled = (System.Web.UI.WebControls.Image)e.Item.FindControl("imgEnabled");

                // When the lookup yields null, the image keeps its markup settings.
                if (engine != null)
                {
                    // Only the Started state counts as enabled; every other state gets the
                    // disabled image.
                    if (engine.State == ReplicationEngine.EngineState.Started)
                    {
                        imgEnabled.ImageUrl = "images/ReplicatorEnabled.png";
                        imgEnabled.ToolTip = GetString("ENABLED");
                    }
                    else
                    {
                        imgEnabled.ImageUrl = "images/ReplicatorDisabled.png";
                        imgEnabled.ToolTip = GetString("DISABLED");
                    }
                }
            }
        }

        /// <summary>
        /// Gathers work items only from engines in the Started state. An empty list hides the grid
        /// and shows the placeholder, and the grid is still bound.
        /// </summary>
        protected void bindWorkItems()
        {
            ArrayList workItems = new ArrayList();
            foreach (ReplicationEngine engine in Replicator.ReplicationEngines)
            {
                if (engine.State == ReplicationEngine.EngineState.Started)
                {
                    foreach (Lorvevex.Replicator.WorkItems.WorkItem workItem in engine.WorkItems)
                    {
                        workItems.Add(workItem);
                    }
                }
            }

            if (workItems.Count == 0)
            {
                this.dgWorkItems.Visible = false;
                this.PlaceHolderNoWorkItems.Visible = true;
            }
            else
            {
                this.dgWorkItems.Visible = true;
                this.PlaceHolderNoWorkItems.Visible = false;
            }

            this.dgWorkItems.DataSource = workItems;
            this.dgWorkItems.DataBind();
        }

        /// <summary>
        /// Lists every engine whatever its state, so stopped engines appear too, with the disabled
        /// image from dgEngines_ItemDataBound.
        /// </summary>
        protected void bindEngines()
        {
            
            List<ReplicationEngine> engines = new List<ReplicationEngine>();
            foreach (ReplicationEngine engine in Replicator.ReplicationEngines)
            {
                engines.Add(engine);
            }

            if (engines.Count == 0)
            {
                this.dgEngines.Visible = false;
                this.PlaceHolderNoEngines.Visible = true;
            }
            else
            {
                this.dgEngines.Visible = true;
                this.PlaceHolderNoEngines.Visible = false;
            }

            this.dgEngines.DataSource = engines;
            this.dgEngines.DataBind();
            
        }
        
    }
}
