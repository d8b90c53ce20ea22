/*
 * Lists site collections as a DataTable of URL, server-relative URL, owner login and host name,
 * sorted by URL. Each SPSite is fetched by index and disposed right after its row is written. Each
 * field read sits in its own try, so one failure leaves just that cell empty.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Data;

namespace Lorvevex.SynfoStats
{
	internal class SiteCollects
	{
		private SPSiteCollection  _spSiteCollects;
		private DataTable _siteCollects;

		public SiteCollects(SPSiteCollection x)
		{
			_spSiteCollects = x;
			loadSiteCollects();
		}

		public DataTable ReturnSiteCollects
		{
			get { return _siteCollects;}
		}

		void loadSiteCollects()
		{
			_siteCollects = new DataTable("SiteCollections");

			DataColumn dc = new DataColumn("URL", System.Type.GetType("System.String"));
			_siteCollects.Columns.Add(dc);		

			dc = new DataColumn("ServerRelativeURL", System.Type.GetType("System.String"));
			_siteCollects.Columns.Add(dc);		

			dc = new DataColumn("Owner", System.Type.GetType("System.String"));
			_siteCollects.Columns.Add(dc);		

			dc = new DataColumn("HostServer", System.Type.GetType("System.String"));
			_siteCollects.Columns.Add(dc);		


			for(int x=0; x<_spSiteCollects.Count; x++)
			{			
				// The using block disposes each SPSite once its values have been copied into plain
				// strings, so no site object outlives its row.
				using (SPSite s = _spSiteCollects[x])
				{

					string url = "";
					string serverRelativeUrl = "";
					string owner = "";
					string hostName = "";
					SPSite o_SPSiteLocal = null;
					try 
					{
						o_SPSiteLocal = s;
					}
					catch(Exception e)
					{
						string ReturnString = "Unable to access SPSite object. ERROR:" + e.ToString() + "." ;
						url = ReturnString;
						Console.WriteLine(Environment.NewLine + ReturnString + Environment.NewLine);
					}
					if (o_SPSiteLocal != null)
					{
						try
						{
							url = o_SPSiteLocal.Url.ToString();
						}
						catch
						{}
						try
						{
							serverRelativeUrl = o_SPSiteLocal.ServerRelativeUrl.ToString();
						}
						catch
						{}
						try
						{
							// If Owner is null, reading LoginName throws and the empty catch
							// leaves the Owner cell as an empty string.
							owner = o_SPSiteLocal.Owner.LoginName.ToString();
						}
						catch
						{}					
						try
						{
							hostName = o_SPSiteLocal.HostName.ToString();
						}
						catch
						{}

					}
					
					DataRow dRow = _siteCollects.NewRow();
					dRow["URL"] = url;
					dRow["ServerRelativeURL"] = serverRelativeUrl;
					dRow["Owner"] = owner;
					dRow["HostServer"] = hostName;
					_siteCollects.Rows.Add(dRow);
				}
			}

			//Save the DataRows into a DataView so we can sort it easily!
			DataTable dtClone = _siteCollects.Clone();
			dtClone.Rows.Clear();
			DataView dv = new DataView(_siteCollects);
			// Sorting is a plain string order on URL, and ImportRow copies each row into the empty
			// clone in that order.
			dv.Sort ="URL";
			foreach (DataRowView drv in dv)
			{				
				dtClone.ImportRow(drv.Row);				
			}
			_siteCollects = dtClone ;
		}
	}
}
