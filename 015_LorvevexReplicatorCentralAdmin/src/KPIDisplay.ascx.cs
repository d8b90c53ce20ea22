/*
 * Renders a two-level KPI view: an outer list of KPI result sets from the KPIs property, an inner
 * list with the results of the selected set, and a detail panel for the selected result. Selection
 * is not kept in postback state. dlKPIs_ItemCommand updates the selected indexes, then RefreshPage
 * redirects to this page with them encoded as "outer;inner" in the SelectedKPISet query value. The
 * next non-postback request restores both indexes in Page_Load, rebinds, and fills the panel.
 * generateTabDescription shows resource-text descriptions for the same two indexes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Brabefen.Connections.SOM;
using Brabefen.Diagnostics;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;
using Microsoft.SharePoint.Utilities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.CentralAdmin
{
	public class KPIDisplay : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.DataList dlKPIs;
		protected System.Web.UI.WebControls.DataList dlInnerKPIs;
		protected System.Web.UI.WebControls.Panel pnlAdditionalInfo;
		protected System.Web.UI.WebControls.Label lblAdditionalInfo;
		protected System.Web.UI.WebControls.HyperLink hlServer;

		/// <summary>
		/// Backing store for KPIs; Page_Load indexes it by Guid to find the selected set.
		/// </summary>
		protected Brabefen.KPI.Resultant.KPIResultantSet _kpiResults;
        /// <summary>
        /// Name of the request value that carries the selection as "outerIndex;innerIndex", for
        /// example "2;0"; -1 in either half means nothing is selected there.
        /// </summary>
        private const string SELECTED_KPI_SET = "SelectedKPISet";

	
		#region EventHandling

		protected void Page_Load(object sender, System.EventArgs e)
		{
            // Runs on every request, postbacks included, and reads only the query string; the
            // block below reads Request, which also covers form and cookie values.
            generateTabDescription();

			// Data work runs only on non-postback requests, such as the GET that follows
			// RefreshPage's redirect.
			if(!this.IsPostBack)
			{
                // The empty catch swallows parse errors, such as a value with no ';' whose [1]
                // index throws. By then the outer index may already be set while the inner one
                // keeps its default.
                try
                {
                    if (Request[KPIDisplay.SELECTED_KPI_SET] != null)
                    {
                        int selectedIndex = -1;
                        Int32.TryParse(Request[KPIDisplay.SELECTED_KPI_SET].Split(';')[0], out selectedIndex);
                        dlKPIs.SelectedIndex = selectedIndex;

                        Int32.TryParse(Request[KPIDisplay.SELECTED_KPI_SET].Split(';')[1], out selectedIndex);
                        dlInnerKPIs.SelectedIndex = selectedIndex;
                    }
                }
                catch { }

                // The indexes are set before binding, so after DataBind SelectedItem points at the
                // chosen row when the index is in range.
                dlKPIs.DataBind();
                if (dlKPIs.Items.Count > 0 && dlKPIs.SelectedItem != null)
                {
                    // Each outer item holds its set's Guid as text in a label named lblKPISetID;
                    // new Guid throws FormatException if that text is not a Guid.
                    Label lblKPISetID = (Label)dlKPIs.SelectedItem.FindControl("lblKPISetID");
                    Guid iSelectedKPISetIndex = new Guid(lblKPISetID.Text);

                    // The KPIs collection is indexed by this Guid to get the selected result set,
                    // which then becomes the inner list's source.
                    Brabefen.KPI.Resultant.KPIResultantSet kpiResultsSelected = (Brabefen.KPI.Resultant.KPIResultantSet)this.KPIs[iSelectedKPISetIndex];

                	dlInnerKPIs.DataSource = kpiResultsSelected;
					dlInnerKPIs.DataBind();
					dlInnerKPIs.Visible = true;

					if(dlInnerKPIs.SelectedItem != null)
					{
                        // Inner items use the same label ID, which here holds the individual
                        // result's Guid within the selected set.
                        Label lblInnerKPISetID = (Label)dlInnerKPIs.SelectedItem.FindControl("lblKPISetID");
                        Guid iSelectedItem = new Guid(lblInnerKPISetID.Text);

                        Brabefen.KPI.Resultant.IKPIResultant KPIResultIndividual = kpiResultsSelected[iSelectedItem];

						// A null AdditionalInfo is treated as empty so it falls back to the
						// resource text.
						string combinedInfo = (KPIResultIndividual.AdditionalInfo ?? string.Empty).Replace("\r\n", "<br>");
						// Line breaks have been replaced with "<br>" so multi-line info shows as
						// separate lines in the label; an empty result gets the resource text
						// instead.
						if (string.IsNullOrEmpty(combinedInfo))  
						{
							//No additional information
							combinedInfo = Lorvevex.Replicator.Utilities.ResourceText.GetString("REPLICATOR_SUMMARY_NO_ADDITIONAL_INFO");
						}						

						lblAdditionalInfo.Text = combinedInfo;
						pnlAdditionalInfo.Visible = true;


                        // The information link is shown only for Fail or Warning results with a
                        // non-empty InformationURL; otherwise hlServer keeps its markup
                        // visibility.
                        if (KPIResultIndividual.Status == KPIStatus.Fail || KPIResultIndividual.Status == KPIStatus.Warning)
						{
							if (!string.IsNullOrEmpty(KPIResultIndividual.InformationURL)) 
							{
								hlServer.NavigateUrl= KPIResultIndividual.InformationURL;
								hlServer.Visible = true;
							}
						}

                        // Scrolls to and focuses the detail label once the browser finishes
                        // loading, so the detail is in view after the round trip.
                        FocusControlOnPageLoad(lblAdditionalInfo.ClientID);
					}
					else
					{
                        // Reached when a set is selected but no individual result is: telemetry is
                        // recorded with the set's name and the detail panel is hidden.
                        ReplicatorTelemetry.MonitorReplicator_KPIClick(kpiResultsSelected.Name);
						lblAdditionalInfo.Text = string.Empty;
						pnlAdditionalInfo.Visible = false;
					}
                }
				else
                {
					// With no outer selection the inner list is hidden and its source cleared.
					dlInnerKPIs.DataSource = null;
					dlInnerKPIs.Visible = false;
				}

                // Binds the whole control and its children again, including both lists with the
                // sources set above.
                this.DataBind();
			}
        }

        /// <summary>
        /// Shows description text for the selection. The outer index picks one of five main
        /// descriptions, and together with the inner index it picks the subdescription.
        /// </summary>
        private void generateTabDescription()
        {
            if (Request.QueryString[SELECTED_KPI_SET] != null)
            {
                string[] selection = Request.QueryString[SELECTED_KPI_SET].ToString().Split(';');
                int indexKPI = Convert.ToInt32(selection[0]);
                int indexSubKPI = Convert.ToInt32(selection[1]);


                string Description = getDescription(indexKPI);
                string SubDescription = getKpiIndividualDescription(indexKPI, indexSubKPI);

                Table TableContentKPI = this.FindControl("descriptionTable1") as Table;
                Label LabelKPI = this.FindControl("descriptionKPI") as Label;
                showMainKPI(indexKPI, Description, TableContentKPI, LabelKPI);

                Table TableContentSubKPI = this.FindControl("descriptionTable2") as Table;
                Label LabelSubKPI = this.FindControl("subDescriptionKPI") as Label;
                // Passes the inner index, so the subdescription table hides on its own when only a
                // set is selected, as with "1;-1".
                showMainKPI(indexSubKPI, SubDescription, TableContentSubKPI, LabelSubKPI);
            }

        }

        /// <summary>
        /// Any index of 0 or more shows the table and the label with the given text; a negative
        /// index hides both and leaves the label text unchanged.
        /// </summary>
        private void showMainKPI(int index, string Description, Table TableContent, Label LabelDescription)
        {
            if (index > -1)
            {
                TableContent.Visible = true;
                LabelDescription.Visible = true;
                LabelDescription.Text = Description;                
            }
            else
            {
                TableContent.Visible = false;
                LabelDescription.Visible = false;
            }
        }

        /// <summary>
        /// Builds the resource key from a per-set prefix plus the inner index; for example indexKPI
        /// 2 and indexSubKpi 3 give "SUBDESCRIPTION_REPLICATOR_HEALTH_3". An outer index outside 0
        /// to 4 returns an empty string.
        /// </summary>
        private string getKpiIndividualDescription(int indexKPI, int indexSubKpi)
        {
            string trr = "";
            switch (indexKPI)
            {
                case 0:
                    trr = ResourceText.GetString("SUBDESCRIPTION_SYSTEM_HEALT_" + indexSubKpi);
                    break;
                case 1:
                    trr = ResourceText.GetString("SUBDESCRIPTION_REPLICATOR_CONFIGURATION_" + indexSubKpi);
                    break;
                case 2:
                    trr = ResourceText.GetString("SUBDESCRIPTION_REPLICATOR_HEALTH_" + indexSubKpi);
                    break;
                case 3:
                    trr = ResourceText.GetString("SUBDESCRIPTION_LOCAL_PACKAGE_STATUS_" + indexSubKpi);
                    break;
                case 4:
                    trr = ResourceText.GetString("SUBDESCRIPTION_GLOBAL_PACKAGE_STATUS_" + indexSubKpi);
                    break;
                default:
                    break;
            }
            return trr;
        }

        /// <summary>
        /// Maps outer indexes 0 to 4 to fixed resource keys; any other index, -1 included, returns
        /// an empty string.
        /// </summary>
        private string getDescription(int index)
        {
            string trr = "";
            switch (index)
            {
                case 0:
                    trr = ResourceText.GetString("DESCRIPTION_SYSTEM_HEALT");
                    break;
                case 1:
                    trr = ResourceText.GetString("DESCRIPTION_REPLICATOR_CONFIGURATION");
                    break;
                case 2:
                    trr = ResourceText.GetString("DESCRIPTION_REPLICATOR_HEALTH");
                    break;
                case 3:
                    trr = ResourceText.GetString("DESCRIPTION_LOCAL_PACKAGE_STATUS");
                    break;
                case 4:
                    trr = ResourceText.GetString("DESCRIPTION_GLOBAL_PACKAGE_STATUS");
                    break;
                default:
                    break;
            }
            return trr;
        }


        /// <summary>
        /// Registers a script under the key "CtrlFocus" that scrolls the element with the given
        /// client ID into view and focuses it. Only the first block registered with that type and
        /// key is kept per request. The script assigns window.onload, replacing any handler set
        /// that way earlier.
        /// </summary>
        public void FocusControlOnPageLoad(string ClientID)
        {

            this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "CtrlFocus",
                    "<script> \r\n\r\n      function ScrollView()\r\n" +
                          "\r\n      {\r\n         var el = document.getElementById('" + ClientID + "')\r\n" +
                          "         if (el != null)\r\n         {        \r\n            el.scrollIntoView();\r\n" +            
                          "            el.focus();\r\n         }\r\n      }\r\n\r\n      window.onload = ScrollView;\r\n\r\n      </script>");

        }


        /// <summary>
        /// Builds a redirect back to the current path that keeps every other query value and
        /// replaces SelectedKPISet. For example, query "a=1&amp;SelectedKPISet=0;2" with outer
        /// index 1 and inner index -1 becomes "?a=1&amp;SelectedKPISet=1;-1".
        /// </summary>
        private void RefreshPage()
        {
            string url = Request.Url.AbsolutePath;

            // Parsing into a collection lets the old selection be removed by name before the new
            // one is appended.
            NameValueCollection urlQueryStringItems = HttpUtility.ParseQueryString(HttpContext.Current.Request.QueryString.ToString());
            urlQueryStringItems.Remove(KPIDisplay.SELECTED_KPI_SET);

            string queryString = urlQueryStringItems.ToString();
            if (queryString.Length > 0) { queryString += "&"; }

            // The inner index is sent only while an outer item is selected; otherwise -1 is sent.
            string SelectedKPIIndex = this.dlKPIs.SelectedIndex + ";" + (this.dlKPIs.SelectedIndex != -1 ? this.dlInnerKPIs.SelectedIndex : -1);

            queryString += string.Format("{0}={1}", KPIDisplay.SELECTED_KPI_SET, SelectedKPIIndex);
            // After the append above the query is never empty, so the URL always gets a "?".
            if (queryString.Length > 0)
            {
                url += string.Format("?{0}", queryString);
            }

            SPUtility.Redirect(url, SPRedirectFlags.Static, Context);
        }

        #endregion


        /// <summary>
        /// Collection of KPI results to be databound to the KPI list
        /// </summary>
        public Brabefen.KPI.Resultant.KPIResultantSet KPIs
        {
            get
            {
                return _kpiResults;
            }
            set
            {
                _kpiResults = value;
                // Assigning also sets the outer list's source, so it must happen before Page_Load
                // calls dlKPIs.DataBind.
                this.dlKPIs.DataSource = _kpiResults;
            }
        }

		
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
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
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

        #region DataList events

        /// <summary>
        /// Picks the status image and tooltip from the bound item's Status: green for Pass, yellow
        /// for Warning, red for Fail. Any other status leaves the image as set in markup.
        /// </summary>
        protected void dlKPIs_DataBinding(object sender, DataListItemEventArgs e)
		{
			if(e.Item.ItemType != ListItemType.Header || e.Item.ItemType != ListItemType.Footer)
			{
				ImageButton imgStatus = (ImageButton) e.Item.FindControl("imgStatus");

				// Rows without an imgStatus control are skipped.
				if(imgStatus != null)
				{
					switch(((Brabefen.KPI.Resultant.IKPIResultant)e.Item.DataItem).Status)
					{
						case Brabefen.KPI.KPIStatus.Pass:
							imgStatus.ImageUrl = "images/BrabefenKPIGreen.png";
							imgStatus.ToolTip = "Pass";
							break;

						case Brabefen.KPI.KPIStatus.Warning:
							imgStatus.ImageUrl = "images/BrabefenKPIYellow.png";
							imgStatus.ToolTip = "Warning";
							break;

						case Brabefen.KPI.KPIStatus.Fail:
							imgStatus.ImageUrl = "images/BrabefenKPIRed.png";
							imgStatus.ToolTip = "Fail";							
							break;

					}
				}

			}

         }


        /// <summary>
        /// Serves both lists, which are told apart by the sender's ID. The "SelectKPISet" command
        /// selects the clicked item; any other command clears the selection. Choosing an outer set
        /// also resets the inner selection to -1, and RefreshPage carries the new indexes to the
        /// next request in the query string.
        /// </summary>
        protected void dlKPIs_ItemCommand(object sender, System.Web.UI.WebControls.DataListCommandEventArgs e)
		{

            if (e != null && e.Item != null)
            {
                DataList senderDataList = sender as DataList;

                int intSelectedIndex = senderDataList.SelectedIndex;

                if (e.CommandName.Equals("SelectKPISet"))
                    intSelectedIndex = e.Item.ItemIndex;
                else
                    intSelectedIndex = -1;

                if (senderDataList.SelectedIndex != intSelectedIndex)
                    senderDataList.SelectedIndex = intSelectedIndex;

                if (senderDataList.ID.Equals(this.dlKPIs.ID))
                    this.dlInnerKPIs.SelectedIndex = -1;

                senderDataList.DataBind();
            }

            // Runs even when e or its Item is null, redirecting with the lists' current indexes.
            RefreshPage();
        }

        #endregion
	}
}
