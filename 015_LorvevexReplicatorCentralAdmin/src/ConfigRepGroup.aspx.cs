/*
 * Lets an administrator create or edit a replication group: its name, mode, auto-add and
 * custom-binding flags, member connections and adaptive template server, with a grid listing the
 * group's map families. The GroupId query value picks the path: if it does not parse as a GUID, a
 * new group is built, otherwise the existing group is loaded. Page_Load and loadPage fill the
 * controls on the first request, and setRadioBoxes copies the group's members and settings into
 * them. The add and remove buttons move connections between two list boxes and rebuild the
 * template-server list from the selected one. Submitting runs savePage, which writes every field
 * back to the group, saves it and redirects, while grid and list-box sort directions persist in
 * view state.
 */
using Lorvevex.Common;
using Brabefen.Entities;
using Brabefen.Replicator;
using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.WebUICommon;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Lorvevex.Replicator.CentralAdmin
{
    /// <summary>
    /// Page to allow configuration of replication groups.
    /// </summary>
    public class ConfigRepGroup : ReplicatorPage
    {
        protected ButtonSection ButtonSection1;
        protected Button btnSubmitTop;
        protected InputFormSection InputFormSectionWA;
        protected InputFormSection InputFormSectionGeneralSettings;
        protected InputFormControl InputFormControlReplicationGroup;
        protected InputFormTextBox txtID;
        protected InputFormTextBox txtName;
        protected InputFormControl InputFormControlReplicationMode;
        protected DropDownList cbMode;
        protected InputFormControl InputFormControlTemplateServer;
        /// <summary>
        /// Holds copies of the selected connections only while Adaptive mode is chosen;
        /// loadAndSetTemplateServers rebuilds it whenever the selected list or the mode changes.
        /// </summary>
        protected DropDownList cbTemplateServers;
        protected InputFormControl InputFormControlAutoAdd;
        protected RadioButton radAutoAddOn;
        protected RadioButton radAutoAddOff;
        protected InputFormControl InputFormControlCustomBind;
        protected RadioButton radCustomBindOn;
        protected RadioButton radCustomBindOff;
        protected InputFormSection InputFormSectionReplicationConnections;
        protected LinkButton btnAvailConnSort;
        protected LinkButton btnSelectConnSort;
        /// <summary>
        /// Items in both connection list boxes carry the server name as text and the ServerID as
        /// value; savePage parses that value back to an int to find the server.
        /// </summary>
        protected ListBox lbAvailableConnections;
        protected Button btnAddConnection;
        protected Button btnRemoveConnection;
        protected ListBox lbSelectedConnections;
        protected InputFormSection InputFormSectionReplicationMapFamilies;
        protected SPGridView gvReplicationMapFamilies;
        protected ButtonSection ButtonSection2;
        protected Button btnSubmitBottom;

        /// <summary>
        /// The names become grid sort expressions; the last three are joined with MapFamilyOwner,
        /// for example "MapFamilyOwner.Url", which matches the column names
        /// GetDataSourceAsDataTable creates.
        /// </summary>
        private enum SortExpressions
        {
            Name = 0,
            MapFamilyOwner = 1,
            LogicalContainerType = 2,
            Url = 3,
        }
        
        /// <summary>
        /// When the page is first loaded, sets the defaults and the available replication modes.
        /// </summary>        
        protected override void Page_Load(Object sender, EventArgs e)
        {
            base.Page_Load(sender, e);
            if (!this.IsPostBack)
            {
                // These defaults apply only on the first request; setRadioBoxes may overwrite them
                // from the loaded group.
                this.radAutoAddOn.Checked = true;
                this.radCustomBindOn.Checked = true;
                this.SetFocus(this.txtName);
                // Mode names come straight from the enum, so savePage can parse the selected text
                // back with Enum.Parse; without the Adaptive licence feature the Adaptive name is
                // filtered out before binding.
                var replicationModes = from groupMode in Enum.GetNames(typeof(ReplicationGroup.ReplicationMode)) select groupMode;
                if (!((Lorvevex.Common.LorvevexLicense)this.Replicator.License).IsEnabledFeature(LicenseFeatureType.Adaptive))
                    replicationModes = from groupMode in replicationModes where !groupMode.Equals(ReplicationGroup.ReplicationMode.Adaptive.ToString()) select groupMode;

                this.cbMode.DataSource = replicationModes;
                this.cbMode.DataBind();
                // An item whose enum value converts to -1 is removed from the list; any exception
                // in this loop is swallowed and the list keeps whatever items remain.
                try
                {
                    foreach (ListItem item in this.cbMode.Items)
                    {
                        if (Convert.ToInt32(Enum.Parse(typeof(ReplicationGroup.ReplicationMode), item.Value)) == -1)
                        {
                            this.cbMode.Items.Remove(item);
                        }
                    }
                }
                catch
                {
                    //Do nothing
                }

                //Don't show Replication Mode unless we are licensed for advanced replication.
                this.InputFormControlReplicationMode.Visible = this.cbMode.Items.Count > 1;
            }
        }

        /// <summary>
        /// Binding happens only on the first request, but setRadioBoxes(true) sits outside the
        /// IsPostBack check and runs on every call.
        /// </summary>
        protected override void loadPage()
        {
            if (!this.IsPostBack)
            {
                // Every server of the publish server starts out available; setRadioBoxes then
                // moves the group's existing members into the selected list.
                this.lbAvailableConnections.DataSource = this.PublishServer.Servers;
                this.lbAvailableConnections.DataTextField = "Name";
                this.lbAvailableConnections.DataValueField = "ServerID";
                this.lbAvailableConnections.DataBind();

                ReplicationMapFamiliesCollection mapFamilies = null;
                try
                {
                    // For a new group GroupId is absent or not a GUID, so the Guid constructor or
                    // the lookup throws and the grid is bound to null, showing no rows.
                    mapFamilies = this.PublishServer.ReplicationGroups[new Guid(this.Request["GroupId"])].ReplicationMapFamilies;
                }
                catch
                {
                    mapFamilies = null;
                }
                this.gvReplicationMapFamilies.DataSource = mapFamilies;
                this.gvReplicationMapFamilies.DataBind();
            }
            setRadioBoxes(true);
        }

        /// <summary>
        /// Works out whether the page edits an existing group, fetches or creates that group and
        /// copies its state into the controls; SetGroup decides whether the name and auto-add
        /// choice are overwritten too.
        /// </summary>
        private void setRadioBoxes(bool SetGroup)
        {
            bool isNew = true;
            Guid groupId = Guid.Empty;
            // Any parse failure, including a missing GroupId, leaves isNew true, because it is
            // cleared only after the GUID parses.
            try
            {
                groupId = new Guid(this.Request["GroupId"]);
                isNew = false;
            }
            catch { }

            ReplicationGroup group = null;
            if (isNew)
            {
                // The group created here only supplies defaults for the controls; an empty txtID
                // makes savePage call Add again when the page is submitted.
                group = this.PublishServer.ReplicationGroups.Add();
                this.txtID.Text = string.Empty;
            }
            else
            {
                // Without the AdvancedReplicationGroups feature the mode of an existing group is
                // locked, while a new group keeps the drop-down enabled.
                if (!((Lorvevex.Common.LorvevexLicense)this.Replicator.License).IsEnabledFeature(LicenseFeatureType.AdvancedReplicationGroups))
                {
                    this.cbMode.Enabled = false;
                }

                try
                {
                    group = this.PublishServer.ReplicationGroups[groupId];
                }
                catch (KeyNotFoundException)
                {
                    // An unknown GUID sends the user back to the group management page.
                    SPUtility.Redirect("/_admin/Lorvevex/Replicator/ManageReplicationGroups.aspx", SPRedirectFlags.CheckUrl, this.Context);
                }
                // txtID carries the group's GUID across postbacks, and savePage uses it to find
                // the group again.
                this.txtID.Text = groupId.ToString();
                bool disableGroupName = false;
                // Scans every map family on the publish server; one that references this group is
                // enough to lock the name field.
                foreach (ReplicationMapFamily mapFamily in this.PublishServer.AllReplicationMapFamilies)
                {
                    if (mapFamily.ReplicationGroup.Id == group.Id)
                    {
                        disableGroupName = true; //There are rep maps that point to this group.
                    }
                }
                this.txtName.Enabled = !disableGroupName; //Cannot change group name if replication maps are pointing to it.
            }

            //Set up replication connections.
            foreach (ReplicationGroupMember grpMember in group.Members)
            {
                // Each member's item leaves the available list and a new item with the same name
                // and ServerID joins the selected list, so a server appears in only one of the two
                // lists.
                ListItem lisAvailItem = this.lbAvailableConnections.Items.FindByValue(grpMember.Server.ServerID.ToString());
                this.lbAvailableConnections.Items.Remove(lisAvailItem);

                ListItem lisSelItem = new ListItem(grpMember.Server.Name, grpMember.Server.ServerID.ToString());
                this.lbSelectedConnections.Items.Add(lisSelItem);
            }
            
            //Set and save the entire Replication Group if explicit.
            //Otherwise this is being called to load up previously entered data.
            if (SetGroup)
            {
                // Only with SetGroup set are the name and auto-add choice taken from the group, so
                // user input is otherwise kept.
                this.txtName.Text = group.Name;
                this.radAutoAddOn.Checked = group.AutoAddNewConnections;
                this.radAutoAddOff.Checked = !group.AutoAddNewConnections;
            }

            // Custom binding stays disabled unless the licence reports AllowCustomSiteBinding; an
            // exception from the licence check counts as not allowed.
            bool adaptiveReplication = false;
            try
            {
                adaptiveReplication = ((Lorvevex.Common.LorvevexLicense)this.Replicator.License).IsEnabledFeature(LicenseFeatureType.AllowCustomSiteBinding);
            }
            catch { }

            if (!adaptiveReplication)
            {
                this.radCustomBindOn.Enabled = false;
                this.radCustomBindOff.Enabled = false;
            }
            // The binding choice and mode are copied from the group whatever SetGroup is.
            this.radCustomBindOn.Checked = group.AllowCustomBinding;
            this.radCustomBindOff.Checked = !group.AllowCustomBinding;
            this.cbMode.SelectedValue = group.Mode.ToString();

            // Adaptive mode shows the template picker and forces custom binding off and locked, as
            // cbMode_SelectedIndexChanged does for a user choice.
            if (group.Mode == ReplicationGroup.ReplicationMode.Adaptive)
            {
                this.InputFormControlTemplateServer.Visible = true;
                this.radCustomBindOn.Enabled = false;
                this.radCustomBindOff.Enabled = false;
                this.radCustomBindOff.Checked = true;
            }

            int templateServerId = group.TemplateServerId;
            // Must follow the member loop, because the template list is built from
            // lbSelectedConnections.
            this.loadAndSetTemplateServers(templateServerId.ToString());
        }

        /// <summary>
        /// In Adaptive mode the template list is rebuilt from the selected connections and the
        /// given ServerID is selected if present. For example, with selected servers 3 and 7 and id
        /// "7", server 7 is chosen. With only server 3 the setter throws, and the catch clears the
        /// selection. In any other mode only the selection is cleared.
        /// </summary>
        private void loadAndSetTemplateServers(string templateServerId)
        {
            if (this.cbMode.SelectedValue == ReplicationGroup.ReplicationMode.Adaptive.ToString())
            {
                this.cbTemplateServers.Items.Clear();
                foreach (ListItem connection in this.lbSelectedConnections.Items)
                {
                    ListItem conn = new ListItem(connection.Text, connection.Value);
                    this.cbTemplateServers.Items.Add(conn);
                }

                try
                {
                    this.cbTemplateServers.SelectedValue = templateServerId;
                }
                catch
                {
                    this.cbTemplateServers.SelectedIndex = -1;
                }
            }
            else
                this.cbTemplateServers.SelectedIndex = -1;
        }

        /// <summary>
        /// Copies the controls into the group; the group is persisted only when Save is true, and
        /// otherwise changes stay on the in-memory object.
        /// </summary>
        protected override void savePage(bool Save)
        {
            ReplicationGroup group = null;
            if (this.txtName.Text.Length == 0)
            {
                // btnSubmit_Click catches this exception type and shows its message as an alert,
                // so the page stays open for correction.
                throw new Brabefen.Replicator.ReplicatorException(this.GetString("REP_GROUP_NO_NAME"), Brabefen.Replicator.ReplicatorException.Level.Error);
            }
            // An empty txtID marks a new group, matching the way setRadioBoxes clears txtID for
            // new groups.
            if (this.txtID.Text.Length == 0)
            {
                group = this.PublishServer.ReplicationGroups.Add();
            }
            else
            {
                //Get the group.
                Guid gid = new Guid(this.txtID.Text);
                group = this.PublishServer.ReplicationGroups[gid];
            }
            //Set the Name.
            group.Name = this.txtName.Text;
            group.AutoAddNewConnections = this.radAutoAddOn.Checked;
            group.AllowCustomBinding = this.radCustomBindOn.Checked;
            // Mode names were bound from Enum.GetNames, so the selected text parses back to the
            // same value.
            group.Mode = (ReplicationGroup.ReplicationMode)Enum.Parse(typeof(ReplicationGroup.ReplicationMode), this.cbMode.SelectedValue);

            //Set the Connections.
            if (this.InputFormSectionReplicationConnections.Visible)
            {
                // Membership is reconciled only while the connections section is visible. The
                // first pass deletes members missing from the selected list, and the second adds
                // selected servers that are not yet members. For example, members {1,2} with
                // selection {2,5} delete 1, add 5 and leave 2 alone.
                foreach (Server s in this.PublishServer.Servers)
                {
                    ReplicationGroupMember member = null;
                    // A lookup for a server that is not a member ends in the catch with member
                    // still null, so that server is skipped by the delete check.
                    try
                    {
                        member = group.Members[s.ServerID];
                    }
                    catch
                    {
                        //Do nothing.
                    }

                    if (this.lbSelectedConnections.Items.FindByValue(s.ServerID.ToString()) == null && member != null)
                    {
                        group.Members[s.ServerID].Delete();
                    }
                }

                foreach (ListItem item in this.lbSelectedConnections.Items)
                {
                    Server s = this.PublishServer.Servers[int.Parse(item.Value)];
                    if (!group.Members.Contains(s))
                    {
                        group.Members.Add(s);
                    }
                }
            }

            // A template ServerID is kept only in Adaptive mode; an empty or unparseable selection
            // and every other mode store -1.
            if (this.cbMode.SelectedValue == ReplicationGroup.ReplicationMode.Adaptive.ToString())
            {
                try
                {
                    group.TemplateServerId = int.Parse(this.cbTemplateServers.SelectedValue);
                }
                catch
                {
                    group.TemplateServerId = -1;
                }
            }
            else
                group.TemplateServerId = -1;            
            

            if (Save)
            {
                group.Update();
            }
        }

        /// <summary>
        /// Set the text of each UI element.
        /// </summary>
        protected override void configureResources()
        {
            this.InputFormSectionWA.Title = this.GetString("WEB_APP");
            this.InputFormSectionWA.Description = this.GetString("SELECT_THE_SOURCE_WEB_APP");
            this.InputFormSectionGeneralSettings.Title = this.GetString("CFGGRP_REP_GROUP_SETTINGS");
            // The description joins the general text with the custom-binding text; without the
            // Adaptive feature the binding control is hidden and only the general text is kept.
            this.InputFormSectionGeneralSettings.Description = this.GetString("CFGGRP_IFS_GENERALSETTINGS_DESC") + this.GetString("CFGGRP_IFS_GENERALSETTINGS_CUSTOM_BINDING_DESC");
            this.InputFormControlReplicationGroup.LabelText = string.Format("{0}{1}", this.GetString("REPLICATION_GROUP_NAME"), ":");
            this.InputFormControlAutoAdd.LabelText = this.GetString("CFGGRP_ENABLE_AAC_FIELD");
            this.InputFormControlCustomBind.LabelText = this.GetString("CFGGRP_ENABLE_CUST_BIND_FIELD");

            if (!((LorvevexLicense)this.Replicator.License).IsEnabledFeature(LicenseFeatureType.Adaptive))
            {
                this.InputFormControlCustomBind.Visible = false;
                this.InputFormSectionGeneralSettings.Description = this.GetString("CFGGRP_IFS_GENERALSETTINGS_DESC");
            }


            this.InputFormSectionReplicationConnections.Title = this.GetString("REPLICATION_CONNECTIONS");
            this.InputFormSectionReplicationConnections.Description = this.GetString("CFGGRP_REP_CONN_DESC");
            this.InputFormSectionReplicationMapFamilies.Title = GetString("REPLICATION_MAP_FAMILIES");
            this.InputFormSectionReplicationMapFamilies.Description = this.GetString("CFGGRP_REP_MAP_FAMILIES_DESC");
            this.radAutoAddOn.Text = this.GetString("YES");
            this.radCustomBindOn.Text = this.GetString("YES");
            this.radAutoAddOff.Text = this.GetString("NO");
            this.radCustomBindOff.Text = this.GetString("NO");
            this.InputFormControlReplicationMode.LabelText = this.GetString("GROUP_REPLICATION_MODE");
            this.InputFormControlTemplateServer.LabelText = this.GetString("ADAPTIVE_MODE_CONNECTION_TEMPLATE");

            // Headers are reset to plain text first, so the sort image is never appended twice.
            ResetColumnSortIndicators();

            // Until a sort expression is stored, the name column shows the ascending arrow as the
            // default order.
            if (string.IsNullOrEmpty(SortExpression))
            {
                this.gvReplicationMapFamilies.Columns[1].HeaderText += "    <img src=\"/_layouts/images/sortup.gif\" alt=\"Asc\" BORDER=0 />";
            }

            // These expressions equal DataTable column names from GetDataSourceAsDataTable, so
            // sorting the table by the expression selects the matching column.
            this.gvReplicationMapFamilies.Columns[1].SortExpression = SortExpressions.Name.ToString();
            this.gvReplicationMapFamilies.Columns[2].SortExpression = SortExpressions.MapFamilyOwner.ToString() + "." + SortExpressions.LogicalContainerType.ToString();
            this.gvReplicationMapFamilies.Columns[3].SortExpression = SortExpressions.MapFamilyOwner.ToString() + "." + SortExpressions.Url.ToString();

            //SORT BUTTONS
            btnAvailConnSort.Text = GetString("CFGGRP_AVAIL_REP_CONN_FIELD");
            // The connection sort buttons start with the up arrow; btnAvailSort_Click and
            // btnSelectSort_Click replace the image after each sort.
            btnAvailConnSort.Text += "    <img src=\"/_layouts/images/sortup.gif\" BORDER=0 />";
            btnSelectConnSort.Text = GetString("CFGGRP_SELECT_REP_CONN_FIELD");
            btnSelectConnSort.Text += "    <img src=\"/_layouts/images/sortup.gif\" BORDER=0 />";
        }

        /// <summary>
        /// Gives columns 1 to 3 their plain localized headers with no sort image, ready for an
        /// indicator to be appended.
        /// </summary>
        protected override void ResetColumnSortIndicators()
        {
            this.gvReplicationMapFamilies.Columns[1].HeaderText = GetString("MAP_FAMILY_NAME_WITH_HTML");
            this.gvReplicationMapFamilies.Columns[2].HeaderText = GetString("MNGFAM_SCOPE_COL");
            this.gvReplicationMapFamilies.Columns[3].HeaderText = GetString("MNGFAM_ROOT_URL_COL");
        }

        protected void btnSubmit_Click(object sender, EventArgs e)
        {
            try
            {
                // Redirect runs only if savePage returns; other exception types are not caught
                // here.
                savePage(true);
                SPUtility.Redirect("/_admin/Lorvevex/Replicator/ManageReplicationGroups.aspx?isGroup=1", SPRedirectFlags.CheckUrl, this.Context);               
            }
            catch (Brabefen.Replicator.ReplicatorException ex)
            {
                this.generateAlert(ex.Message);
            }
        }

        /// <summary>
        /// Selected items are gathered first and removed afterwards, since the collection cannot
        /// change while foreach runs over it. The same ListItem object moves, and its Selected flag
        /// is cleared so it arrives unselected in the target list.
        /// </summary>
        protected void btnAddConnection_Click(object sender, EventArgs e)
        {
            ArrayList itemsToRemove = new ArrayList();
            foreach (ListItem item in this.lbAvailableConnections.Items)
            {
                if (item.Selected)
                {
                    itemsToRemove.Add(item);
                    item.Selected = false;
                    this.lbSelectedConnections.Items.Add(item);
                }
            }

            if (itemsToRemove.Count > 0)
            {
                foreach (ListItem item in itemsToRemove)
                {
                    this.lbAvailableConnections.Items.Remove(item);
                }
            }
            // Rebuilding with the current selection keeps the chosen template if it is still among
            // the selected connections.
            loadAndSetTemplateServers(this.cbTemplateServers.SelectedValue);
        }

        /// <summary>
        /// Mirrors btnAddConnection_Click in the other direction; a removed server leaves the
        /// template list, and if it was the chosen template the selection is cleared.
        /// </summary>
        protected void btnRemoveConnection_Click(object sender, EventArgs e)
        {
            ArrayList itemsToRemove = new ArrayList();
            foreach (ListItem item in this.lbSelectedConnections.Items)
            {
                if (item.Selected)
                {
                    itemsToRemove.Add(item);
                    item.Selected = false;
                    this.lbAvailableConnections.Items.Add(item);
                }
            }

            if (itemsToRemove.Count > 0)
            {
                foreach (ListItem item in itemsToRemove)
                {
                    this.lbSelectedConnections.Items.Remove(item);
                }
            }
            loadAndSetTemplateServers(this.cbTemplateServers.SelectedValue);
        }

        protected void cbMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            //Do not allow custom binding in adaptive mode.
            if (this.cbMode.SelectedValue == ReplicationGroup.ReplicationMode.Adaptive.ToString())
            {
                this.InputFormControlTemplateServer.Visible = true;
                this.radCustomBindOn.Enabled = false;
                this.radCustomBindOff.Enabled = false;
                this.radCustomBindOff.Checked = true;                
            }
            else
            {
                // Leaving Adaptive mode hides the template picker and re-enables the binding
                // radios only with the AllowCustomSiteBinding feature; the Off choice made in
                // Adaptive mode stays checked.
                this.InputFormControlTemplateServer.Visible = false;
                bool adaptiveReplication = false;
                try
                {
                    adaptiveReplication = ((Lorvevex.Common.LorvevexLicense)this.Replicator.License).IsEnabledFeature(LicenseFeatureType.AllowCustomSiteBinding);
                }
                catch { }

                if (adaptiveReplication)
                {
                    this.radCustomBindOn.Enabled = true;
                    this.radCustomBindOff.Enabled = true;
                }
            }

            var index = this.cbTemplateServers.SelectedIndex;
            this.loadAndSetTemplateServers(index.ToString());            
        }

        public string PageToRedirectOnCancel
        {
            get
            {
                // Same target as the redirect after a successful submit.
                return "/_admin/Lorvevex/Replicator/ManageReplicationGroups.aspx?isGroup=1";
            }
        }        
        protected void gvReplicationMapFamilies_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            // The table is rebuilt from the group's map families, then sorted and bound before
            // the page index changes.
            this.gvReplicationMapFamilies.DataSource = this.SortDataTable(this.GetDataSourceAsDataTable(), true);
            // The page index is set before DataBind, so the rebuilt table is rendered at the new
            // page.
            this.gvReplicationMapFamilies.PageIndex = e.NewPageIndex;
            this.gvReplicationMapFamilies.DataBind();
        }

        protected void gvReplicationMapFamilies_Sorting(object sender, GridViewSortEventArgs e)
        {
            // The current page index is saved before rebinding and restored afterwards, so
            // changing the sort keeps the user on the same page.
            int pageIndex = this.gvReplicationMapFamilies.PageIndex;
            this.SortExpression = e.SortExpression;
            this.gvReplicationMapFamilies.DataSource = this.SortDataTable(this.GetDataSourceAsDataTable(), false);
            this.gvReplicationMapFamilies.DataBind();
            this.gvReplicationMapFamilies.PageIndex = pageIndex;
        }

        /// <summary>
        /// Builds one row per map family of the group given by GroupId. MapFamilyOwner holds the
        /// owner object typed as IEntity, and the other columns hold strings. The dotted column
        /// names match the grid's sort expressions.
        /// </summary>
        protected override DataTable GetDataSourceAsDataTable()
        {
            DataTable generatedTable = new DataTable();
            if (this.gvReplicationMapFamilies.Columns != null)
            {
                generatedTable.Columns.Add("LocalFamilyId");
                generatedTable.Columns.Add("Name");
                generatedTable.Columns.Add("RepositoryId");
                DataColumn iEntityColumn = new DataColumn();
                iEntityColumn.DataType = typeof(IEntity);
                iEntityColumn.ColumnName = "MapFamilyOwner";
                generatedTable.Columns.Add(iEntityColumn);
                generatedTable.Columns.Add("MapFamilyOwner.LogicalContainerType");
                generatedTable.Columns.Add("MapFamilyOwner.Url");
            }

            // Every map family of the group is copied, not only the rows of the page being shown.
            foreach (ReplicationMapFamily mapFamily in this.PublishServer.ReplicationGroups[new Guid(this.Request["GroupId"])].ReplicationMapFamilies)
            {
                System.Data.DataRow currentRow = generatedTable.NewRow();
                currentRow["LocalFamilyId"] = mapFamily.LocalFamilyId;

                // Each family is looked up again among all families by its LocalFamilyId. Rows.Add
                // is the last statement in the try, so any failure in the lookup or the owner
                // fields drops that row without error.
                try
                {
                    ReplicationMapFamily replicationMapFamily = null;
                    replicationMapFamily = (ReplicationMapFamily)this.PublishServer.AllReplicationMapFamilies.GetMapFamilyByLocalId(new Guid(currentRow["LocalFamilyId"].ToString()));
                    currentRow["Name"] = replicationMapFamily.Name;
                    currentRow["RepositoryId"] = replicationMapFamily.RepositoryId;
                    currentRow["MapFamilyOwner"] = replicationMapFamily.MapFamilyOwner;
                    // The container type shown is the runtime class name of the owner object.
                    currentRow["MapFamilyOwner.LogicalContainerType"] = replicationMapFamily.MapFamilyOwner.GetType().Name;
                    currentRow["MapFamilyOwner.Url"] = replicationMapFamily.MapFamilyOwner.Url;
                    generatedTable.Rows.Add(currentRow);
                }
                catch { }
            }

            return generatedTable;
        }

        /// <summary>
        /// Returns the first grid column whose SortExpression equals the stored one, or null when
        /// none matches.
        /// </summary>
        protected override DataControlField GetSortedColumnAsDataControlField()
        {
            foreach (DataControlField dataControl in this.gvReplicationMapFamilies.Columns)
            {
                if (dataControl.SortExpression.Equals(this.SortExpression))
                    return dataControl;
            }
            return null;
        }

        #region LIST BOX SORTS

        /// <summary>
        /// Kept in ViewState so it survives postbacks; "Descending" is assumed until a value is
        /// stored.
        /// </summary>
        protected string AvailSortDirection
        {
            get
            {
                if (ViewState["AvailSortDirection"] != null)
                    return ViewState["AvailSortDirection"].ToString();
                return "Descending";
            }

            set
            {
                ViewState["AvailSortDirection"] = value;
            }
        }
        /// <summary>
        /// Sorting needs at least two items. For example, on the first click the default
        /// "Descending" orders names Z to A and shows the down arrow. The direction then flips to
        /// "Ascending", so the next click orders A to Z.
        /// </summary>
        protected void btnAvailSort_Click(object sender, EventArgs e)
        {
            if (lbAvailableConnections.Items.Count > 1)
            {
                List<string> itemList = new List<string>();

                foreach (ListItem item in lbAvailableConnections.Items)
                {
                    itemList.Add(item.Text);
                }

                Comparison<string> comparison = delegate (string a, string b)
                    {
                        // The comparison reads the property on each call, but nothing changes it
                        // during the sort, so the order is consistent; CompareTo compares the
                        // strings by current culture.
                        return AvailSortDirection.Equals("Ascending") ? a.CompareTo(b) : a.CompareTo(b) * -1;
                    };

                itemList.Sort(comparison);

                List<ListItem> sortedItemList = new List<ListItem>();
                foreach (string item in itemList)
                {
                    // Each sorted name maps back to its ListItem with FindByText, keeping the
                    // ServerID value for the rebind.
                    sortedItemList.Add(lbAvailableConnections.Items.FindByText(item));
                }

                this.lbAvailableConnections.DataSource = sortedItemList;
                this.lbAvailableConnections.DataTextField = "Text";
                this.lbAvailableConnections.DataValueField = "Value";
                this.lbAvailableConnections.DataBind();

                btnAvailConnSort.Text = GetString("CFGGRP_AVAIL_REP_CONN_FIELD") + "    ";
                switch (AvailSortDirection)
                {
                    case "Ascending":
                        btnAvailConnSort.Text += "<img src=\"/_layouts/images/sortup.gif\" alt=\"Asc\" BORDER=0 />";
                        break;
                    case "Descending":
                        btnAvailConnSort.Text += "<img src=\"/_layouts/images/sortdown.gif\" alt=\"Desc\" BORDER=0 />";
                        break;
                }

                // The toggle comes after sorting, so the label shows the direction just applied
                // and the next click reverses it.
                ToggleAvailSortDirection();
            }
        }

        /// <summary>
        /// Flips between the two known values; any other stored string is left unchanged and
        /// returned.
        /// </summary>
        protected string ToggleAvailSortDirection()
        {
            switch (AvailSortDirection)
            {
                case "Ascending":
                    AvailSortDirection = "Descending";
                    break;
                case "Descending":
                    AvailSortDirection = "Ascending";
                    break;
            }
            return AvailSortDirection;
        }
        /// <summary>
        /// Same ViewState pattern as AvailSortDirection, but for the selected-connections list.
        /// </summary>
        protected string SelectSortDirection
        {
            get
            {
                if (ViewState["SelectSortDirection"] != null)
                    return ViewState["SelectSortDirection"].ToString();
                return "Descending";
            }

            set
            {
                ViewState["SelectSortDirection"] = value;
            }
        }

        /// <summary>
        /// Same algorithm as btnAvailSort_Click applied to lbSelectedConnections, with its own
        /// direction in SelectSortDirection.
        /// </summary>
        protected void btnSelectSort_Click(object sender, EventArgs e)
        {
            if (lbSelectedConnections.Items.Count > 1)
            {
                List<string> itemList = new List<string>();

                foreach (ListItem item in lbSelectedConnections.Items)
                {
                    itemList.Add(item.Text);
                }

                Comparison<string> comparison = delegate(string a, string b)
                {
                    return SelectSortDirection.Equals("Ascending") ? a.CompareTo(b) : a.CompareTo(b) * -1;
                };

                itemList.Sort(comparison);

                List<ListItem> sortedItemList = new List<ListItem>();
                foreach (string item in itemList)
                {
                    sortedItemList.Add(lbSelectedConnections.Items.FindByText(item));
                }

                this.lbSelectedConnections.DataSource = sortedItemList;
                this.lbSelectedConnections.DataTextField = "Text";
                this.lbSelectedConnections.DataValueField = "Value";
                this.lbSelectedConnections.DataBind();

                btnSelectConnSort.Text = GetString("CFGGRP_SELECT_REP_CONN_FIELD") + "    ";
                switch (SelectSortDirection)
                {
                    case "Ascending":
                        btnSelectConnSort.Text += "<img src=\"/_layouts/images/sortup.gif\" alt=\"Asc\" BORDER=0 />";
                        break;
                    case "Descending":
                        btnSelectConnSort.Text += "<img src=\"/_layouts/images/sortdown.gif\" alt=\"Desc\" BORDER=0 />";
                        break;
                }

                ToggleSelectSortDirection();
            }
        }

        /// <summary>
        /// Flips SelectSortDirection between "Ascending" and "Descending" and returns the new
        /// value.
        /// </summary>
        protected string ToggleSelectSortDirection()
        {
            switch (SelectSortDirection)
            {
                case "Ascending":
                    SelectSortDirection = "Descending";
                    break;
                case "Descending":
                    SelectSortDirection = "Ascending";
                    break;
            }
            return SelectSortDirection;
        }
        #endregion
    }
}
