/*
 * A rule-action editor that lets a user choose a configuration list on a site, pick that list's
 * group and connection columns, and edit a grid of column, operator and column-title mappings for
 * a RuleActionOverrideDestinationByConfig action. LoadRuleData copies the action into the controls
 * and records the publish server, map, rule and action ids in text boxes, so later postbacks can
 * find the publish server again. While the user edits, the grid's rows live in a DataTable kept in
 * ViewState under "dtConfigSettings" plus the action id. Each grid change first copies the grid
 * inputs back into that table and then rebinds. SaveRuleData reads the grid rows straight into the
 * action and then drops the ViewState table.
 */
using System;
using System.Collections;
using System.Data;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Brabefen;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Rules.Actions;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.RuleUserControls
{
    public class RuleActionOverrideDestinationByConfig_UC : ReplicatorUserControl, IRuleActionUserControl
    {
        /// <summary>
        /// Attribute names read from each field element of the list's field schema XML in
        /// processFieldCollectionSchemaXml.
        /// </summary>
        private static string LIST_HIDDEN_FIELD_ATTRIB_NAME = "Hidden";
        private static string LIST_DISPLAY_NAME_FIELD_ATTRIB_NAME = "DisplayName";
        /// <summary>
        /// Cached on first use by LoadConfigListColumns or loadConfigListColumnsNew and reused for
        /// the rest of the request, so later grid rows reuse the list the first call found without
        /// looking it up again.
        /// </summary>
        private ReplicatorListEntity _configList;
        private SPPublishServer _publishServer;
        /// <summary>
        /// Column names of the ViewState DataTable, shared by createTempDataTableStructure,
        /// addNewDataRow and refreshGridData, so all three must agree.
        /// </summary>
        private const string CONFIG_LIST_COLUMN = "ConfigListColumn";
        private const string CONFIG_LIST_OPERATOR = "Operator";
        private const string CONFIG_LIST_COLUMN_TITLE = "ColumnTitle";

        protected InputFormSection InputFormSectionRuleActionSettings;
        protected InputFormControl InputFormControlActionName;
        protected System.Web.UI.WebControls.TextBox txtName;
        protected InputFormControl InputFormControlActionType;
        protected System.Web.UI.WebControls.Label lblDesc;
        protected InputFormControl InputFormControlActionUrl;
        protected System.Web.UI.WebControls.TextBox txtSiteURL;
        protected System.Web.UI.WebControls.Button btnLoad;
        protected InputFormControl InputFormControlActionConfig;
        protected System.Web.UI.WebControls.DropDownList lbConfigurationList;
        protected InputFormControl InputFormControlConfigGroups;
        protected System.Web.UI.WebControls.DropDownList lbConfigListGroupColumn;
        protected InputFormControl InputFormControlConfigConnections;
        protected System.Web.UI.WebControls.DropDownList lbConfigListConnectionColumn;
        protected InputFormSection InputFormSectionRuleActionMappings;
        protected InputFormControl InputFormControlRuleActionMappingGrid;
        protected System.Web.UI.WebControls.GridView grdViewConfigurations;
        protected InputFormControl InputFormControlRuleActionAddMapping;
        protected System.Web.UI.WebControls.Button btnAddConfigEntry;
        protected InputFormControl InputFormControlRuleActionMappingMatchConn;
        protected System.Web.UI.WebControls.RadioButton radSendAllWhenNoMatchOn;
        protected System.Web.UI.WebControls.RadioButton radSendAllWhenNoMatchOff;
        protected InputFormControl InputFormControlRuleActionDeleteItemsOnMatch;
        protected System.Web.UI.WebControls.RadioButton radDeleteItemsOnMatchOff;
        protected System.Web.UI.WebControls.RadioButton radDeleteItemsOnMatchOn;
        /// <summary>
        /// These four text boxes carry the publish server, map, rule and action ids across
        /// postbacks; txtActionId also forms the ViewState key suffix, so it must be set before any
        /// grid method runs.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox txtWebApplicationId;
        protected System.Web.UI.WebControls.TextBox txtMapId;
        protected System.Web.UI.WebControls.TextBox txtRuleId;
        protected System.Web.UI.WebControls.TextBox txtActionId;

        #region Properties
        public override SPPublishServer PublishServer
        {
            get
            {
                // Lazily rebuilds the publish server from the id in txtWebApplicationId on
                // postbacks where LoadRuleData or SaveRuleData has not set it; with an empty id it
                // stays null.
                if (_publishServer == null && !string.IsNullOrEmpty(this.txtWebApplicationId.Text))
                {
                    Replicator r = new Replicator();
                    _publishServer = (SPPublishServer)r.PublishServers.GetPublishServerByID(new System.Guid(this.txtWebApplicationId.Text));
                }
                return _publishServer;
            }
        }
        #endregion

        /// <summary>
        /// Resource texts are set only on the first request; on postbacks the labels keep their
        /// values through view state.
        /// </summary>
        protected override void Page_Load(object sender, System.EventArgs e)
        {
            if (!IsPostBack)
            {
                configureResources();
                this.DataBind();
            }
        }

        protected override void OnInit(System.EventArgs e)
        {
            // Handlers are attached before base.OnInit so they are in place before Load and the
            // control events fire.
            this.InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
            this.lbConfigurationList.SelectedIndexChanged += new System.EventHandler(this.lbConfigurationList_SelectedIndexChanged);
            this.btnLoad.Click += new System.EventHandler(this.btnLoad_Click);
            this.grdViewConfigurations.RowCommand += new System.Web.UI.WebControls.GridViewCommandEventHandler(this.grdViewConfigurations_RowCommand);
            this.btnAddConfigEntry.Click += new System.EventHandler(this.btnAddConfigEntry_click);

        }

        /// <summary>
        /// Extracting all the text from UI by resource file
        /// </summary>
        protected void configureResources()
        {
            InputFormSectionRuleActionSettings.Title = GetString("RULE_ACTION_OVERRIDE_CONFIG_TITLE");
            InputFormSectionRuleActionSettings.Description = GetString("CFGRULE_ACTOVERRIDECONNCFGRULE_DESC");
            lblDesc.Text = GetString("CFGRULE_ACTOVERRIDECONNCFGRULE_LBLDESC");
            InputFormControlActionName.LabelText = GetString("RULE_ACTION_NAME");
            InputFormControlActionUrl.LabelText = GetString("RULE_WEB_SITE_URL");
            InputFormControlActionConfig.LabelText = GetString("RULE_LIST_NAME_COLON");
            InputFormControlConfigGroups.LabelText = GetString("RULES_REPLICATION_GROUP_COLON");
            InputFormControlConfigConnections.LabelText = GetString("RULES_REPLICATION_CONNECTION_COLON");
            InputFormSectionRuleActionMappings.Title = GetString("RULES_METADATA_MAPPINGS");
            InputFormSectionRuleActionMappings.Description = GetString("CFGRULE_ACTOVERRIDECONNCFGRULE_MAPPINGS_DESC");
            InputFormControlRuleActionMappingMatchConn.LabelText = GetString("RULE_NO_MATCH_SEND_TO_ALL_CONNECTIONS");
            InputFormControlRuleActionDeleteItemsOnMatch.LabelText = GetString("RULE_DELETE_ITEMS_ON_MAPPING_MATCH");
            
        }

        protected void btnAddConfigEntry_click(object sender, EventArgs e)
        {
            addNewRowToGrid();
        }

        protected void grdViewConfigurations_RowDataBound(object sender, System.Web.UI.WebControls.GridViewRowEventArgs e)
        {
 
        }
        

        /// <summary>
        /// Deletion first copies the grid's current inputs into the stored table, so the index
        /// removed refers to the same rows the user sees, then rebinds. Any exception is caught and
        /// the grid is left as it was.
        /// </summary>
        protected void grdViewConfigurations_RowDeleting(object sender, System.Web.UI.WebControls.GridViewDeleteEventArgs e)
        {
            int RowIndex = e.RowIndex;
            try
            {
                DataTable dt = (DataTable)ViewState["dtConfigSettings" + txtActionId.Text];
                if (dt != null)
                {
                    saveGridToDataTable();
                    dt.Rows.RemoveAt(RowIndex);
                    fillConfigEntryGrid(dt);
                }
            }
            catch(Exception ex)
            {

            }
        }
        protected void grdViewConfigurations_RowUpdating(object sender, System.Web.UI.WebControls.GridViewUpdateEventArgs e)
        {
        }

        protected void grdViewConfigurations_RowEditing(object sender, System.Web.UI.WebControls.GridViewEditEventArgs e)
        {

        }

        protected void grdViewConfigurations_RowCancelingEdit(object sender, System.Web.UI.WebControls.GridViewCancelEditEventArgs e)
        {

        }


        

        private void btnLoad_Click(object sender, System.EventArgs e)
        {
            // Reloads the list dropdown for the URL typed, then reloads the columns and clears the
            // mapping table, because existing mappings name columns of the earlier list.
            LoadLists(PublishServer);
            LoadConfigListColumns(PublishServer, true);
        }

        private void btnAddConfigEntry_Click(object sender, System.EventArgs e)
        {
            addNewRowToGrid();
        }


        /// <summary>
        /// Choosing another list empties the mapping table for the same reason as a reload.
        /// </summary>
        protected void lbConfigurationList_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            LoadConfigListColumns(PublishServer, true);
        }

        /// <summary>
        /// Returns the current RuleAction
        /// </summary>
        private RuleAction getRuleAction()
        {
            // Walks publish server, map, rule and action using the hidden ids; an empty or
            // malformed id makes the Guid constructor throw.
            Replicator repObj = new Replicator();
            return repObj.PublishServers.GetPublishServerByID(new Guid(this.txtWebApplicationId.Text))
                .AllReplicationMaps.GetMapByRepositoryId(this.txtMapId.Text)
                .Rules.GetRuleByID(new Guid(this.txtRuleId.Text))
                .Actions[new Guid(this.txtActionId.Text)];
        }

        /// <summary>
        /// The rule data needs to be set in the UI Editor for the
        /// Rule.  Note that if the user has not specified any data, we need
        /// to set the default data to the Rule.
        /// </summary>
        public void LoadRuleData(ReplicationMap Map, Rule Rule, RuleAction Action)
        {
            //Make sure to set the HIDDEN field values
            if (Map != null)
            {
                // Hidden ids are set only when a map is given, yet Rule and Action are still read
                // below and must be non-null.
                _publishServer = (SPPublishServer)Map.PublishServer;
                this.txtWebApplicationId.Text = _publishServer.ID.ToString();
                this.txtMapId.Text = Map.AnchorRepositoryId.ToString();
                this.txtRuleId.Text = Rule.RuleID.ToString();
                this.txtActionId.Text = Action.Id.ToString();
            }
            

            // Controls are filled only for this action type; for any other action the editor stays
            // blank.
            if (Action.Action is RuleActionOverrideDestinationByConfig)
            {
                this.txtName.Text = Action.Name;
                InputFormControlActionType.LabelText = GetString("ACTION_TYPE", GetRuleActionText(Action.ActionType.Name, Action.ActionType.FullName));
                RuleActionOverrideDestinationByConfig configAction = (RuleActionOverrideDestinationByConfig)Action.Action;
                
                // An empty stored URL falls back to "/", which getWeb treats as the site's root
                // web.
                if (!string.IsNullOrEmpty(configAction.WebSiteURL))
                {
                    txtSiteURL.Text = configAction.WebSiteURL;
                }
                else
                {
                    txtSiteURL.Text = "/";
                }
                // The lists must be loaded before a list can be selected, and the selection must
                // be made before the columns load, because LoadConfigListColumns reads the
                // selected list.
                LoadLists(PublishServer);
                if (!string.IsNullOrEmpty(configAction.ListTitle))
                {
                    //Set the list that has been previously selected
                    try
                    {
                        // Setting SelectedValue throws when the value is not among the items, for
                        // example when the stored list was renamed; the catch keeps the default
                        // selection.
                        this.lbConfigurationList.SelectedValue = configAction.ListTitle;
                    }
                    catch
                    {

                    }
                }
                // Passing false keeps any mapping table already in ViewState instead of clearing
                // it.
                LoadConfigListColumns(PublishServer, false);

                if (!string.IsNullOrEmpty(configAction.ListTitle))
                {
                    try
                    {
                        this.lbConfigListConnectionColumn.SelectedValue = configAction.ConnectionColumnName;    
                    }
                    catch
                    {
                    }
                }


                if (!string.IsNullOrEmpty(configAction.ListTitle))
                {
                    try
                    {
                        this.lbConfigListGroupColumn.SelectedValue = configAction.GroupColumnName;
                    }
                    catch
                    {
                    }
                }

                // Builds the grid from the stored table when one exists, else from the action's
                // saved mappings.
                fillConfigEntryGrid(configAction);
                

                // Each pair of radio buttons is set from one boolean so exactly one of them is
                // checked.
                this.radSendAllWhenNoMatchOn.Checked = configAction.SendAllWhenNoMatch;
                this.radSendAllWhenNoMatchOff.Checked = !configAction.SendAllWhenNoMatch;
                this.radDeleteItemsOnMatchOn.Checked = configAction.DeleteListItemsAfterMatch;
                this.radDeleteItemsOnMatchOff.Checked = !configAction.DeleteListItemsAfterMatch;
            }
        }

        /// <summary>
        /// The saved mappings seed the table only when no table is stored yet. Edits held in
        /// ViewState for this action id therefore win over the action's saved values until
        /// SaveRuleData clears the key.
        /// </summary>
        private void fillConfigEntryGrid(RuleActionOverrideDestinationByConfig ruleAction)
        {
            DataTable dt = null;
            dt = (DataTable)ViewState["dtConfigSettings" + txtActionId.Text];
            if (dt == null)
            {
                dt = createTempDataTableStructure();
                for (var i = 0; i < ruleAction.ConfigListMappings.Count; i++)
                {
                    RuleConfigListEntry tmpEntry = (RuleConfigListEntry)ruleAction.ConfigListMappings[i];
                    // The operator is stored as its string value, the form the operator dropdown
                    // items use, so refreshGridData can select it again.
                    addNewDataRow(ref dt, tmpEntry.ConfigListColumn.ToString(), StringEnum.GetStringValue(tmpEntry.Operator), tmpEntry.ColumnTitle.ToString());
                }
            }
            fillConfigEntryGrid(dt);
        }


        /// <summary>
        /// DataBind creates the grid rows but leaves their dropdowns empty; refreshGridData then
        /// fills and selects them row by row.
        /// </summary>
        private void fillConfigEntryGrid(DataTable dt)
        {
            grdViewConfigurations.DataSource = dt;
            grdViewConfigurations.DataBind();
            refreshGridData(dt);
        }

        protected void grdViewConfigurations_RowCommand(object sender, System.Web.UI.WebControls.GridViewCommandEventArgs e)
        {
            if (e.CommandName == "Delete")
            {
 
            }
        }

        /// <summary>
        /// Replaces the stored table's rows with what the grid controls hold now. Cells 0, 1 and 2
        /// hold the column dropdown, the operator dropdown and the title text box. If no table is
        /// stored, nothing happens.
        /// </summary>
        private void saveGridToDataTable()
        {
            DataTable dt = (DataTable)ViewState["dtConfigSettings" + txtActionId.Text];
            if (dt != null)
            {
                dt.Rows.Clear();
                foreach (System.Web.UI.WebControls.GridViewRow row in grdViewConfigurations.Rows)
                {
                    System.Web.UI.WebControls.DropDownList lbConfigListCol = (System.Web.UI.WebControls.DropDownList)row.Cells[0].FindControl("lbConfigListCol");
                    System.Web.UI.WebControls.DropDownList lbConfigListOperator = (DropDownList)row.Cells[1].FindControl("lbConfigListOperator");
                    System.Web.UI.WebControls.TextBox txtConfigListCol = (System.Web.UI.WebControls.TextBox)row.Cells[2].FindControl("txtConfigListCol");
                    addNewDataRow(ref dt, lbConfigListCol.SelectedValue, lbConfigListOperator.SelectedValue, txtConfigListCol.Text);
                }
            }
        }

        /// <summary>
        /// Each call writes the table back into ViewState, so a table first built by
        /// createTempDataTableStructure becomes the stored one on its first added row.
        /// </summary>
        private void addNewDataRow(ref DataTable dt, string ConfigListColumn, string Operator, string ColumnTitle)
        {
            if (dt != null)
            {
                //Build the new row
                DataRow dRow = dt.NewRow();
                dRow[CONFIG_LIST_COLUMN] = ConfigListColumn;
                dRow[CONFIG_LIST_OPERATOR] = Operator;
                dRow[CONFIG_LIST_COLUMN_TITLE] = ColumnTitle;
                dt.Rows.Add(dRow);
                ViewState["dtConfigSettings" + txtActionId.Text] = dt;
            }
        }

        /// <summary>
        /// Three string columns; a new table has no rows and is not stored until addNewDataRow
        /// runs.
        /// </summary>
        private DataTable createTempDataTableStructure()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(CONFIG_LIST_COLUMN, typeof(System.String));
            dt.Columns.Add(CONFIG_LIST_OPERATOR, typeof(System.String));
            dt.Columns.Add(CONFIG_LIST_COLUMN_TITLE, typeof(System.String));
            return dt;
        }

        /// <summary>
        /// With a stored table, the grid inputs are saved first so unsaved edits survive the
        /// rebind. Otherwise a new empty table is made. Example: two edited rows plus a click gives
        /// three rows, the last one blank.
        /// </summary>
        private void addNewRowToGrid()
        {
            try
            {
                DataTable dt = (DataTable)ViewState["dtConfigSettings" + txtActionId.Text];

                if (dt != null)
                {
                    saveGridToDataTable();
                }
                else
                {
                    dt = createTempDataTableStructure();
                }

                if (dt != null)
                {
                    // A new row has empty column and title values and the IsNotEmpty operator.
                    addNewDataRow(ref dt, string.Empty, RuleActionOverrideDestinationByConfig.Operators.IsNotEmpty.ToString(), string.Empty);
                    fillConfigEntryGrid(dt);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Grid row rowIdx is assumed to match table row rowIdx, which holds right after
        /// fillConfigEntryGrid binds the same table.
        /// </summary>
        private void refreshGridData(DataTable dt)
        {
            if (dt.Rows.Count > 0)
            {
                for (var rowIdx = 0; rowIdx < dt.Rows.Count; rowIdx++)
                {
                    DropDownList lbConfigListCol = (System.Web.UI.WebControls.DropDownList)grdViewConfigurations.Rows[rowIdx].Cells[0].FindControl("lbConfigListCol");
                    DropDownList lbConfigListOper = (System.Web.UI.WebControls.DropDownList)grdViewConfigurations.Rows[rowIdx].Cells[1].FindControl("lbConfigListOperator");
                    TextBox txtConfigListCol = (System.Web.UI.WebControls.TextBox)grdViewConfigurations.Rows[rowIdx].Cells[2].FindControl("txtConfigListCol");
                    // The operator dropdown is passed first and the column dropdown second,
                    // matching the order in which loadConfigListColumnsNew fills its two dropdown
                    // parameters.
                    loadConfigListColumnsNew(PublishServer, lbConfigListOper, lbConfigListCol);
                    // The selection is restored after the items are refilled, because the refill
                    // clears any earlier selection.
                    lbConfigListCol.SelectedValue = dt.Rows[rowIdx][CONFIG_LIST_COLUMN].ToString();
                    lbConfigListOper.SelectedValue = dt.Rows[rowIdx][CONFIG_LIST_OPERATOR].ToString();
                    txtConfigListCol.Text = dt.Rows[rowIdx][CONFIG_LIST_COLUMN_TITLE].ToString();
                }
            }
        }

        /// <summary>
        /// The new rule data has been set in the UI and needs to be
        /// Saved into the Rule object. Place your custom Rule Action
        /// save code into this function.
        /// </summary>
        public void SaveRuleData(ReplicationMap Map, ref Rule Rule, ref RuleAction Action)
        {
            //Make sure to set the HIDDEN field values
            if (Map != null)
            {
                // Only the publish server id is refreshed here; the other ids stay as LoadRuleData
                // set them.
                _publishServer = (SPPublishServer)Map.PublishServer;
                this.txtWebApplicationId.Text = _publishServer.ID.ToString();
            }
            
            if (Action.Action is RuleActionOverrideDestinationByConfig)
            {
                Action.Name = this.txtName.Text;
                RuleActionOverrideDestinationByConfig configAction = (RuleActionOverrideDestinationByConfig)Action.Action;
                configAction.WebSiteURL = this.txtSiteURL.Text;
                configAction.ListTitle = this.lbConfigurationList.SelectedValue;
                configAction.ConnectionColumnName = this.lbConfigListConnectionColumn.SelectedValue;
                configAction.GroupColumnName = this.lbConfigListGroupColumn.SelectedValue;
                configAction.SendAllWhenNoMatch = radSendAllWhenNoMatchOn.Checked;
                configAction.DeleteListItemsAfterMatch = radDeleteItemsOnMatchOn.Checked;
                // The saved mappings are cleared and rebuilt from the grid rows, so the grid fully
                // replaces what was stored, and an empty grid leaves no mappings.
                configAction.ConfigListMappings.Clear();
                //Get all the values from the table row
                foreach (System.Web.UI.WebControls.GridViewRow row in grdViewConfigurations.Rows)
                {
                    System.Web.UI.WebControls.DropDownList lbConfigListCol = (System.Web.UI.WebControls.DropDownList)row.Cells[0].FindControl("lbConfigListCol");
                    System.Web.UI.WebControls.DropDownList lbConfigListOperator = (DropDownList)row.Cells[1].FindControl("lbConfigListOperator");
                    System.Web.UI.WebControls.TextBox txtConfigListCol = (System.Web.UI.WebControls.TextBox)row.Cells[2].FindControl("txtConfigListCol");
                    // The operator dropdown's string value is turned back into an Operators
                    // member, the reverse of the conversion used when the grid is filled.
                    configAction.ConfigListMappings.Add(new RuleConfigListEntry(lbConfigListCol.SelectedValue
                        , (RuleActionOverrideDestinationByConfig.Operators)Lorvevex.Replicator.Utilities.StringEnum.Parse(typeof(RuleActionOverrideDestinationByConfig.Operators), lbConfigListOperator.SelectedValue)
                        , txtConfigListCol.Text));
                }
                // Dropping the stored table makes the next LoadRuleData rebuild the grid from the
                // action just saved.
                ViewState["dtConfigSettings" + txtActionId.Text] = null;
            }
        }

        #region Private Methods
        /// <summary>
        /// Take existing web site and web or Load from data source (site, weburl)
        /// </summary>
        private Web getWeb()
        {
            // An empty URL gives null. "/" gives the root web of the site found for that URL, and
            // any other URL is looked up among that site's webs.
            Web web = null;
            Site site = null;
            string strWeburl = txtSiteURL.Text;
            if (!string.IsNullOrEmpty(strWeburl))
            {
                site = PublishServer.Sites.GetSiteByURL(strWeburl, false);
                if ((strWeburl != "/") && (!string.IsNullOrEmpty(strWeburl)))
                {
                    web = site.AllWebs.GetWebByURL(strWeburl);
                }
                else
                {
                    web = site.RootWeb;             
                }
            }

            return web;
        }


        /// <summary>
        /// Returns null when no web is found or no list is selected. As a side effect it rewrites
        /// txtSiteURL to the web's server-relative URL, so the box shows the form under which the
        /// web was found.
        /// </summary>
        private ReplicatorListEntity getConfigList(PublishServer PublishServer)
        {
            ReplicatorListEntity l = null;
            Web web = null;
            string listName = lbConfigurationList.SelectedValue;
            web = getWeb();
            if (web != null)
            {
                if (!string.IsNullOrEmpty(listName))
                {
                    l = web.Lists[listName];
                }
                txtSiteURL.Text = web.ServerRelativeUrl;
            }

            return l;
        }

        /// <summary>
        /// The first dropdown receives the operator string values, defaulting to IsNotEmpty. The
        /// second receives the non-hidden field display names of the cached config list.
        /// Exceptions, such as a null list, are caught, leaving the dropdowns as far as they were
        /// filled.
        /// </summary>
        private void loadConfigListColumnsNew(PublishServer PublishServer, DropDownList lbOperators, DropDownList lbConfigListOperator)
        {
            try
            {
                // The list is looked up once per request, and each grid row then reuses it.
                if (_configList == null)
                {
                    _configList = getConfigList(PublishServer);
                }

                lbOperators.Items.Clear();
                lbConfigListOperator.Items.Clear();
                StringEnum r = new StringEnum(typeof(RuleActionOverrideDestinationByConfig.Operators));
                lbOperators.DataSource = r.GetStringValues();
                lbOperators.DataBind();
                lbOperators.SelectedValue = StringEnum.GetStringValue(RuleActionOverrideDestinationByConfig.Operators.IsNotEmpty);

                SortedList configListFields = processFieldCollectionSchemaXml(_configList.GetFields().SchemaXml);
                foreach (System.Collections.DictionaryEntry e in configListFields)
                {
                    lbConfigListOperator.Items.Add(new ListItem(e.Key.ToString(), e.Value.ToString()));
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Lists whose SharePoint list is hidden are skipped, and titles are sorted by the
        /// SortedList. A duplicate title makes Add throw, so the load stops before the dropdown is
        /// cleared and the old items stay.
        /// </summary>
        private void LoadLists(PublishServer PublishServer)
        {
            try
            {
                Web web = getWeb();
                if (web != null)
                {
                    SortedList sl = new SortedList();
                    foreach (ReplicatorListEntity list in web.Lists)
                    {
                        if (!list.GetSPList().Hidden)
                        {
                            sl.Add(list.Title, list.Title);
                        }
                    }
                    // After the refill the dropdown selects its first item, so a following
                    // LoadConfigListColumns call reads the alphabetically first list.
                    lbConfigurationList.Items.Clear();
                    foreach (System.Collections.DictionaryEntry e in sl)
                    {
                        lbConfigurationList.Items.Add(new ListItem(e.Key.ToString(), e.Value.ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// With ClearTable true, the stored mapping rows are emptied and the grid rebound before
        /// the columns load. The group and connection dropdowns then both receive the same sorted
        /// field names. Without a selected list, _configList is null and the resulting exception is
        /// caught.
        /// </summary>
        private void LoadConfigListColumns(PublishServer PublishServer, bool ClearTable)
        {
            try
            {
                //If the interface is set to clear the table, clear the data table and refresh the grid
                if (ClearTable)
                {
                    DataTable dt = null;
                    dt = (DataTable)ViewState["dtConfigSettings" + txtActionId.Text];
                    if (dt != null)
                    {
                        dt.Rows.Clear();
                        ViewState["dtConfigSettings" + txtActionId.Text] = dt;
                        fillConfigEntryGrid(dt);
                    }
                }

                if (_configList == null)
                {
                    _configList = getConfigList(PublishServer);
                }
                lbConfigListGroupColumn.Items.Clear();
                lbConfigListConnectionColumn.Items.Clear();

                lbConfigListGroupColumn.Items.Add(new ListItem("", ""));
                lbConfigListConnectionColumn.Items.Add(new ListItem("", ""));
                // Field names come from the list's field schema XML rather than from the field
                // objects, so hidden fields can be filtered by their Hidden attribute.
                SortedList sl = processFieldCollectionSchemaXml(_configList.GetFields().SchemaXml);

                lbConfigListGroupColumn.Items.Clear();
                lbConfigListConnectionColumn.Items.Clear();
                foreach (System.Collections.DictionaryEntry e in sl)
                {
                    lbConfigListGroupColumn.Items.Add(new ListItem(e.Key.ToString(), e.Value.ToString()));
                    lbConfigListConnectionColumn.Items.Add(new ListItem(e.Key.ToString(), e.Value.ToString()));
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns the display names of the non-hidden fields in sorted order, each used as both
        /// key and value. Example: Title, Created with Hidden="TRUE" and a second Title give one
        /// entry, Title.
        /// </summary>
        private SortedList processFieldCollectionSchemaXml(string schemaXml)
        {
            SortedList mySortedList = new SortedList();
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            // With no XmlResolver, LoadXml resolves no external entities or DTDs named in the
            // schema text.
            xDoc.XmlResolver = null;
            xDoc.LoadXml(schemaXml);
            var xJustFields = xDoc.DocumentElement;
            if (xJustFields != null)
            {
                foreach (System.Xml.XmlNode xJustField in xJustFields.ChildNodes)
                {
                    // Each child of the root element must carry a DisplayName attribute; a child
                    // without one makes .Value throw, which the callers' catch blocks absorb.
                    string displayName = xJustField.Attributes[LIST_DISPLAY_NAME_FIELD_ATTRIB_NAME].Value;
                    bool hidden = false;
                    if (xJustField.Attributes[LIST_HIDDEN_FIELD_ATTRIB_NAME] != null)
                    {
                        // Boolean.Parse ignores case, so "TRUE" and "true" both mark the field
                        // hidden, while any other text throws.
                        hidden = Boolean.Parse(xJustField.Attributes[LIST_HIDDEN_FIELD_ATTRIB_NAME].Value);
                    }
                    // Only the first field with a given display name is kept; SortedList.Add would
                    // throw on a duplicate key.
                    if (!hidden && !mySortedList.ContainsKey(displayName))
                        mySortedList.Add(displayName, displayName);
                }
            }
            return mySortedList;
        }
        #endregion
    }
}
