/*
 * Reads and writes replicator configuration held in SQL Server, making one stored procedure call
 * per method through SqlHelper on the Connection inherited from BaseDAL. Most settings come in
 * Get/Set pairs. The getters turn an empty result or SQL NULL into an empty default (a blank
 * object, Guid.Empty, an empty string, Version 0.0 or an empty list) instead of throwing. Data
 * store entries work differently: on insert an arbitrary object is binary-serialized into an image
 * column, and on read it is deserialized with a custom binder. Every method catches only
 * SqlException, logs it as a warning when LogExceptions is set, and rethrows it unchanged;
 * SetTelemetry alone swallows one error number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using System.IO;
using System.Linq;

using Lorvevex.Common.Databases;
using Lorvevex.Common;
using Lorvevex.Replicator;

using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Reflection;

namespace Brabefen.Replicator.Data
{
	/// <summary>
	/// Holds no state of its own beyond what BaseDAL provides, and each method is a separate stored
	/// procedure call, so no method depends on another having been called first.
	/// </summary>
	public class ReplicatorConfigDAL : BaseDAL
	{
		//50K Byte Maximum License String Length
		private const int MAX_LICENSE_SIZE = 50000;

		/// <summary>
		/// The database and impersonator are handed straight to BaseDAL, and the Connection and
		/// LogExceptions members used by every method here come from that base.
		/// </summary>
		public ReplicatorConfigDAL(Database Database, Impersonator Impersonator) : base(Database, Impersonator)
		{
		}

		/// <summary>
		/// Returns the flag through the out parameter. The scalar must come back as a SQL bit,
		/// because the direct cast to bool throws InvalidCastException for any other type, and this
		/// handler does not catch that exception.
		/// </summary>
		public void GetTelemetry(out bool EnableTelemetry, bool logException)
		{
            EnableTelemetry = true;
			try
			{
				EnableTelemetry = (bool)SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getTelemetry");
			}
			catch(SqlException sExc)
			{
				// Only SqlException is logged here, and the bare throw rethrows the same exception
				// with its stack trace intact; every method below repeats this pattern.
				if(LogExceptions)
					ReplicatorException.LogWarningException(sExc);

				throw;
			}
		}

        public void SetTelemetry(bool EnableTelemetry)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setTelemetry",
                    new SqlParameter("@EnableTelemetry", EnableTelemetry));
            }
            catch(SqlException sExc)
        	{
				// The error number is checked before logging, so in this case nothing is logged or
				// thrown, and the caller cannot tell that the setting was not saved.
				if (sExc.Number == 2812)
					//SP does not exist: Do not throw exception
					return;

                if (LogExceptions)
                    ReplicatorException.LogWarningException(sExc);

                throw;
        	}
        }

        /// <summary>
        /// Reads only the first row. With no rows it returns a default-constructed UNCDefaultPath,
        /// so callers get an object rather than null on that path.
        /// </summary>
        public UNCDefaultPath GetUNCDefaultPath()
        {
			UNCDefaultPath uncDefaultPath = new UNCDefaultPath();
        	SqlDataReader sqlDR = null;
			try
			{
				sqlDR = SqlHelper.ExecuteReader(this.Connection, CommandType.StoredProcedure, "getUNCDefaultPath");
				if (sqlDR != null && sqlDR.Read()) 
				{
					uncDefaultPath.UNCPath = sqlDR["UNCPath"].ToString();
					uncDefaultPath.UNCUserName = sqlDR["UNCUserName"].ToString();
					// The password column is copied as stored into EncryptedUncPassword; nothing
					// in this method decrypts it.
					uncDefaultPath.EncryptedUncPassword = sqlDR["UNCPassword"].ToString();
					// The reader is closed here and again in finally; closing an already closed
					// SqlDataReader has no effect.
					sqlDR.Close();
				}
				else
				{
					uncDefaultPath = new UNCDefaultPath();
				}
				return uncDefaultPath;
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
			finally
			{
				if (sqlDR != null)
					sqlDR.Close();
			}
        }

        public void SetUNCDefaultPath(UNCDefaultPath path)
        {
            try
            {
                // All three values are written exactly as given. EncryptedUncPassword passes
                // through unchanged, so it must already be in the form that GetUNCDefaultPath
                // reads back.
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setUNCDefaultPath",
                    new SqlParameter("@UNCPath", path.UNCPath),
                    new SqlParameter("@UNCUserName", path.UNCUserName),
                    new SqlParameter("@UNCPassword", path.EncryptedUncPassword));
            }
            catch (SqlException sExc)
            {
                if (LogExceptions)
                {
                    ReplicatorException.LogWarningException(sExc);
                }
                throw;
            }
        }
		/// <summary>
		/// Follows the same read pattern as GetUNCDefaultPath: only the first row is used, and a
		/// blank LocalAdminUser is returned when the procedure yields no row.
		/// </summary>
		public LocalAdminUser GetLocalAdminUser()
		{
			LocalAdminUser user = new LocalAdminUser();
			SqlDataReader sqlDR = null;
			try
			{
				sqlDR = SqlHelper.ExecuteReader(this.Connection, CommandType.StoredProcedure, "getLocalAdminUser");
				if (sqlDR != null && sqlDR.Read()) 
				{
					user.Name = sqlDR["LocalAdminUserName"].ToString();
					user.EncryptedPassword = sqlDR["LocalAdminPassword"].ToString();
					sqlDR.Close();
				}
				else
				{
					user = new LocalAdminUser();
				}
				return user;
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
			finally
			{
				if (sqlDR != null)
					sqlDR.Close();
			}
		}

		public void SetLocalAdminUser(LocalAdminUser user)
		{
			try
			{
				// The password is stored as the text in EncryptedPassword, unchanged, matching
				// what GetLocalAdminUser reads back.
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setLocalAdminUser",
					new SqlParameter("@LocalAdminUserName", user.Name),
					new SqlParameter("@LocalAdminPassword", user.EncryptedPassword));
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}

		/// <summary>
		/// A null or DBNull result gives new Version(), which is 0.0. Otherwise the text is parsed,
		/// so "14.0.7015" becomes major 14, minor 0, build 7015. Text with no dot, such as "14",
		/// makes the Version constructor throw ArgumentException, and this handler does not catch
		/// it.
		/// </summary>
		public Version GetStampedWSSVersion()
		{
			object obj = null;
			Version version = null;

			try
			{
				obj = SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "getStampedWSSVersion");

				// The null check covers a result set with no rows, and the DBNull type check
				// covers a row whose value is SQL NULL.
				if(obj != null && obj.GetType() != typeof(DBNull))
				{
					version = new Version(obj.ToString());
				}
				else
				{
					version = new Version();
				}

				return version;
			}
			catch(SqlException sExc)
			{
				if(LogExceptions)
					ReplicatorException.LogWarningException(sExc);

				throw;
			}
		}

		/// <summary>
		/// Stamps the replicated WSS version in the product DB.
		/// </summary>
		/// <param name="WSSVersion">Replicated WSS Version.</param>
		public void StampWSSVersion(string WSSVersion)
		{

			try
			{
				// The string is stored as given. GetStampedWSSVersion later parses it with the
				// Version constructor, so it needs to be dotted numeric text.
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "stampWSSVersion",
					new SqlParameter("@WSSVersion", WSSVersion));
			}
			catch(SqlException sExc)
			{
				if(LogExceptions)
					ReplicatorException.LogWarningException(sExc);

				throw;
			}
		}
			
		public int UpdateDatabaseMaintenanceLocks(Guid VirtualServerID, int EstimatedTime, DateTime DateAdded, string EngineName)
		{
			try
			{
				// The parameter starts as the string "0" and is marked Output, so the procedure's
				// @Result value is placed in param.Value once the call returns.
				SqlParameter param = new SqlParameter("@Result", "0");
				param.Direction = ParameterDirection.Output;
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "changeDBMaintenanceLock",
					new SqlParameter("@VirtualServerID", VirtualServerID),
					new SqlParameter("@EstimatedTime", EstimatedTime),
					new SqlParameter("@DateAdded", DateAdded),
					new SqlParameter("@EngineName", EngineName),
					param);

				// Going through ToString and then Int32.Parse accepts either an int or numeric
				// text, so 1 and "1" both give 1. A NULL output arrives as DBNull, whose empty
				// text makes Parse throw FormatException, and that exception falls outside the
				// SqlException handler.
				return Int32.Parse(param.Value.ToString());
			}
			catch(SqlException sExc)
			{
				if(LogExceptions)
					ReplicatorException.LogWarningException(sExc);

				throw;
			}
		}

		public void RemoveDatabaseMaintenanceLocks(Guid VirtualServerID, string EngineName)
		{
			try
			{
				// Identifies the lock by the same virtual server ID and engine name pair that
				// UpdateDatabaseMaintenanceLocks passes.
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "removeDBMaintenanceLock",
					new SqlParameter("@VirtualServerID", VirtualServerID),
					new SqlParameter("@EngineName", EngineName));

			}
			catch(SqlException sExc)
			{
				if(LogExceptions)
					ReplicatorException.LogWarningException(sExc);

				throw;
			}
		}

		/// <summary>
		/// Stores ReplicatorData as BinaryFormatter bytes, and GetReplicatorDataStoreEntry reverses
		/// this with the same formatter. The assembly and class names are stored as plain text in
		/// their own columns next to the bytes.
		/// </summary>
		internal void AddReplicatorDataStoreEntry(ReplicatorDataStoreEntry repDataEntry)
		{
			try
			{
				byte[] serializedObj = null;
				int serializedObjLength = 0;
				using (MemoryStream stream = new MemoryStream())
				{
					BinaryFormatter fmt = new BinaryFormatter();
					// When ReplicatorData is null nothing is serialized, so the parameter below
					// carries a null value with size 0.
					if (repDataEntry.ReplicatorData != null)
					{
						fmt.Serialize(stream, repDataEntry.ReplicatorData);
						stream.Close();
						serializedObj = stream.GetBuffer();
						serializedObjLength = serializedObj.Length;
					}
				}

				// The parameter is typed as Image and its size is set to the array length, so the
				// full byte array is sent.
				SqlParameter replicatorDataParameter = new SqlParameter("@ReplicatorData", SqlDbType.Image, serializedObjLength);
				replicatorDataParameter.Value = serializedObj;

				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "insertReplicatorDataStore",
					new SqlParameter("@ReplicatorDataStoreID", repDataEntry.ReplicatorDataStoreID),
					replicatorDataParameter,
					new SqlParameter("@ObjectAssemblyName", repDataEntry.ObjectAssemblyName),
					new SqlParameter("@ObjectClassName", repDataEntry.ObjectClassName)
				);
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
					ReplicatorException.LogWarningException(sExc);

				throw;
			}
		}

		public void DeleteReplicatorDataStoreEntry(Guid ReplicatorDataStoreID)
		{
			try
			{
				// Removes the row written by AddReplicatorDataStoreEntry for this ID.
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "deleteReplicatorDataStore",
					new SqlParameter("@ReplicatorDataStoreID", ReplicatorDataStoreID)
				);
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
					ReplicatorException.LogWarningException(sExc);

				throw;
			}
		}

		/// <summary>
		/// When no row matches, returns a new, empty entry rather than null, so callers must
		/// inspect its fields. Only the first row of the first result table is read.
		/// </summary>
		internal ReplicatorDataStoreEntry GetReplicatorDataStoreEntry(Guid ReplicatorDataStoreID)
		{
			ReplicatorDataStoreEntry repDataStoreEntry = new ReplicatorDataStoreEntry();
			try
			{
				string sprocName = "getReplicatorDataStore";
				DataSet dSet = SqlHelper.ExecuteDataset(this.Connection, CommandType.StoredProcedure, sprocName, new SqlParameter("@ReplicatorDataStoreID", ReplicatorDataStoreID));

				if (dSet != null && dSet.Tables != null && dSet.Tables.Count > 0 && dSet.Tables[0].Rows.Count > 0)
				{
					DataTable result = dSet.Tables[0];

					// The cast needs a uniqueidentifier column here, and the LastModified cast
					// below needs a datetime. A DBNull in either column throws
					// InvalidCastException, which is not caught.
					repDataStoreEntry.ReplicatorDataStoreID = (Guid)result.Rows[0]["ReplicatorDataStoreID"];

					object serializedObj = result.Rows[0]["ReplicatorData"];
					BinaryFormatter fmt = new BinaryFormatter();
					// A NULL column, as written when ReplicatorData was null on insert, leaves
					// ReplicatorData at its default.
					if (serializedObj != null && serializedObj != DBNull.Value)
					{
						using (MemoryStream stream = new MemoryStream((byte[])serializedObj))
						{
							// The binder is assigned before Deserialize so that it takes part in
							// resolving the serialized type names while the object graph is
							// rebuilt.
							fmt.Binder = new ReplicatorDataStoreBinder();
							object obj = fmt.Deserialize(stream);
							repDataStoreEntry.ReplicatorData = obj;
						}
					}

					repDataStoreEntry.ObjectAssemblyName = result.Rows[0]["ObjectAssemblyName"].ToString();
					repDataStoreEntry.ObjectClassName = result.Rows[0]["ObjectClassName"].ToString();
					repDataStoreEntry.LastModified = (DateTime)result.Rows[0]["LastModified"];
				}
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
					ReplicatorException.LogWarningException(sExc);

				throw;
			}

			return repDataStoreEntry;
		}

		#region Replicator Farm Identifier Handling

		public Guid GetReplicatorFarmID()
		{
			object resultId = null;
			Guid replicatorFarmID = Guid.Empty;

			try
			{
				resultId = SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "getReplicatorFarmID");

				// A null or DBNull result yields Guid.Empty, which therefore means "not set".
				// Otherwise the value's text is parsed, which accepts a uniqueidentifier or
				// GUID-formatted text; any other text makes the Guid constructor throw
				// FormatException.
				if (resultId != null && resultId.GetType() != typeof(DBNull))
				{
					replicatorFarmID = new Guid(resultId.ToString());
				}
				else
				{
					replicatorFarmID = Guid.Empty;
				}
				return replicatorFarmID;
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}

		public void SetReplicatorFarmID(Guid ReplicatorFarmID)
		{
			try
			{
				// The procedure's parameter is named @FarmID, and GetReplicatorFarmID reads the
				// value back.
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "setReplicatorFarmID", new SqlParameter("@FarmID", ReplicatorFarmID));
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}
		#endregion

		#region Replicator Farm Friendly Name Handling

		public string GetReplicatorFarmFriendlyName()
		{
			object resultName = null;
			string replicatorFarmFriendlyName = String.Empty;

			try
			{
				resultName = SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "getReplicatorFarmFriendlyName");

				// SQL NULL and an empty result both become an empty string, so callers cannot tell
				// an unset name from one stored as empty.
				if (resultName != null && resultName.GetType() != typeof(DBNull))
				{
					replicatorFarmFriendlyName = resultName.ToString();
				}
				else
				{
					replicatorFarmFriendlyName = string.Empty;
				}
				return replicatorFarmFriendlyName;
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}

		public void SetReplicatorFarmFriendlyName(string ReplicatorFarmFriendlyName)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "setReplicatorFarmFriendlyName", new SqlParameter("@FarmFriendlyName", ReplicatorFarmFriendlyName));
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}
		#endregion

		#region Replicator Admin Farm Name Handling

		public string GetReplicatorAdminFarmName()
		{
			object resultName = null;
			string replicatorAdminFarmName = String.Empty;

			try
			{
				resultName = SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "getReplicatorAdminFarmName");

				// Uses the same null handling as the friendly name: a missing value comes back as
				// an empty string.
				if (resultName != null && resultName.GetType() != typeof(DBNull))
				{
					replicatorAdminFarmName = resultName.ToString();
				}
				else
				{
					replicatorAdminFarmName = string.Empty;
				}
				return replicatorAdminFarmName;
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}

		public void SetReplicatorAdminFarmName(string ReplicatorAdminFarmName)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "setReplicatorAdminFarmName", new SqlParameter("@AdminFarmName", ReplicatorAdminFarmName));
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}
		#endregion

		#region Replicator Admin Farm ID Handling

		public Guid GetReplicatorAdminFarmID()
		{
			object resultId = null;
			Guid replicatorAdminFarmID = Guid.Empty;

			try
			{
				resultId = SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "getReplicatorAdminFarmID");

				// Uses the same conversion as GetReplicatorFarmID: Guid.Empty for a missing value,
				// and a parse of the text otherwise.
				if (resultId != null && resultId.GetType() != typeof(DBNull))
				{
					replicatorAdminFarmID = new Guid(resultId.ToString());
				}
				else
				{
					replicatorAdminFarmID = Guid.Empty;
				}
				return replicatorAdminFarmID;
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}

		public void SetReplicatorAdminFarmID(Guid ReplicatorAdminFarmID)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "setReplicatorAdminFarmID", new SqlParameter("@AdminFarmID", ReplicatorAdminFarmID));
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}
		#endregion

		#region Replicator Farm Settings Proxy Web App ID Handling

		public Guid GetReplicatorFarmSettingsProxyWebAppID()
		{
			object resultId = null;
			Guid replicatorFarmSettingsProxyWebAppID = Guid.Empty;

			try
			{
				// The value comes from getReplicatorFarmAdminProxyWebAppId, the read counterpart
				// of the procedure called by SetReplicatorFarmSettingsProxyWebAppID.
				resultId = SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "getReplicatorFarmAdminProxyWebAppId");

				if (resultId != null && resultId.GetType() != typeof(DBNull))
				{
					replicatorFarmSettingsProxyWebAppID = new Guid(resultId.ToString());
				}
				else
				{
					replicatorFarmSettingsProxyWebAppID = Guid.Empty;
				}
				return replicatorFarmSettingsProxyWebAppID;
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}

		public void SetReplicatorFarmSettingsProxyWebAppID(Guid ReplicatorFarmSettingsProxyWebAppID)
		{
			try
			{
				// Writes through setReplicatorFarmAdminProxyWebAppId with parameter
				// @FarmSettingsProxyWebAppID; the getter above reads the stored value back.
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "setReplicatorFarmAdminProxyWebAppId", new SqlParameter("@FarmSettingsProxyWebAppID", ReplicatorFarmSettingsProxyWebAppID));
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}
		#endregion

		#region Replicator Admin Farm Reporting Email Addresses Handling

		/// <summary>
		/// The list is stored as one semicolon-joined string and is split back into items here.
		/// </summary>
		public List<string> GetReplicatorAdminFarmReportingEmailAddresses()
		{
			List<string> replicatorAdminFarmReportingEmailAddresses = null;

			try
			{
				object resultName = SqlHelper.ExecuteScalar(this.Connection, CommandType.StoredProcedure, "getReplicatorAdminFarmReportingEmailAddresses");

				if (resultName != null && resultName.GetType() != typeof(DBNull))
				{
					// Split keeps empty items, so "a;;b" gives three entries with an empty middle
					// one, and a stored empty string gives a list holding one empty string.
					replicatorAdminFarmReportingEmailAddresses = resultName.ToString().Split(';').ToList();
				}
				else
				{
					// Only a NULL or missing value yields an empty list.
					replicatorAdminFarmReportingEmailAddresses = new List<string>();
				}
				return replicatorAdminFarmReportingEmailAddresses;
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}

		public void SetReplicatorAdminFarmReportingEmailAddresses(List<string> ReplicatorAdminFarmReportingEmailAddresses)
		{
			try
			{
				// Joins the items with ';', so ["a","b"] is stored as "a;b". An item that itself
				// contains ';' comes back from the getter as two items, and an empty list is
				// stored as "" and reads back as [""].
				SqlHelper.ExecuteNonQuery(this.Connection, CommandType.StoredProcedure, "setReplicatorAdminFarmReportingEmailAddresses", new SqlParameter("@AdminFarmReportingEmailAddresses", string.Join(";", ReplicatorAdminFarmReportingEmailAddresses.ToArray())));
			}
			catch (SqlException sExc)
			{
				if (LogExceptions)
				{
					ReplicatorException.LogWarningException(sExc);
				}
				throw;
			}
		}
		#endregion
	}
}
