/*
 * Turns a SharePoint feature collection into a DataTable of string columns (name, version, scope,
 * status) with one row per feature, fills it in the constructor and then sorts it by name. Each
 * value is read in its own try, so a failure leaves only that cell empty and the row is still
 * added.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Data;

namespace Lorvevex.SynfoStats
{
	internal class Features
	{
		private Microsoft.SharePoint.SPFeatureCollection  _spFeatures;
		private DataTable _features;

		public Features(Microsoft.SharePoint.SPFeatureCollection x)
		{
			_spFeatures = x;
			// The table is filled here, so ReturnFeatures is ready as soon as construction
			// returns.
			loadFeatures();
		}

		public DataTable ReturnFeatures
		{
			get { return _features;}
		}

		void loadFeatures()
		{
			_features = new DataTable("Features");

			DataColumn dc = new DataColumn("Name", System.Type.GetType("System.String"));
			_features.Columns.Add(dc);		

			dc = new DataColumn("Version", System.Type.GetType("System.String"));
			_features.Columns.Add(dc);		

			dc = new DataColumn("Scope", System.Type.GetType("System.String"));
			_features.Columns.Add(dc);		

			dc = new DataColumn("Status", System.Type.GetType("System.String"));
			_features.Columns.Add(dc);		

			foreach (Microsoft.SharePoint.SPFeature f in _spFeatures)
			{

				string name = "";
				string version = "";
				string scope = "";
				string status = "";
				Microsoft.SharePoint.SPFeature o_SPFeature = null;
				try 
				{
					o_SPFeature = f;
				}
				catch(Exception e)
				{
					string ReturnString = "Unable to access SPFeature object. ERROR:" + e.ToString() + "." ;
					name = ReturnString;
					Console.WriteLine(Environment.NewLine + ReturnString + Environment.NewLine);
				}
				if (o_SPFeature != null)
				{
					try
					{
						// Every column is read through Definition; if Definition is null or a
						// property throws, the empty catch leaves that cell as an empty string.
						name = o_SPFeature.Definition.DisplayName;
					}
					catch
					{}
					try
					{
						version = o_SPFeature.Definition.Version.ToString();
					}
					catch
					{}
					try
					{
						scope = o_SPFeature.Definition.Scope.ToString();
					}
					catch
					{}
					try
					{
						status = o_SPFeature.Definition.Status.ToString();
					}
					catch
					{}

				}
				
				DataRow drow = _features.NewRow();
				drow["Name"] = name;
				drow["Version"] = version;
				drow["Scope"] = scope;
				drow["Status"] = status;						
				_features.Rows.Add(drow);
			}

			//Save the DataRows into a DataView so we can sort it easily!
			DataTable dtClone = _features.Clone();
			dtClone.Rows.Clear();
			// Clone copied only the schema, so importing the rows through a view sorted on Name
			// makes the stored table itself sorted; for example, rows Zeta, Alpha come back as
			// Alpha, Zeta.
			DataView dv = new DataView(_features);
			dv.Sort ="Name";
			foreach (DataRowView drv in dv)
			{				
				dtClone.ImportRow(drv.Row);				
			}
			_features = dtClone ;

		}
	}
}
