/*
 * Asks a SQL Server, using Windows integrated authentication, for its @@version text and returns
 * it; if the connection or query fails, it returns an error message instead.
 */
using System;
using System.Data.SqlClient;

namespace Lorvevex.SynfoStats
{
	internal class SQLServer
	{
		public SQLServer()
		{ }

		public string SQLServerVersion(string serverName , string configDBName)
		{
			string s_Value= "";

			SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder();
			// Null arguments become empty strings so the builder still produces a connection
			// string; the failure then shows up at Open and comes back as the error text.
			connectionBuilder.DataSource = serverName ?? "";
			connectionBuilder.InitialCatalog = configDBName ?? "";
			connectionBuilder.IntegratedSecurity = true;
			
			using(SqlConnection dbConnection = new SqlConnection(connectionBuilder.ConnectionString))
			{
				try
				{ 
					dbConnection.Open();
					
					SqlCommand dbCommand = new SqlCommand("SELECT @@version" , dbConnection);
					
					s_Value = (string)dbCommand.ExecuteScalar();
				}
				catch(Exception e)
				{
					string s = "Unable to process SQLServerVersion. ERROR: " + e.ToString() + ".";
					s_Value = s;
				}
				finally
				{
					if (dbConnection != null)
					{
						dbConnection.Close(); 
						dbConnection.Dispose(); 
					}
				}
			}
			return s_Value;
		}
	}
}
