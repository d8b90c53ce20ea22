/*
 * Builds a DataTable of farm solutions: name, status, deployment state, and comma-separated lists
 * of the servers and web applications each one is deployed to. Rows are produced in the
 * constructor and then sorted by name. Every property read, and each of the two list loops, is
 * wrapped in its own try, so a failure empties or cuts short only the affected cell.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Data;


namespace Lorvevex.SynfoStats
{
	internal class Solutions
	{
		private Microsoft.SharePoint.Administration.SPSolutionCollection _spSolutionCollect;
		private DataTable _solutions;

		public Solutions(Microsoft.SharePoint.Administration.SPSolutionCollection x)
		{
			_spSolutionCollect = x;
			loadSolutions();
		}

		public DataTable ReturnSolutions
		{
			get { return _solutions;}
		}

		void loadSolutions()
		{
			// This table is named Solution in the singular, unlike the plural names of the other
			// tables.
			_solutions = new DataTable("Solution");

			DataColumn dc = new DataColumn("Name", System.Type.GetType("System.String"));
			_solutions.Columns.Add(dc);		

			dc = new DataColumn("Status", System.Type.GetType("System.String"));
			_solutions.Columns.Add(dc);
		
			dc = new DataColumn("DeploymentState", System.Type.GetType("System.String"));
			_solutions.Columns.Add(dc);		

			dc = new DataColumn("ServersDeployedTo", System.Type.GetType("System.String"));
			_solutions.Columns.Add(dc);		

			dc = new DataColumn("WebAppsDeployedTo", System.Type.GetType("System.String"));
			_solutions.Columns.Add(dc);					

			foreach (SPSolution f in _spSolutionCollect)
			{

				string name = "";
				string status = "";
				string deploymentState = "";
				string serversDeployedTo = "";
				string webAppsDeployedTo = "";

				SPSolution o_SPSolution = null;
				try 
				{
					o_SPSolution = f;
				}
				catch(Exception e)
				{
					string ReturnString = "Unable to access SPSolution object. ERROR:" + e.ToString() + "." ;
					name = ReturnString;
					Console.WriteLine(Environment.NewLine + ReturnString + Environment.NewLine);
				}
				if (o_SPSolution != null)
				{
					try
					{
						name = o_SPSolution.Name ;
					}
					catch
					{}
					try
					{
						status = o_SPSolution.Status.ToString();
					}
					catch
					{}
					try
					{
						deploymentState = o_SPSolution.DeploymentState.ToString();
					}
					catch
					{}
					try
					{
				
						// If enumeration throws partway through, the outer empty catch keeps
						// whatever names were joined so far, so the cell can end with a trailing
						// comma and space.
						foreach (SPServer i in o_SPSolution.DeployedServers)
						{
							SPServer o_SPServerLocal = null;
							try 
							{
								o_SPServerLocal = i;
							}
							catch(Exception e)
							{
								string ReturnString = "Unable to process SPServer object at Solutions level. ERROR:" + e.ToString() + "." ;
								// An error here replaces the text built so far rather than adding
								// to it.
								serversDeployedTo = ReturnString;
								Console.WriteLine(Environment.NewLine + ReturnString + Environment.NewLine);
							}
							if (o_SPServerLocal != null)
							{
								// The separator is chosen by position: only the entry whose
								// IndexOf equals Count-1 gets no trailing comma. For servers A, B,
								// C: A is index 0, giving "A, "; B gives "A, B, "; C is index 2,
								// which equals 3-1, giving "A, B, C".
								if (o_SPSolution.DeployedServers.Count-1 == o_SPSolution.DeployedServers.IndexOf(o_SPServerLocal))
								{
									serversDeployedTo += o_SPServerLocal.Name ;
								}
								else
								{
									serversDeployedTo += o_SPServerLocal.Name + ", ";
								}
							}
						}
					}
					catch
					{}
					try
					{
						foreach (SPWebApplication i in o_SPSolution.DeployedWebApplications )
						{
							SPWebApplication o_SPWebApplicationLocal = null;
							try 
							{
								o_SPWebApplicationLocal = i;
							}
							catch(Exception e)
							{
								string ReturnString = "Unable to process SPWebApplication object. ERROR:" + e.ToString() + "." ;
								webAppsDeployedTo = ReturnString;
								Console.WriteLine(Environment.NewLine + ReturnString + Environment.NewLine);
							}
							if (o_SPWebApplicationLocal != null)
							{
								// Uses the same last-entry test as for servers, so a single web
								// application yields just its name with no separator.
								if (o_SPSolution.DeployedWebApplications.Count-1 == o_SPSolution.DeployedWebApplications.IndexOf(o_SPWebApplicationLocal))
								{
									webAppsDeployedTo += o_SPWebApplicationLocal.Name ;
								}
								else
								{
									webAppsDeployedTo += o_SPWebApplicationLocal.Name + ", ";
								}
							}
						}
					}
					catch
					{}
				}


				DataRow drow = _solutions.NewRow();
				drow["Name"] = name;
				drow["Status"] = status;
				drow["DeploymentState"] = deploymentState;
				drow["ServersDeployedTo"] = serversDeployedTo;
				drow["WebAppsDeployedTo"] = webAppsDeployedTo;
				
				_solutions.Rows.Add(drow);
			}

			//Save the DataRows into a DataView so we can sort it easily!
			DataTable dtClone = _solutions.Clone();
			dtClone.Rows.Clear();
			DataView dv = new DataView(_solutions);
			// Rows are ordered by Name only; ImportRow copies them into the schema-only clone in
			// the view's order.
			dv.Sort ="Name";
			foreach (DataRowView drv in dv)
			{				
				dtClone.ImportRow(drv.Row);				
			}
			_solutions = dtClone ;

		}
	}
}
