/*
 * Shows the transfer jobs of all started replication engines in a grid on the Central Admin
 * monitoring page. Page_Load continues only when MonitorReplicator.LoadTabData accepts the
 * Transfers tab. It then sets localized headers and rebinds on every request, postbacks included.
 * bindTransfers collects the jobs and shows a no-transfers placeholder instead of the grid when
 * there are none. The other methods turn untyped bound values into image paths, links, names and
 * byte strings for display.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Brabefen.Diagnostics;
using Lorvevex.Replicator.WebUICommon;

namespace Lorvevex.Replicator.CentralAdmin
{
    public class MonitorReplicator_Transfers_UC : ReplicatorUserControl
    {
        protected System.Web.UI.WebControls.DataGrid dgTransfers;
        protected System.Web.UI.WebControls.PlaceHolder PlaceHolderNoTransfers;
        protected System.Web.UI.WebControls.Label lblTransfersNoRows;
        
        public MonitorReplicator_Transfers_UC() : base(WebType.CentralAdmin)
        {
        }

        /// <summary>
        /// Telemetry is recorded only on the first load, while headers and data are refreshed on
        /// every request so the grid shows the current jobs.
        /// </summary>
        protected override void Page_Load(object sender, System.EventArgs e)
        {
            if (MonitorReplicator.LoadTabData(MonitorReplicator.SelectedTabs.Transfers))
            {
                base.Page_Load(sender, e);

                if (!IsPostBack)
                {
                    ReplicatorTelemetry.MonitorReplicator_Transfers();                    
                }

                setDgTransfers();
                bindTransfers();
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
        /// Puts a job's error message as the tooltip of the status cell, index 6, but only for data
        /// rows whose message is non-empty; other row types have no TransportJob to read.
        /// </summary>
        protected void dgTransfers_ItemDataBound(object sender, System.Web.UI.WebControls.DataGridItemEventArgs e)
        {
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                TransportJob Job = (TransportJob)e.Item.DataItem;

                if (!string.IsNullOrEmpty(Job.ErrorMessage))
                {
                    e.Item.Cells[6].ToolTip = Job.ErrorMessage;
                }
            }
        }

        /// <summary>
        /// Returns "" for null, the upload image when the value's text is "UPLOAD" in any letter
        /// case, and the download image for anything else.
        /// </summary>
        public string GetTransportDirectionImage(object JobType)
        {
            string url = "images/ReplicatorDownload.png";
            if (JobType != null)
            {                
                    if (JobType.ToString().ToUpper() == "UPLOAD")
                    {
                        url = "images/ReplicatorUpload.png";
                    }
            }
            else
            {
                url = string.Empty;
            }

            return url;
        }

        /// <summary>
        /// Links to the package details page under WSSName, or returns "" for null; any other
        /// non-null value must be a ReplicationQueueItem or the cast throws.
        /// </summary>
        public string GetPackageUrl(object QueueItem)
        {
            string url = string.Empty;
            if (QueueItem != null)
            {
                ReplicationQueueItem queueItem = (ReplicationQueueItem)QueueItem;

                // The "&amp;" separators are HTML-encoded for output into markup.
                url = WSSName + "/ReplicationPackageDetails.aspx?" +
                    "VirtualServer=" + queueItem.PublishServer.ID.ToString() +
                    "&amp;" +
                    "PackageID=" + queueItem.PackageID.ToString() +
                    "&amp;" +
                    "Direction=" + queueItem.LogicalDirection.ToString();
            }

            return url;
        }

        /// <summary>
        /// Returns the name of the queue item's last transfer server, or "" for null.
        /// </summary>
        public string GetConnectionName(object QueueItem)
        {
            string name = string.Empty;
            if (QueueItem != null)
            {
                name = ((ReplicationQueueItem)QueueItem).LastTransferServer.Name;
            }

            return name;
        }



        private void setDgTransfers()
        {

            // Column 0 keeps its markup header. These indexes must match the grid's column order;
            // column 6 is also where dgTransfers_ItemDataBound sets its tooltip.
            this.dgTransfers.Columns[1].HeaderText = GetString("REPLICATOR_STATUS_TRANSFERS_SCOPE_HDR");
            this.dgTransfers.Columns[2].HeaderText = GetString("REPLICATOR_STATUS_TRANSFERS_ENGINE_HDR");
            this.dgTransfers.Columns[3].HeaderText = GetString("REPLICATOR_STATUS_TRANSFERS_TYPE_HDR");
            this.dgTransfers.Columns[4].HeaderText = GetString("REPLICATOR_STATUS_TRANSFERS_PROGRESS_HDR");
            this.dgTransfers.Columns[5].HeaderText = GetString("REPLICATOR_STATUS_TRANSFERS_ETA_HDR");
            this.dgTransfers.Columns[6].HeaderText = GetString("REPLICATOR_STATUS_TRANSFERS_STATUS_HDR");
            this.dgTransfers.Columns[7].HeaderText = GetString("REPLICATOR_STATUS_TRANSFERS_PACKAGE_HDR");
            this.lblTransfersNoRows.Text = GetString("REPLICATOR_STATUS_TRANSFERS_NO_TRANSFERS");
        }

        /// <summary>
        /// API to convert a byte count into a readable unit.
        /// </summary>
        /// <param name="ByteCount">bytes</param>
        /// <param name="includeSuffix"> true/false</param>
        /// <returns>suffix value + Byte Unit</returns>
        protected String BytesToString(long ByteCount, bool includeSuffix)
        {
            String output = String.Empty;
            String[] suffix = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            // Zero returns "0B" early, with no space and even when includeSuffix is false, which
            // also keeps Math.Log away from zero.
            if (ByteCount == 0)
                return "0" + suffix[0];
            long absByteCount = Math.Abs(ByteCount);

            // The unit index is the floor of the base-1024 logarithm. For example, 1536 bytes
            // gives a log of about 1.06, so index 1 and value 1536/1024 = 1.5, printed as "1.5
            // KB". A negative count uses its absolute value and gets the sign back, so -2048 gives
            // "-2 KB".
            int arrayIndex = Convert.ToInt32(Math.Floor(Math.Log(absByteCount, 1024)));
            double value = Math.Round(absByteCount / Math.Pow(1024, arrayIndex), 1);

            // ToString uses the current culture, so the decimal separator follows that culture.
            output = (Math.Sign(ByteCount) * value).ToString();
            if (includeSuffix)
            {
                output += " ";
                output += suffix[arrayIndex];
            }
            return output;
        }

        /// <summary>
        /// API to get the transfer ratio (As bytes completed / Total bytes).
        /// </summary>
        /// <param name="ByteCount1">bytes electronically transferred</param>
        /// <param name="ByteCount2">tota bytes to be transferred</param>
        /// <returns>as %age</returns>
        protected String GetTransportJobRatio(object ByteCount1, object ByteCount2)
        {
            // Both arguments are printed with their own suffix, for example
            // 524288 and 1048576 give "512 KB/1 MB".
            long total = (long)Convert.ToDouble(ByteCount1);
            // Both values pass through double before the cast to long, so fractional inputs are
            // truncated.
            long transfered = (long)Convert.ToDouble(ByteCount2);
            return BytesToString(total, true) + "/" + BytesToString(transfered, true);
        }

        /// <summary>
        /// Gathers jobs only from engines in the Started state. The grid is bound even when the
        /// list is empty; the placeholder is shown in its place then.
        /// </summary>
        protected void bindTransfers()
        {
            ArrayList jobs = new ArrayList();
            foreach (ReplicationEngine engine in Replicator.ReplicationEngines)
            {
                if (engine.State == ReplicationEngine.EngineState.Started)
                {
                    foreach (TransportJob job in engine.TransportJobs)
                    {
                        jobs.Add(job);
                    }
                }
            }

            if (jobs.Count == 0)
            {
                this.PlaceHolderNoTransfers.Visible = true;
                this.dgTransfers.Visible = false;
            }
            else
            {
                this.PlaceHolderNoTransfers.Visible = false;
                this.dgTransfers.Visible = true;
            }

            this.dgTransfers.DataSource = jobs;
            this.dgTransfers.DataBind();
        }


    }
}
