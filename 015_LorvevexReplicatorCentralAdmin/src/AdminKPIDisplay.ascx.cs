using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;

namespace Lorvevex.Replicator.CentralAdmin
{
	/// <summary>
	/// User control that lists the KPI sets of the farms an administrative farm watches. Picking a set
	/// keeps its index across requests in the SelectedAdminKPISet query value; -1 means none is picked.
	/// </summary>
	public class AdminKPIDisplay : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.DataList dlAdminKPIs;

		protected Brabefen.KPI.Resultant.KPIResultantSet _kpiResults;

		private const string SELECTED_ADMIN_KPI_SET = "SelectedAdminKPISet";

		protected void Page_Load(object sender, System.EventArgs e)
		{
			if (!this.IsPostBack)
			{
				dlAdminKPIs.DataBind();
			}
		}

		/// <summary>
		/// Remembers the picked set in the query string and shows the page again.
		/// </summary>
		protected void dlAdminKPIs_ItemCommand(object source, DataListCommandEventArgs e)
		{
			string url = Request.Url.AbsolutePath;
			NameValueCollection urlQueryStringItems = HttpUtility.ParseQueryString(HttpContext.Current.Request.QueryString.ToString());
			urlQueryStringItems.Remove(AdminKPIDisplay.SELECTED_ADMIN_KPI_SET);
			urlQueryStringItems.Add(AdminKPIDisplay.SELECTED_ADMIN_KPI_SET, e.Item.ItemIndex.ToString());
			SPUtility.Redirect(url + "?" + urlQueryStringItems.ToString(), SPRedirectFlags.Static, Context);
		}

		/// <summary>
		/// KPI sets of the watched farms, databound to the list
		/// </summary>
		public Brabefen.KPI.Resultant.KPIResultantSet KPIs
		{
			get { return _kpiResults; }
			set
			{
				_kpiResults = value;
				this.dlAdminKPIs.DataSource = _kpiResults;
			}
		}

		/// <summary>
		/// Index of the picked set in KPIs, or -1 when none is picked
		/// </summary>
		public int SelectedAdminKPISet
		{
			get
			{
				int selectedIndex;
				if (Request[AdminKPIDisplay.SELECTED_ADMIN_KPI_SET] == null || !Int32.TryParse(Request[AdminKPIDisplay.SELECTED_ADMIN_KPI_SET], out selectedIndex))
					return -1;
				return selectedIndex;
			}
		}
	}
}
