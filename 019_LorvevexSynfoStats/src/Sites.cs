using Microsoft.SharePoint;
using System;
using System.Data;

namespace Lorvevex.SynfoStats
{
	/// <summary>
	/// Builds a table of sites with URL, server-relative URL and name, sorted by URL. The
	/// constructor fills it.
	/// </summary>
	internal class Sites
	{
		private SPWebCollection  _spSites;
		private DataTable _sites;

		public Sites(SPWebCollection x)
		{
			_spSites = x;
			loadSites();
		}

		public DataTable ReturnSites
		{
			get { return _sites;}
		}

		void loadSites()
		{
			_sites = new DataTable("Sites");

			DataColumn dc = new DataColumn("URL", System.Type.GetType("System.String"));
			_sites.Columns.Add(dc);

			dc = new DataColumn("ServerRelativeURL", System.Type.GetType("System.String"));
			_sites.Columns.Add(dc);

			dc = new DataColumn("Name", System.Type.GetType("System.String"));
			_sites.Columns.Add(dc);

			// Each site is read in its own try. If one SPWeb throws, for example when opening a
			// site without access, the error is written out and the remaining sites are still
			// read and sorted.
			try
			{
				for(int x=0; x<_spSites.Count; x++)
				{
					try
					{
					// Each SPWeb is disposed after its row is written, because an SPWeb opened by
					// index has to be released.
					using (SPWeb s = _spSites[x])
					{

						string url = "";
						string serverRelativeURL = "";
						string name = "";
						SPWeb o_SPWebLocal = null;
						try 
						{
							o_SPWebLocal = s;
						}
						catch(Exception e)
						{
							string ReturnString = "Unable to access SPWeb object. ERROR:" + e.ToString() + "." ;
							url = ReturnString;
							Console.WriteLine(Environment.NewLine + ReturnString + Environment.NewLine);
						}
						if (o_SPWebLocal != null)
						{
							try
							{
								url = o_SPWebLocal.Url.ToString();
							}
							catch
							{}
							try
							{
								serverRelativeURL = o_SPWebLocal.ServerRelativeUrl.ToString();
							}
							catch
							{}
							try
							{
								name = o_SPWebLocal.Name.ToString();
							}
							catch
							{}

						}
						
						DataRow drow = _sites.NewRow();
						drow["URL"] = url;
						drow["ServerRelativeURL"] = serverRelativeURL;
						drow["Name"] = name;
						
						_sites.Rows.Add(drow);

					}
					}
					catch(Exception ex)
					{
						string ReturnString = "Unable to read site " + x + ". ERROR:" + ex.ToString() + "." ;
						Console.WriteLine(Environment.NewLine + ReturnString + Environment.NewLine);
					}
				}

				//Save the DataRows into a DataView so we can sort it easily!
				DataTable dtClone = _sites.Clone();
				dtClone.Rows.Clear();
				DataView dv = new DataView(_sites);
				dv.Sort ="URL";
				foreach (DataRowView drv in dv)
				{				
					dtClone.ImportRow(drv.Row);				
				}
				_sites = dtClone ;
			}
			catch
			{}

		}
	}
}
