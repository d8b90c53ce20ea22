/*
 * Lists the publish server's classifications in a grid, with toolbar actions to add one, delete
 * the checked ones or make one the default. The grid is bound on the first request through
 * OnContextChange and rebound after each delete or set-default action. When no enabled publish
 * server exists, the toolbar is hidden and an error panel is shown instead. Deletion takes two
 * round trips: the Delete button only opens a confirmation box, and the next postback carries the
 * answer in a form field that Page_Load reads before running the deletion. Each row identifies its
 * classification through a hidden text box holding its GUID, next to the row's checkbox in the
 * first cell.
 */
using System;
using System.Web.UI.WebControls;

using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using Brabefen.Diagnostics;
using Lorvevex.Replicator;

namespace Lorvevex.Replicator.CentralAdmin
{
    public class ManageClassifications : ReplicatorGridPage
    {
        #region Protected Variables

        protected System.Web.UI.WebControls.Panel pnlErrorMessage;
        protected System.Web.UI.WebControls.Image imgErrors;
        protected System.Web.UI.WebControls.Label lblErrorMessage;

        /// <summary>
        /// SharePoint toolbar holding the classification buttons.
        /// </summary>
        protected ToolBar Toolbar;

        /// <summary>
        /// SharePoint toolbar button for adding a new classification.
        /// </summary>
        protected ToolBarButton btnAddClassification;

        /// <summary>
        /// SharePoint toolbar button for deleting selected classifications.
        /// </summary>
        protected ToolBarButton btnDeleteClassification;

        /// <summary>
        /// SharePoint toolbar button for setting selected classification to be the default.
        /// </summary>
        protected ToolBarButton btnSetDefault;

        /// <summary>
        /// SharePoint gridview to display the classifications.
        /// </summary>
        protected SPGridView gvClassifications;

        /// <summary>
        /// SharePoint message box to display confirmation for deleted classification.
        /// </summary>
        protected msgBox mbConfirm;

        #endregion Protected Variables

        #region Private Variables

        /// <summary>
        /// IDs of the checkbox and the hidden ID text box looked up in each row's first cell; they
        /// must match the grid's template.
        /// </summary>
        private const string CHKSELECTED = "chkSelected";
        private const string TXTINTERNALID = "txtInternalId";
        /// <summary>
        /// Arguments put into the no-selection message when Set as default is pressed with nothing
        /// checked.
        /// </summary>
        private const string SETDEFAULT = "Set as default";
        private const string CLASSIFICATION = "Classification";

        #endregion Private Variables

        #region Event Handling

        /// <summary>
        /// raise event OnInit
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            InitializeComponent();
        }


        private void InitializeComponent()
        {
            btnDeleteClassification.Click += new System.EventHandler(this.btnDeleteClassifications_Click);
            btnAddClassification.Click += new System.EventHandler(this.btnAddClassifications_Click);
            btnSetDefault.Click += new System.EventHandler(this.btnSetDefault_Click);

            gvClassifications.RowDataBound += new GridViewRowEventHandler(gvClassifications_DataBindings);
        }

        /// <summary>
        /// Handle page load event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void Page_Load(object sender, System.EventArgs e)
        {
            base.Page_Load(sender, e);

            if (IsPostBack)
            {
                msgBox.Results messageBoxResult = msgBox.Results.Cancel;
                try
                {
                    // An answer that is missing or is not a name of msgBox.Results makes
                    // Enum.Parse throw. The empty catch leaves the result at Cancel, so only an
                    // explicit OK deletes anything.
                    messageBoxResult = (msgBox.Results)Enum.Parse(typeof(msgBox.Results), Request.Form["MsgBoxConfirmation"]);
                }
                catch { }

                if (messageBoxResult == msgBox.Results.OK)
                {
                    // Deletion acts on the rows checked in the form posted back with the
                    // confirmation.
                    deleteClassification();
                }                    
            }
            else
            {
                // Telemetry is recorded only on the first request, not on postbacks.
                ReplicatorTelemetry.AppManagement_ManageClassifications();
            }
        }

        /// <summary>
        /// Load text resources.
        /// </summary>
        protected override void configureResources()
        {
            base.configureResources();

            btnAddClassification.Text = GetString("ADD_CLASSIFICATION");
            btnDeleteClassification.Text = GetString("DELETE_CLASSIFICATION");
            btnSetDefault.Text = GetString("MNGCLS_SET_DEFAULT_GROUP_LINK");

            // Headers are set by position, so columns 0 to 5 must stay in this order in the grid;
            // column 0 holds the selection checkbox and gets no header.
            gvClassifications.Columns[0].HeaderText = String.Empty;
            gvClassifications.Columns[1].HeaderText = GetString("ID");
            gvClassifications.Columns[2].HeaderText = GetString("NAME");
            gvClassifications.Columns[3].HeaderText = GetString("QUEUENUMBER");
            gvClassifications.Columns[4].HeaderText = GetString("USE_SECONDARY_URL");
            gvClassifications.Columns[5].HeaderText = GetString("DEFAULT");
        }
        #endregion Event Handling

        #region Event Handler

        /// <summary>
        /// Bind classifications on context change.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void OnContextChange(object sender, EventArgs e)
        {
            base.OnContextChange(sender, e);
            // Only the first request binds here; postbacks rebind only after a delete or
            // set-default action.
            if (!IsPostBack)
            {
                bindClassifications();
            }
        }
 
        /// <summary>
        /// Bind list of classifications.
        /// </summary>
        protected void bindClassifications()
        {
            lblErrorMessage.Text = "";

            // A missing or disabled publish server leaves the grid unbound and shows the
            // configuration message instead.
            if (null != PublishServer && PublishServer.Enabled)
            {
                PublishServer.Classifications.Refresh(true);
                gvClassifications.DataSource = PublishServer.Classifications;
                gvClassifications.DataBind();
            }
            else
            {
                lblErrorMessage.Text += (lblErrorMessage.Text.Length > 0 ? "<br/>" : "") + GetString("LOCAL_SERV_SETTTINGS_MUST_BE_CONFIG_FIRST");
            }

            // With no error, Add is shown and Set default and Delete appear only when the grid has
            // rows. With an error, all three are hidden and the error panel is shown.
            if (string.IsNullOrEmpty(lblErrorMessage.Text))
            {
                btnAddClassification.Visible = true;
                setVisibleToolBarButtons(gvClassifications.Rows.Count > 0, new ToolBarButton[] { btnSetDefault, btnDeleteClassification });
                pnlErrorMessage.Visible = false;
            }
            else
            {
                btnAddClassification.Visible = false;
                setVisibleToolBarButtons(false, new ToolBarButton[] { btnSetDefault, btnDeleteClassification });
                pnlErrorMessage.Visible = true;
            }
        }

        /// <summary>
        /// Handle 'Add' button in toolbar to redirect to classification configuration page.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnAddClassifications_Click(object sender, System.EventArgs e)
        {
            // Leaves this page for the classification configuration page; DoNotEncodeUrl passes
            // the path as written.
            SPUtility.Redirect("/_admin/Lorvevex/Replicator/ConfigClassification.aspx", SPRedirectFlags.DoNotEncodeUrl, Context);
        }

        /// <summary>
        /// Handle 'Delete' button in toolbar to delete selected classificaions with confirmation.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnDeleteClassifications_Click(object sender, System.EventArgs e)
        {
            // With nothing checked, an alert is shown and no confirmation box opens. Otherwise the
            // deletion waits for the postback that returns the box's answer to Page_Load.
            if (!checkForSelectedRows(gvClassifications))
            {
                generateAlert(GetString("ALERT_DELETE_CLASSIFICATION_NO_SELECTIONS_MADE"));
                return;
            }

            mbConfirm.confirm(GetString("CONFIRM_CLASSIFICATION_DELETE"), String.Empty);
        }

        /// <summary>
        /// Delete selected classifications.
        /// </summary>
        private void deleteClassification()
        {
            bool isSelectedClassificationDefault = false;
            bool isSelectedClassificationUsed = false;
            string selectedClassificationName = String.Empty;
            string classificationInUseMessage = String.Empty;

            // Each row's ID text is parsed before its checkbox is tested, so every row, checked or
            // not, must hold a valid GUID.
            foreach (GridViewRow gvr in gvClassifications.Rows)
            {
                CheckBox chkSelected = (CheckBox)gvr.Cells[0].FindControl(CHKSELECTED);
                TextBox txtInternalId = (TextBox)gvr.Cells[0].FindControl(TXTINTERNALID);
                
                Guid internalId = new Guid(txtInternalId.Text);

                if (chkSelected.Checked)
                {
                    var c = PublishServer.Classifications[internalId];
                    selectedClassificationName = c.Name;

                    // A default classification stops the loop at once. Rows checked before it are
                    // already deleted and those after are left alone, e.g. checking A, B (default)
                    // and C deletes only A.
                    if (c.Default)
                    {
                        isSelectedClassificationDefault = true;
                        break;
                    }

                    // A non-empty list of map families using the classification also stops the
                    // loop; that text and the classification's name go into the alert.
                    classificationInUseMessage = c.MapFamiliesUsingClassification;
                    if (!String.IsNullOrEmpty(classificationInUseMessage))
                    {
                        break;
                    }

                    // A classification used by a system map family is kept, but the loop goes on
                    // to later rows; an alert follows afterwards.
                    if (c.SystemMapFamilyUsingClassification)
                    {
                        isSelectedClassificationUsed = true;
                    }
                    else
                    {
                        c.Delete();
                    }
                }
            }
            // Rebinds before alerting so the grid drops the deleted rows. Only one alert is shown,
            // preferring the default case, then the map-family case, then the system case.
            bindClassifications();

            if (isSelectedClassificationDefault)
            {
                generateAlert(GetString("CANNOT_DELETE_DEFAULT_CLASSIFICATION"));
            }
            else if (!String.IsNullOrEmpty(classificationInUseMessage))
            {
                generateAlert(GetString("CANNOT_DELETE_CLASSIFICATION_USED_MAP_FAMILY", selectedClassificationName, classificationInUseMessage));
            }
            else if (isSelectedClassificationUsed)
            {
                generateAlert(GetString("CANNOT_DELETE_CLASSIFICATION_SYSTEMMF"));
            }
        }

        /// <summary>
        /// Handle 'Set as default' button in toolbar to set default classification.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSetDefault_Click(object sender, System.EventArgs e)
        {
            // Counts the checked rows and keeps the ID of the last one; only exactly one checked
            // row changes the default.
            int selections = 0;
            bool rowSelect = false;
            Guid internalId = Guid.Empty;

            foreach (GridViewRow gvr in gvClassifications.Rows)
            {
                CheckBox chkSelected = (CheckBox)gvr.Cells[0].FindControl(CHKSELECTED);
                TextBox txtInternalId = (TextBox)gvr.Cells[0].FindControl(TXTINTERNALID);

                if (chkSelected.Checked)
                {
                    internalId = new Guid(txtInternalId.Text);
                    rowSelect = true;
                    selections++;
                }
            }

            if (selections > 1)
            {
                generateAlert(GetString("ONLY_ONE_DEFAULT_REP_CLASSIFICATION"));
            }
            else if (0 == selections)
            {
                generateAlert(GetString("ROW_SELECT_ERROR_NO_SELECTIONS", SETDEFAULT, CLASSIFICATION));
            }
            else if (rowSelect)
            {
                var c = PublishServer.Classifications[internalId];
                PublishServer.Classifications.SetDefault(c);
            }

            // Rebinds in every case, so the grid shows the new default, or shows the unchanged
            // list after an alert.
            bindClassifications();
        }

        void gvClassifications_DataBindings(object sender, System.Web.UI.WebControls.GridViewRowEventArgs e)
        {
        }

        #endregion Event Handler
    }
}
