/*
 * Shows the status of the replication engines and, when asked, the publish server's health checks.
 * On every request, first load or postback, Page_Load calls GetStats, which binds the engine
 * status to one repeater. It shows the "no engines" label only when that status list is empty. The
 * label text is set only on the first load; postbacks keep it. Health checks are fetched only in
 * the button handler, which runs after Page_Load has rebound the engines. DisplayDateAsLocal turns
 * bound values into local dates and never throws.
 */
namespace Lorvevex.Replicator.CentralAdmin
{
    using System;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using Brabefen.Replicator;
    using Lorvevex.Replicator.WebUICommon;
    using Microsoft.SharePoint.WebControls;

    public class HealthCheckStatus : ReplicatorPage
    {
        protected ToolBar ToolBar;
        protected Repeater repeaterReplicationEngines;
        protected Label lblError;
        protected Repeater repeaterWebAppHealth;
        protected Button btnGetHealth;

        public HealthCheckStatus() : base(false, false)
        {
        }

        protected override void Page_Load(object sender, EventArgs e)
        {
            try
            {
                base.Page_Load(sender, e);
                if (!IsPostBack)
                {
                    this.lblError.Text = GetString("REPLICATOR_STATUS_ENGINE_NO_ENGINES");
                }
                GetStats();
            }
            catch
            {
                // Any failure, including one from the base load, is replaced by a
                // ReplicatorException with this fixed message, so the inner exception's details
                // are not carried along.
                throw new ReplicatorException("Status unavailable");
            }
        }


        private void GetStats()
        {
            repeaterReplicationEngines.DataSource = Replicator.GetReplicationEngineStatus();

            // An empty status array makes the "no engines" message visible; any engines hide it.
            if (Replicator.GetReplicationEngineStatus().Length == 0)
            {
                lblError.Visible = true;
            }
            else
            {
                lblError.Visible = false;
            }

            repeaterReplicationEngines.DataBind();
        }

        /// <summary>
        /// Converts the value and shifts it to local time. If either step throws, the value is
        /// converted again without the shift, and if that fails too the result is
        /// DateTime.MinValue. For example, the string "abc" fails both conversions and yields
        /// MinValue.
        /// </summary>
        protected System.DateTime DisplayDateAsLocal(object objectDateTime)
        {
            System.DateTime CalculatedDateTime = System.DateTime.MinValue;
            System.DateTime ReturnDateTime = System.DateTime.MinValue;

            try
            {
                CalculatedDateTime = Convert.ToDateTime(objectDateTime);
                ReturnDateTime = CalculatedDateTime.ToLocalTime();
            }
            catch
            {
                try
                {
                    ReturnDateTime = Convert.ToDateTime(objectDateTime);
                }
                catch
                {
                    ReturnDateTime = System.DateTime.MinValue;
                }
            }
            return ReturnDateTime;
        }


		#region Web Form Designer generated code
		
        /// <summary>
        /// OnInit Code
        /// </summary>
        /// <param name="e">EventArgs</param>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			//CODEGEN: This call is required by the ASP.NET Web Form Designer.
			InitializeComponent();
		}
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            this.Load += new System.EventHandler(this.Page_Load);
            this.btnGetHealth.Click += new EventHandler(btnGetHealth_Click);

		}
		#endregion

        /// <summary>
        /// The health-check repeater is bound only here, so the checks are queried once per click
        /// and not on other postbacks.
        /// </summary>
        private void btnGetHealth_Click(Object sender, EventArgs e)
        {
            HealthCheck[] checks = base.Replicator.GetPublishServerHealthCheckStatus();
            repeaterWebAppHealth.DataSource = checks;
            repeaterWebAppHealth.DataBind();
        }
    }
}
