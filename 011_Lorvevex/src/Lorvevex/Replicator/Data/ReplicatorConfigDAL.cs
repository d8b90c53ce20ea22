/*
 * Reads and writes the replicator's configuration through named SQL Server stored procedures,
 * running each one on the inherited Connection via SqlHelper. Each method converts between CLR
 * values and one kind of result: a scalar, a data reader, a dataset or an output parameter. Most
 * getters turn a missing or NULL result into a default value such as Guid.Empty, string.Empty,
 * DateTime.MinValue, false or an empty object. The license and the replicator data store entries
 * are kept in the database as serialized byte arrays and rebuilt with formatters on the way back.
 * Every catch handles only SqlException: it logs a warning when the database settings ask for it
 * and then rethrows, except that two setters silently ignore error 2812.
 */
using System;
using System.Data;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Common;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.Linq;
using System.Collections.Generic;
using Lorvevex.Common.Databases;

namespace Lorvevex.Replicator.Data
{
	/// <summary>
	/// Data access class for the farm-wide replicator settings; every method depends on the
	/// Connection and Replicator members supplied by BaseDAL, and no method keeps state between
	/// calls.
	/// </summary>
	internal class ReplicatorConfigDAL : BaseDAL
	{
		private const int MAX_LICENSE_SIZE = 50000;

        /// <summary>
        /// Passes the owning Replicator and the target Database to BaseDAL, which supplies the
        /// Connection and the Replicator settings used by the logging checks below.
        /// </summary>
        public ReplicatorConfigDAL(Replicator Replicator, Database Database)
            : base(Replicator, Database)
		{}

		/// <summary>
		/// Returns true once getLicense has run without a SqlException, even if no license is
		/// stored; in that case the ref argument keeps whatever the caller passed in, so callers
		/// must not read true as "a license was found".
		/// </summary>
		public bool GetLicense(ref ReplicatorLicense license, bool logException)
		{
			bool retVal = false;
			object obj = null;
			System.IO.MemoryStream ms = null;
			
			try
			{
				// ExecuteScalar returns the first column of the first row, which is the serialized
				// license bytes, or DBNull when the column is NULL.
				obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getLicense");

				// Both null (no row) and DBNull (NULL column) skip deserialization, which leaves
				// license untouched.
				if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
				{
					ms = new System.IO.MemoryStream((byte[])obj);
                    // The license is read with LicenseBinaryFormatter rather than the stock
                    // BinaryFormatter, so the format must match the one SetLicense writes with.
                    IFormatter formatter = new LicenseBinaryFormatter();
					// The cast assumes the stored bytes deserialize to a ReplicatorLicense; any
					// other graph raises an InvalidCastException, and that is not a SqlException,
					// so it escapes this method without being logged.
					license = (ReplicatorLicense)formatter.Deserialize(ms);
					ms.Close();
				}
				retVal = true;
			}
			catch (SqlException ex)
			{
				// The log switch comes from the replicator's database settings; the exception is
				// rethrown either way, so the caller always sees the failure.
				if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
				throw;
			}
			
			return retVal;
		}

        /// <summary>
        /// Returns true whenever the procedure runs; the out value is DateTime.MinValue when the
        /// stored date is NULL.
        /// </summary>
        public bool GetLicenseRefreshDate(out DateTime LicenseRefreshDate, bool logException)
        {
            bool retVal = false;

            // An out parameter must be assigned before any exit, so the default is set before the
            // call that may throw.
            LicenseRefreshDate = DateTime.MinValue;

            try
            {
                object retObj = null;

                retObj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getLicenseRefreshDate");

                // Only DBNull is tested here; the cast on the next line expects the procedure to
                // return a datetime column.
                if (retObj != DBNull.Value)
                {
                    LicenseRefreshDate = (DateTime)retObj;
                }

                retVal = true;
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Serializes the license and stores it together with its refresh date, but only when the
        /// license has a key; a license with a null or empty key is never written.
        /// </summary>
        public void SetLicense(ReplicatorLicense License)
        {
            if (!string.IsNullOrEmpty(License.LicenseKey))
            {
                try
                {
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        IFormatter formatter = new LicenseBinaryFormatter();
                        // Uses the same LicenseBinaryFormatter that GetLicense reads with, so the
                        // two must stay in step.
                        formatter.Serialize(ms, License);
                        ms.Close();

                        // GetBuffer returns the stream's whole internal array, so the byte array
                        // is sized by the stream's capacity rather than by a copy of the written
                        // bytes.
                        byte[] ar = ms.GetBuffer();

                        // The refresh date stored here is the value GetLicenseRefreshDate later
                        // returns.
                        SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setLicense", new SqlParameter("@License", ar), new SqlParameter("@LicenseRefreshDate", License.LicenseLastUpdatedTime));
                    }
                }
                catch (SqlException ex)
                {
                    if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
                        Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                    throw;
                }
            }
            // setClean runs on both paths, both after a successful write and when the key is empty
            // and nothing is written, but not when the write throws.
            License.setClean();
        }

        /// <summary>
        /// Reads the telemetry flag; the true set before the call is only the out value's initial
        /// assignment, because the method rethrows on failure.
        /// </summary>
        public void GetTelemetry(out bool EnableTelemetry, bool logException)
        {
            EnableTelemetry = true;
            try
            {
                // Unboxing straight to bool means a NULL column (DBNull) raises an
                // InvalidCastException and a missing row raises a NullReferenceException; neither
                // is a SqlException, so neither is caught or logged here.
                EnableTelemetry = (bool)SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getTelemetry");
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions )
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the telemetry flag; a database that lacks the setTelemetry procedure is silently
        /// skipped.
        /// </summary>
        public void SetTelemetry(bool EnableTelemetry)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setTelemetry", new SqlParameter("@EnableTelemetry", EnableTelemetry));
            }
            catch (SqlException ex)
            {
                // SQL Server error 2812 means the named stored procedure could not be found, so an
                // older database without this procedure returns quietly instead of failing.
                if (ex.Number == 2812)
                {
                    // incompatible database schema
                    return;
                }
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions )
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the minimal hooks flag; as with GetTelemetry, a NULL or missing result fails the
        /// bool unbox rather than falling back to the false set first.
        /// </summary>
        public void GetEnableMinimalHooksMode(out bool EnableMinimalHooksMode)
        {
            EnableMinimalHooksMode = false;
            try
            {
                EnableMinimalHooksMode = (bool)SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getEnableMinimalHooksMode");
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions )
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the minimal hooks flag, with the same quiet return as SetTelemetry when the
        /// procedure does not exist.
        /// </summary>
        public void SetEnableMinimalHooksMode(bool EnableMinimalHooksMode)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setEnableMinimalHooksMode", new SqlParameter("@EnableMinimalHooksMode", EnableMinimalHooksMode));
            }
            catch (SqlException ex)
            {
                if (ex.Number == 2812)
                {
                    // incompatible database schema
                    return;
                }
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions )
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Loads the default UNC path, user name and encrypted password from the first row of
        /// getUNCDefaultPath; with no row, an empty UNCDefaultPath is returned instead of null.
        /// </summary>
        public Brabefen.Replicator.UNCDefaultPath GetUNCDefaultPath()
        {
            Brabefen.Replicator.UNCDefaultPath uncPath = new Brabefen.Replicator.UNCDefaultPath();

            SqlDataReader retDataReader = null;
            try
            {
                retDataReader = SqlHelper.ExecuteReader(Connection, CommandType.StoredProcedure, "getUNCDefaultPath");

                // Only the first row is read; any further rows are ignored.
                if ((retDataReader!=null) && retDataReader.Read())
                {
                    //user can be null so we must call toString
                    uncPath.UNCPath = retDataReader["UNCPath"].ToString();
                    // DBNull.ToString() yields an empty string, so a NULL column becomes "" rather
                    // than null.
                    uncPath.UNCUserName = retDataReader["UNCUserName"].ToString();
                    // The password is copied still encrypted; this method does not decrypt it.
                    uncPath.EncryptedUncPassword = retDataReader["UNCPassword"].ToString();
                    retDataReader.Close();
                }
                else
                {
                    // With no row, a fresh instance replaces the one built at the top; the result
                    // is the same, an object with default property values.
                    uncPath = new Brabefen.Replicator.UNCDefaultPath();
                }
                return uncPath;
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
            finally
            {
                // The finally closes the reader on every path, including after the early Close on
                // a found row; closing an already closed SqlDataReader has no effect.
                if (retDataReader != null)
                    retDataReader.Close();
            }
        }

        /// <summary>
        /// Writes the path, user name and encrypted password in one call; the password must already
        /// be encrypted, since it is passed exactly as given.
        /// </summary>
        public void SetUNCDefaultPath(Brabefen.Replicator.UNCDefaultPath path)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setUNCDefaultPath", new SqlParameter("@UNCPath", path.UNCPath),
                    new SqlParameter("@UNCUserName", path.UNCUserName),new SqlParameter("@UNCPassword", path.EncryptedUncPassword));
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Same read pattern as GetUNCDefaultPath: the first row gives the admin name and encrypted
        /// password, NULL columns become "", and no row gives an empty LocalAdminUser.
        /// </summary>
        public Brabefen.Replicator.LocalAdminUser GetLocalAdminUser()
        {
            Brabefen.Replicator.LocalAdminUser adminUser = new Brabefen.Replicator.LocalAdminUser();

            SqlDataReader retDataReader = null;
            try
            {
                retDataReader = SqlHelper.ExecuteReader(Connection, CommandType.StoredProcedure, "getLocalAdminUser");

                if ((retDataReader != null) && retDataReader.Read())
                {
                    //user can be null so we must call toString
                    adminUser.Name = retDataReader["LocalAdminUserName"].ToString();
                    adminUser.EncryptedPassword = retDataReader["LocalAdminPassword"].ToString();
                    retDataReader.Close();
                }
                else
                {
                    adminUser = new Brabefen.Replicator.LocalAdminUser();
                }
                return adminUser;
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
            finally
            {
                if (retDataReader != null)
                    retDataReader.Close();
            }
        }

        /// <summary>
        /// Stores the admin name and the already encrypted password as given.
        /// </summary>
        public void SetLocalAdminUser(Brabefen.Replicator.LocalAdminUser user)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setLocalAdminUser", new SqlParameter("@LocalAdminUserName", user.Name),
                    new SqlParameter("@LocalAdminPassword", user.EncryptedPassword));
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

		/// <summary>
		/// Returns the stamped version, or new Version() (0.0) when nothing is stamped, so callers
		/// can compare against it without a null check.
		/// </summary>
		public Version GetStampedWSSVersion()
		{
			object obj = null;
            Version retVal = null;
			
			try
			{
				obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getStampedWSSVersion");

				if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
				{
					// The text must parse as a Version, for example "14.0.4762.1000"; malformed
					// text makes the constructor throw an exception that is not a SqlException and
					// so is not logged here.
					retVal = new Version(obj.ToString());
				}
				else
				{
                    retVal = new Version();
				}
				return retVal;
			}
			catch (SqlException ex)
			{
				if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
				throw;
			}
		}

		/// <summary>
		/// The caller's version string is written unparsed; GetStampedWSSVersion will later fail on
		/// it if it is not valid Version text.
		/// </summary>
		public void StampWSSVersion(string WSSVersion)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "stampWSSVersion", new SqlParameter("@WSSVersion", WSSVersion));
			}
			catch (SqlException ex)
			{
				if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
				throw;
			}
		}

		public int UpdateDatabaseMaintenanceLocks(Guid VirtualServerID, int EstimatedTime, DateTime DateAdded, string EngineName)
		{
			try
			{
                // The output parameter is seeded with the string "0"; its Direction is set to
                // Output so the procedure's value replaces it after the call.
                SqlParameter paramResult = new SqlParameter("@Result", "0");
                paramResult.Direction = ParameterDirection.Output;

                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "changeDBMaintenanceLock",
                    new SqlParameter("@VirtualServerID", VirtualServerID),
                    new SqlParameter("@EstimatedTime", EstimatedTime),
                    new SqlParameter("@DateAdded", DateAdded),
                    new SqlParameter("@EngineName", EngineName),
                    paramResult
                    );

                // The value is read back as text and parsed, so a procedure returning 1 makes this
                // method return 1; a value that does not parse as an int throws a FormatException,
                // which is not a SqlException.
                return int.Parse(paramResult.Value.ToString());
			}
			catch (SqlException ex)
			{
				if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
				throw;
			}
		}

        /// <summary>
        /// Asks ChangeFarmState to move the farm to the requested state and returns the state the
        /// procedure reports back, which may differ from the one requested.
        /// </summary>
        public ReplicationEngine.FarmState UpdateFarmState(ReplicationEngine.FarmState FarmState, string EngineName, DateTime StateChangeDate)
        {
            try
            {
               // Seeding with FarmState.Ready lets SqlParameter infer the enum's underlying
               // numeric type for the output parameter.
               SqlParameter paramResult = new SqlParameter("@NewFarmState",  ReplicationEngine.FarmState.Ready);
               paramResult.Direction = ParameterDirection.Output;

                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "ChangeFarmState",
                    new SqlParameter("@FarmState", FarmState),
                    new SqlParameter("@FarmStateChangeEngine", EngineName),
                    new SqlParameter("@FarmStateChangeDate", StateChangeDate),
                    paramResult
                    );

                // The returned boxed number is cast back to FarmState; this cast needs the
                // procedure to return a value of the enum's underlying type.
                return (ReplicationEngine.FarmState)paramResult.Value;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the rolled-up farm state through an output parameter of CheckRollupFarmState,
        /// using the same seeding and cast-back as UpdateFarmState.
        /// </summary>
        public ReplicationEngine.FarmState GetRollupFarmState()
        {
            try
            {
                SqlParameter paramResult = new SqlParameter("@FarmState", ReplicationEngine.FarmState.Ready);
                paramResult.Direction = ParameterDirection.Output;

                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "CheckRollupFarmState", paramResult);

                return (ReplicationEngine.FarmState)paramResult.Value;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Stores an arbitrary object by its ID, serialized with the stock BinaryFormatter, along
        /// with its assembly and class names.
        /// </summary>
        internal void AddReplicatorDataStoreEntry(ReplicatorDataStoreEntry repDataEntry)
        {
            try
            {
                // ar and bufflength stay null and 0 when the entry has no data, so the Image
                // parameter is sent without a byte array.
                byte[] ar = null;
                int bufflength = 0;

                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    if (repDataEntry.ReplicatorData != null)
                    {
                        formatter.Serialize(ms, repDataEntry.ReplicatorData);
                        ms.Close();

                        ar = ms.GetBuffer();
                        // The parameter size is taken from the buffer array's length, which
                        // matches the array assigned as the value.
                        bufflength = ar.Length;
                    }
                }
                // The parameter is typed explicitly as Image so that the byte array goes to the
                // ReplicatorData column as binary.
                SqlParameter param = new SqlParameter("@ReplicatorData", SqlDbType.Image, bufflength);
                param.Value = ar;

                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "insertReplicatorDataStore",
                    new SqlParameter("@ReplicatorDataStoreID", repDataEntry.ReplicatorDataStoreID),
                    param,
                    new SqlParameter("@ObjectAssemblyName", repDataEntry.ObjectAssemblyName),
                    new SqlParameter("@ObjectClassName", repDataEntry.ObjectClassName)
                    );
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Removes the data store row with this ID.
        /// </summary>
        public void DeleteReplicatorDataStoreEntry(Guid ReplicatorDataStoreID)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "deleteReplicatorDataStore",
                   new SqlParameter("@ReplicatorDataStoreID", ReplicatorDataStoreID)
                   );
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Loads an entry by ID; when no row exists, a new, empty ReplicatorDataStoreEntry is
        /// returned instead of null, so callers must check its fields to see whether anything was
        /// found.
        /// </summary>
        internal Lorvevex.Replicator.ReplicatorDataStoreEntry GetReplicatorDataStoreEntry(Guid ReplicatorDataStoreID)
        {
            ReplicatorDataStoreEntry repDataEntry = new ReplicatorDataStoreEntry();
            try
            {
                string sSQL = "getReplicatorDataStore";

                DataSet dataSet = Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteDataset(Connection, CommandType.StoredProcedure, sSQL,
                 new SqlParameter("@ReplicatorDataStoreID", ReplicatorDataStoreID));

                // Each link of the dataset is checked in turn, and only the first row of the first
                // table is used.
                if (dataSet != null && dataSet.Tables != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                {
                    System.Data.DataTable dt = dataSet.Tables[0];
                    repDataEntry.ReplicatorDataStoreID = (System.Guid)dt.Rows[0]["ReplicatorDataStoreID"];
                    object obj = dt.Rows[0]["ReplicatorData"];

                    // de-serialize the object
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binForm = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                    // A NULL ReplicatorData column leaves ReplicatorData unset, while the ID,
                    // names and LastModified are still filled in.
                    if ((obj != null) && (obj != DBNull.Value))
                    {
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream((byte[])obj))
                        {
                            // ReplicatorDataStoreBinder is attached before Deserialize so that it
                            // decides the types the stored bytes are mapped to.
                            binForm.Binder = new ReplicatorDataStoreBinder();
                            object objInstance = binForm.Deserialize(ms);
                            repDataEntry.ReplicatorData = objInstance;
                        }
                    }
                    repDataEntry.ObjectAssemblyName = dt.Rows[0]["ObjectAssemblyName"].ToString();
                    repDataEntry.ObjectClassName = dt.Rows[0]["ObjectClassName"].ToString();
                    // The direct cast expects LastModified to be a non-NULL datetime column;
                    // DBNull would throw an InvalidCastException here.
                    repDataEntry.LastModified = (System.DateTime)dt.Rows[0]["LastModified"];
                }
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }

            return repDataEntry;
        }

    	/// <summary>
    	/// Returns the farm ID, or Guid.Empty when none is stored; Guid.Empty therefore doubles as
    	/// the "not set" marker.
    	/// </summary>
    	public Guid GetReplicatorFarmID()
		{
			object obj = null;
			Guid farmID = Guid.Empty;
			
			try
			{
				obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getReplicatorFarmID");

				if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
				{
					// The value goes through ToString, so both a uniqueidentifier column and a
					// GUID string parse; any other text makes the Guid constructor throw a
					// FormatException.
					farmID = new Guid(obj.ToString());
				}
				else
				{
					farmID = Guid.Empty;
				}
				return farmID;
			}
			catch (SqlException ex)
			{
				if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
				throw;
			}
		}

        /// <summary>
        /// Writes the farm ID; passing Guid.Empty stores the same value GetReplicatorFarmID uses
        /// for "not set".
        /// </summary>
        public void SetReplicatorFarmID(Guid ReplicatorFarmID)
        {
			try
			{
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setReplicatorFarmID",new SqlParameter("@FarmID", ReplicatorFarmID));
			}
			catch (SqlException ex)
			{
				if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
				throw;
			}
        }

        /// <summary>
        /// Returns the stored friendly name, or string.Empty when it is NULL or absent.
        /// </summary>
        public string GetReplicatorFarmFriendlyName()
        {
            object obj = null;
            string friendlyName = string.Empty;

            try
            {
                obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getReplicatorFarmFriendlyName");

                if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
                {
                    friendlyName = obj.ToString();
                }
                else
                {
                    friendlyName = string.Empty;
                }
                return friendlyName;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the friendly name unchanged, so an empty string read back cannot be told apart
        /// from a NULL one.
        /// </summary>
        public void SetReplicatorFarmFriendlyName(string ReplicatorFarmFriendlyName)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setReplicatorFarmFriendlyName", new SqlParameter("@FarmFriendlyName", ReplicatorFarmFriendlyName));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the admin farm name, with string.Empty for NULL or no row.
        /// </summary>
        public string GetReplicatorAdminFarmName()
        {
            object obj = null;
            string adminFarmName = string.Empty;

            try
            {
                obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getReplicatorAdminFarmName");

                if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
                {
                    adminFarmName = obj.ToString();
                }
                else
                {
                    adminFarmName = string.Empty;
                }
                return adminFarmName;
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the admin farm name as given.
        /// </summary>
        public void SetReplicatorAdminFarmName(string ReplicatorAdminFarmName)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setReplicatorAdminFarmName", new SqlParameter("@AdminFarmName", ReplicatorAdminFarmName));
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the admin farm ID with the same rules as GetReplicatorFarmID: Guid.Empty when
        /// missing, and a FormatException on text that is not a GUID.
        /// </summary>
        public Guid GetReplicatorAdminFarmID()
        {
            object obj = null;
            Guid farmID = Guid.Empty;

            try
            {
                obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getReplicatorAdminFarmID");

                if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
                {
                    farmID = new Guid(obj.ToString());
                }
                else
                {
                    farmID = Guid.Empty;
                }
                return farmID;
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the admin farm ID.
        /// </summary>
        public void SetReplicatorAdminFarmID(Guid ReplicatorAdminFarmID)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setReplicatorAdminFarmID", new SqlParameter("@AdminFarmID", ReplicatorAdminFarmID));
            }
            catch (SqlException ex)
            {
                if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

		/// <summary>
		/// Returns the ID of the proxy web application, read from
		/// getReplicatorFarmAdminProxyWebAppId, or Guid.Empty when none is stored.
		/// </summary>
		public Guid GetReplicatorFarmSettingsProxyWebAppID()
		{
			object obj = null;
			Guid farmSettingsProxyWebAppID = Guid.Empty;
			
			try
			{
				obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getReplicatorFarmAdminProxyWebAppId");

				if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
				{
					farmSettingsProxyWebAppID = new Guid(obj.ToString());
				}
				else
				{
					farmSettingsProxyWebAppID = Guid.Empty;
				}
				return farmSettingsProxyWebAppID;
			}
			catch (SqlException ex)
			{
				if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
				throw;
			}
		}

        /// <summary>
        /// Writes the proxy web application ID through setReplicatorFarmAdminProxyWebAppId, the
        /// counterpart of the getter above.
        /// </summary>
        public void SetReplicatorFarmSettingsProxyWebAppID(Guid ReplicatorFarmSettingsProxyWebAppID)
        {
			try
			{
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setReplicatorFarmAdminProxyWebAppId",new SqlParameter("@FarmSettingsProxyWebAppID", ReplicatorFarmSettingsProxyWebAppID));
			}
			catch (SqlException ex)
			{
				if( this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
				throw;
			}
        }

		/// <summary>
		/// The addresses are stored as one semicolon-joined string and split back into a list here.
		/// </summary>
		public List<string> GetReplicatorAdminFarmReportingEmailAddresses()
		{
			List<string> retList = null;

			try
			{
				object obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getReplicatorAdminFarmReportingEmailAddresses");
				
				if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
				{
					// For example "a@x;b@y" gives two entries, while an empty string gives a list
					// with one empty entry and a trailing ';' adds an empty last entry; entries
					// are not trimmed.
					retList = obj.ToString().Split(';').ToList();
				}
				else
				{
					// NULL or no row gives an empty list, never null.
					retList = new List<string>();
				}
				
				return retList;
			}
			catch (SqlException ex)
			{
				if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
				throw;
			}
		}

		/// <summary>
		/// Joins the list with ';' as GetReplicatorAdminFarmReportingEmailAddresses expects; an
		/// empty list is stored as "", which reads back as a single empty entry, and a null list
		/// throws before the database is reached.
		/// </summary>
		public void SetReplicatorAdminFarmReportingEmailAddresses(List<string> ReplicatorAdminFarmReportingEmailAddresses)
		{
			try
			{
				SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setReplicatorAdminFarmReportingEmailAddresses", new SqlParameter("@AdminFarmReportingEmailAddresses", string.Join(";", ReplicatorAdminFarmReportingEmailAddresses.ToArray())));
			}
			catch (SqlException ex)
			{
				if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
					Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
				throw;
			}
		}

        /// <summary>
        /// Returns the stored user name, or string.Empty when it is NULL or absent.
        /// </summary>
        public string GetTornenorUserName()
        {
            object obj = null;
            string TornenorUserName = string.Empty;

            try
            {
                obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getTornenorUserName");

                if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
                {
                    TornenorUserName = obj.ToString();
                }
                else
                {
                    TornenorUserName = string.Empty;
                }
                return TornenorUserName;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the user name as given.
        /// </summary>
        public void SetTornenorUserName(string TornenorUserName)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setTornenorUserName", new SqlParameter("@TornenorUserName", TornenorUserName));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }
        
        /// <summary>
        /// Returns the stored password text as held in the database, or string.Empty when it is
        /// NULL or absent.
        /// </summary>
        public string GetTornenorPassword()
        {
            object obj = null;
            string TornenorPassword = string.Empty;

            try
            {
                obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getTornenorPassword");

                if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
                {
                    TornenorPassword = obj.ToString();
                }
                else
                {
                    TornenorPassword = string.Empty;
                }
                return TornenorPassword;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the password text exactly as passed; this method does no encryption.
        /// </summary>
        public void SetTornenorPassword(string TornenorPassword)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setTornenorPassword", new SqlParameter("@TornenorPassword", TornenorPassword));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns whether KPI push is enabled; NULL or no row means false.
        /// </summary>
        public bool GetEnableKPIPushToMonitor()
        {
            object obj = null;
            bool EnableKPIPushToMonitor = false;

            try
            {
                obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getEnableKPIPushToMonitor");

                if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
                {
                    // The value is round-tripped through text: a bit column's ToString gives
                    // "True" or "False", which Boolean.Parse accepts, but text such as "1" would
                    // throw a FormatException.
                    EnableKPIPushToMonitor = Boolean.Parse(obj.ToString());
                }
                else
                {
                    EnableKPIPushToMonitor = false;
                }
                return EnableKPIPushToMonitor;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the KPI push flag.
        /// </summary>
        public void SetEnableKPIPushToMonitor(bool EnableKPIPushToMonitor)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setEnableKPIPushToMonitor", new SqlParameter("@EnableKPIPushToMonitor", EnableKPIPushToMonitor));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the last KPI push attempt time, or DateTime.MinValue when none is recorded.
        /// </summary>
        public DateTime GetLastAttemptKPIPushToMonitor()
        {
            object obj = null;
            DateTime LastAttemptKPIPushToMonitor = DateTime.MinValue;

            try
            {
                obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getLastAttemptKPIPushToMonitor");

                if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
                {
                    // DateTime.ToString followed by DateTime.Parse uses the current culture both
                    // ways, and the text form drops fractions of a second, so the value returned
                    // can be slightly earlier than the one stored.
                    LastAttemptKPIPushToMonitor = DateTime.Parse(obj.ToString());
                }
                else
                {
                    LastAttemptKPIPushToMonitor = DateTime.MinValue;
                }
                return LastAttemptKPIPushToMonitor;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Records the time of the last KPI push attempt.
        /// </summary>
        public void SetLastAttemptKPIPushToMonitor(DateTime LastAttemptKPIPushToMonitor)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setLastAttemptKPIPushToMonitor", new SqlParameter("@LastAttemptKPIPushToMonitor", LastAttemptKPIPushToMonitor));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the last successful KPI push time through the same NULL-to-MinValue and text
        /// round trip as GetLastAttemptKPIPushToMonitor.
        /// </summary>
        public DateTime GetLastSuccessKPIPushToMonitor()
        {
            object obj = null;
            DateTime LastSuccessKPIPushToMonitor = DateTime.MinValue;

            try
            {
                obj = SqlHelper.ExecuteScalar(Connection, CommandType.StoredProcedure, "getLastSuccessKPIPushToMonitor");

                if ((obj != null) && (obj.GetType() != typeof(System.DBNull)))
                {
                    LastSuccessKPIPushToMonitor = DateTime.Parse(obj.ToString());
                }
                else
                {
                    LastSuccessKPIPushToMonitor = DateTime.MinValue;
                }
                return LastSuccessKPIPushToMonitor;
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }

        /// <summary>
        /// Records the time of the last successful KPI push.
        /// </summary>
        public void SetLastSuccessKPIPushToMonitor(DateTime LastSuccessKPIPushToMonitor)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "setLastSuccessKPIPushToMonitor", new SqlParameter("@LastSuccessKPIPushToMonitor", LastSuccessKPIPushToMonitor));
            }
            catch (SqlException ex)
            {
                if (this.Replicator.Settings.DataBaseSettings.LogExceptions)
                    Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
                throw;
            }
        }
    }
}
