/*
 * Builds a DataTable of farm servers with name, role, status and whether each is the local server.
 * It also stores a SQL Server version read by connecting to that server's name with the
 * configuration database as the catalog. The table is filled in the constructor and sorted by name
 * before ReturnServers hands it out. Each field is read in its own try, so a failing property
 * leaves only its cell at the default.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.Data;


namespace Lorvevex.SynfoStats
{
	internal class Servers
	{
		private Microsoft.SharePoint.Administration.SPServerCollection _spServerCollect;
		private string _configDBName;
		private DataTable _servers;

		public Servers(Microsoft.SharePoint.Administration.SPServerCollection x , string y)
		{
			_spServerCollect = x;
			// A null configuration database name turns off the SQL query and marks every row's
			// version as Access Denied.
			_configDBName = y ;
			loadServers();
		}

		public DataTable ReturnServers
		{
			get { return _servers;}
		}

		void loadServers()
		{
			_servers = new DataTable("Servers");

			DataColumn dc = new DataColumn("Name", System.Type.GetType("System.String"));
			_servers.Columns.Add(dc);		

			dc = new DataColumn("Role", System.Type.GetType("System.String"));
			_servers.Columns.Add(dc);
		
			dc = new DataColumn("Status", System.Type.GetType("System.String"));
			_servers.Columns.Add(dc);		

			dc = new DataColumn("Local", System.Type.GetType("System.Boolean"));
			_servers.Columns.Add(dc);		

			dc = new DataColumn("SQLServerVersion", System.Type.GetType("System.String"));
			_servers.Columns.Add(dc);					

			foreach (SPServer f in _spServerCollect)
			{

				string name = "";
				string role = "";
				string status = "";
				bool local = false;
				string sqlServerVersion = "";

				SPServer o_SPServerLocal = null;
				try 
				{
					o_SPServerLocal = f;
				}
				catch(Exception e)
				{
					string ReturnString = "Unable to access SPServer object. ERROR:" + e.ToString() + "." ;
					name = ReturnString;
					Console.WriteLine(Environment.NewLine + ReturnString + Environment.NewLine);
				}
				if (o_SPServerLocal != null)
				{
					try
					{
						name = o_SPServerLocal.Name ;
					}
					catch
					{}
					try
					{
						role = o_SPServerLocal.Role.ToString();
					}
					catch
					{}
					try
					{
						status = o_SPServerLocal.Status.ToString();
					}
					catch
					{}
					try
					{
						// The row is compared with SPServer.Local; if that comparison throws,
						// Local stays false and the row is still written.
						if (o_SPServerLocal.Equals(SPServer.Local))
						{
							local = true;
						}
					}
					catch
					{}
					if (_configDBName != null)
					{
						try
						{
							SQLServer x = new SQLServer();
							// There is one connection attempt per server; a failed connection
							// returns its error text, which becomes the cell value.
							sqlServerVersion = x.SQLServerVersion(o_SPServerLocal.Name , _configDBName);
						}
						catch
						{}
					}
					else
					{
						sqlServerVersion = "Access Denied";
					}

				}

				DataRow drow = _servers.NewRow();
				drow["Name"] = name;
				drow["Role"] = role;
				drow["Status"] = status;
				drow["Local"] = local;
				drow["SQLServerVersion"] = sqlServerVersion;
				
				_servers.Rows.Add(drow);
			}

			//Save the DataRows into a DataView so we can sort it easily!
			DataTable dtClone = _servers.Clone();
			dtClone.Rows.Clear();
			DataView dv = new DataView(_servers);
			// Uses the same schema-only clone and sorted import as the other tables, so the row
			// order of the returned table follows Name.
			dv.Sort ="Name";
			foreach (DataRowView drv in dv)
			{				
				dtClone.ImportRow(drv.Row);				
			}
			_servers = dtClone ;

		}
	}
}
