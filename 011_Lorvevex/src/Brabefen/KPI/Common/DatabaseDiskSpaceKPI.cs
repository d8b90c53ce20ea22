/*
 * Measures the smallest free space, in whole megabytes, among the volumes that hold a database's
 * files, and rates it against two thresholds. Evaluate connects with
 * DatabaseConnectivityKPI.connectionString and runs FREE_SPACE_QUERY with the database name passed
 * as a parameter. It then maps the number to Fail, Warning or Pass. A missing value or any
 * exception yields Fail with an explanatory message. The status is set before internalEvaluate
 * runs and before the result is built.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Brabefen.KPI;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;
using Brabefen.KPI.Contracts.Comparator;
using Microsoft.ApplicationBlocks.Data;

namespace Brabefen.KPI.Common
{
    /// <summary>
    /// Checks the free space (in MB) that the database server reports on the fullest volume
    /// holding DatabaseName's files: below MinimumThreshold fails, below MaximumThreshold warns,
    /// otherwise passes.
    /// </summary>
    [Serializable]
    public class DatabaseDiskSpaceKPI : DatabaseKPIBase, INumericalRangeKPI
    {
        #region Constants
        /// <summary>
        /// Each data and log file is paired with the stats of the volume it sits on, and MIN keeps
        /// the volume with the least room. Dividing bigint bytes by the int 1048576 is integer
        /// division, so 5,370,000,000 bytes becomes 5121 MB and the fraction is dropped. When no
        /// file matches, the query returns one row holding NULL.
        /// </summary>
        private const string FREE_SPACE_QUERY =
            "SELECT MIN(vs.available_bytes) / 1048576 FROM sys.master_files AS f "
            + "CROSS APPLY sys.dm_os_volume_stats(f.database_id, f.file_id) AS vs "
            + "WHERE f.database_id = DB_ID(@DatabaseName)";
        #endregion Constants

        #region Fields
        /// <summary>
        /// With both defaults left in place, free space is never below int.MinValue but is
        /// practically always below int.MaxValue, so the check reports Warning until
        /// MaximumThreshold is set.
        /// </summary>
        private int _minimumThreshold = int.MinValue;
        private int _maximumThreshold = int.MaxValue;
        #endregion Fields

        #region Constructors
        public DatabaseDiskSpaceKPI()
            : base()
        {
        }
        #endregion Constructors

        #region Public Properties
        [ExportSettings]
        public int MinimumThreshold
        {
            get { return _minimumThreshold; }
            set { _minimumThreshold = value; }
        }

        [ExportSettings]
        public int MaximumThreshold
        {
            get { return _maximumThreshold; }
            set { _maximumThreshold = value; }
        }
        #endregion Public Properties

        #region IKPI Interface Methods
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            IKPIResultant result = null;

            if (shouldEvaluate(this))
            {
                string additionalInfo;

                try
                {
                    object freeMB;
                    using (SqlConnection connection = new SqlConnection(DatabaseConnectivityKPI.connectionString(this.DatabaseServer, this.DatabaseName)))
                    {
                        freeMB = SqlHelper.ExecuteScalar(connection, CommandType.Text, FREE_SPACE_QUERY, new SqlParameter("@DatabaseName", this.DatabaseName));
                    }

                    // A NULL from the query arrives as DBNull. Throwing here sends it through the
                    // catch, so it is reported as Fail like any other read error.
                    if (freeMB == null || freeMB == DBNull.Value)
                        throw new InvalidOperationException(string.Format("The server holds no files of the database {0}.", this.DatabaseName));

                    long free = Convert.ToInt64(freeMB);
                    // The comparisons are strict and Minimum is checked first. With Minimum 1024
                    // and Maximum 4096, 500 fails, 2000 warns, and exactly 4096 passes. The int
                    // thresholds widen to long for the comparison.
                    if (free < this.MinimumThreshold)
                        _KPIStatus = KPIStatus.Fail;
                    else if (free < this.MaximumThreshold)
                        _KPIStatus = KPIStatus.Warning;
                    else
                        _KPIStatus = KPIStatus.Pass;

                    additionalInfo = string.Format("{0:N0} MB free for the database {1} on {2}.", free, this.DatabaseName, this.DatabaseServer);
                }
                catch (Exception x)
                {
                    _KPIStatus = KPIStatus.Fail;
                    additionalInfo = string.Format("The free space of the database {0} on {1} could not be read: {2}", this.DatabaseName, this.DatabaseServer, x.Message);
                }

                this.internalEvaluate();
                result = new KPIResultantType1(this.Name, this.Id, this.Status, additionalInfo, this.EvaluationLocation, this.ResultExpiry);
            }

            return result;
        }
        #endregion IKPI Interface Methods
    }
}
