#region " NAMESPACE "

using System;
using System.Data;
using System.Data.SqlClient;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;

#endregion

namespace Lorvevex.Replicator.PerformanceCounters
{
    public class PerformanceCounter
    {

        #region " VARIABLES "

        PerformanceCountersDS _dsPerformanceCounters;
        DataRow _rowPerformanceCounters;

        Replicator _replicator;
        Server _repServer;

        #endregion

        #region " CONSTRUCTORS "

        /// <summary>
        /// This method gets the performance counter information based on the server object.
        /// </summary>
        public PerformanceCounter(Server server)
        {
            // Each instance creates its own Replicator and keeps it for later reloads.
            _replicator = new Replicator();

            PerformanceCountersDAL dalPerformanceCounters = new PerformanceCountersDAL(_replicator, _replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            _repServer = server;

            // The DAL is disposed when the block ends, but the returned dataset stays in use by
            // this instance.
            using (dalPerformanceCounters)
            {
                // This overload always reads the Current counter type for the server's own
                // PublishServer.
                _dsPerformanceCounters = dalPerformanceCounters.GetPerformanceCounter(server.ServerID, server.PublishServer.ID, PerformanceCounterTypes.Current);
            }

            // Only the first row of the first table is used. An empty result throws
            // IndexOutOfRangeException, so construction fails when no counter row exists.
            _rowPerformanceCounters = _dsPerformanceCounters.Tables[0].Rows[0];
        }

        /// <summary>
        /// This method gets the performance counter information based on the server id, 
        /// virtual server id and performance counter type.
        /// </summary>
        public PerformanceCounter(int ServerID, Guid VirtualServerID, PerformanceCounterTypes PerfType)
        {
            _replicator = new Replicator();

            PerformanceCountersDAL dalPerformanceCounters = new PerformanceCountersDAL(_replicator, _replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            _repServer = _replicator.PublishServers.GetPublishServerByID(VirtualServerID).Servers[ServerID];

            using (dalPerformanceCounters)
            {
                _dsPerformanceCounters = dalPerformanceCounters.GetPerformanceCounter(ServerID, VirtualServerID, PerfType);
            }

            _rowPerformanceCounters = _dsPerformanceCounters.Tables[0].Rows[0];
        }

        /// <summary>
        /// The method is used to retrieve the performance counters using the VirtualServerID, 
        /// ServerID and Performance Counter Type.
        /// </summary>
        public void GetPerformanceCounter(int ServerID, Guid VirtualServerID, PerformanceCounterTypes PerformanceCounterType)
        {
            // Reloads this instance in place with the Replicator created by the constructor,
            // replacing both the server and the row.
            PerformanceCountersDAL dalPerformanceCounters = new PerformanceCountersDAL(_replicator, _replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            _repServer = _replicator.PublishServers.GetPublishServerByID(VirtualServerID).Servers[ServerID];

            using (dalPerformanceCounters)
            {
                _dsPerformanceCounters = dalPerformanceCounters.GetPerformanceCounter(ServerID, VirtualServerID, PerformanceCounterType);
            }

            _rowPerformanceCounters = _dsPerformanceCounters.Tables[0].Rows[0];
        }
        #endregion

        #region " PROPERTIES "

        internal PerformanceCountersDS.PerformanceCountersRow Row
        {
            // Every counter property reads through this cast, so the row must come from the typed
            // PerformanceCounters table.
            get { return (PerformanceCountersDS.PerformanceCountersRow)_rowPerformanceCounters; }
        }

        /// <summary>
        /// Gets the source ID of the registered entity.
        /// </summary>
        public long ID
        {
            get { return Row.Id; }
        }

        /// <summary>
        /// Gets the server id of the server.
        /// </summary>
        public int ServerID
        {
            get { return Row.ServerID; }
        }

        /// <summary>
        /// Gets the virtual server id of the virtual server.
        /// </summary>
        public Guid VirtualServerID
        {
            get { return Row.VirtualServerID; }
        }

        /// <summary>
        /// Gets the total package size processed for inbound packages.
        /// </summary>
        public long TotalPackageSizeProcessedInbound
        {
            get { return Row.TotalPackageSizeProcessedInbound; }
        }

        /// <summary>
        /// Gets the total package size processed for outbound packages.
        /// </summary>
        public long TotalPackageSizeProcessedOutbound
        {
            get { return Row.TotalPackageSizeProcessedOutbound; }
        }

        /// <summary>
        /// Gets the total items processed for inbound packages.
        /// </summary>
        public long TotalItemsProcessedInbound
        {
            get { return Row.TotalItemsProcessedInbound; }
        }

        /// <summary>
        /// Gets the total items processed for outbound packages.
        /// </summary>
        public long TotalItemsProcessedOutbound
        {
            get { return Row.TotalItemsProcessedOutbound; }
        }

        /// <summary>
        /// Gets the total transferred size processed for inbound packages.
        /// </summary>
        public long TotalTransferredSizeProcessedInbound
        {
            get { return Row.TotalTransferredSizeProcessedInbound; }
        }

        /// <summary>
        /// Gets the total transferred size processed for outbound packages.
        /// </summary>
        public long TotalTransferredSizeProcessedOutbound
        {
            get { return Row.TotalTransferredSizeProcessedOutbound; }
        }

        /// <summary>
        /// Gets the total packages processed for inbound packages.
        /// </summary>
        public long TotalPackagesProcessedInbound
        {
            get { return Row.TotalPackagesProcessedInbound; }
        }

        /// <summary>
        /// Gets the total packages processed for outbound packages.
        /// </summary>
        public long TotalPackagesProcessedOutbound
        {
            get { return Row.TotalPackagesProcessedOutbound; }
        }

        /// <summary>
        /// Gets the last modified date of an entity.
        /// </summary>
        public DateTime LastModifiedDate
        {
            get
            {
                try
                {
                    return Row.LastModifiedDate;
                }
                catch
                {
                    // A typed row getter throws when the column holds DBNull; MinValue stands in
                    // for a missing date.
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Gets the created date of an entity.
        /// </summary>
        public DateTime CreatedDate
        {
            get
            {
                try
                {
                    return Row.CreatedDate;
                }
                catch
                {
                    // Same as LastModifiedDate: a null CreatedDate reads as DateTime.MinValue.
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Gets the performance counter type
        /// </summary>
        public PerformanceCounterTypes Type
        {
            // The cast does not validate the stored number, so an undefined value gives an unnamed
            // enum value that ToString prints as digits.
            get { return (PerformanceCounterTypes)Row.Type; }
        }

        /// <summary>
        /// Gets the underlying data row.
        /// </summary>
        internal PerformanceCountersDS.PerformanceCountersRow PerformanceCounterRow
        {
            get { return this.Row; }
        }

        #endregion
        
        #region " PUBLIC "

        /// <summary>
        /// This method is used to Create a snap of the performance counter data.
        /// </summary>
        public static DateTime CreatePerformanceCounterSnapshot(Replicator Replicator, int ServerID, Guid VirtualServerID, PerformanceCounterTypes PerformanceCounterType)
        {
            DateTime CreatedDate;

            PerformanceCountersDAL dalPerformanceCounters = new PerformanceCountersDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);

            using (dalPerformanceCounters)
            {
                // Returns the creation date that the DAL reports for the new snapshot.
                CreatedDate = dalPerformanceCounters.CreatePerformanceCounterSnapshot(ServerID, VirtualServerID, PerformanceCounterType);
            }
            return CreatedDate;
        }

        public static void DumpPerformanceCounterDataHeader()
        {
            // The leading NewLine plus WriteLine puts a blank line before the header, as it also
            // does before each data line.
            string builder = Environment.NewLine
                           + "ServerName, CounterType, TotalPackagesProcessedInbound, "
                           + "TotalItemsProcessedInbound, TotalOriginalSizeProcessedInbound, TotalCompressedSizeProcessedInbound, "
                           + "TotalPackagesProcessedOutbound, "
                           + "TotalItemsProcessedOutbound, TotalOriginalSizeProcessedOutbound, TotalCompressedSizeProcessedOutbound, "
                           + "CreatedDate, LastModifiedDate";

            Console.WriteLine(builder);
        }

        public void DumpPerformanceCounterData()
        {
            // Field order must stay in step with DumpPerformanceCounterDataHeader. The fifth and
            // sixth columns print TotalTransferredSize then TotalPackageSize under the header's
            // original and compressed size labels.
            string builder = Environment.NewLine
                + _repServer.Name + ", " + this.Type.ToString() + ", "
                + this.TotalPackagesProcessedInbound.ToString() + ", " + TotalItemsProcessedInbound.ToString() 
                +  ", " + this.TotalTransferredSizeProcessedInbound.ToString() + ", "
                + this.TotalPackageSizeProcessedInbound.ToString() + ", "
                + this.TotalPackagesProcessedOutbound.ToString() + ", " + this.TotalItemsProcessedOutbound.ToString() 
                + ", " + this.TotalTransferredSizeProcessedOutbound.ToString() + ", "
                + this.TotalPackageSizeProcessedOutbound.ToString() + ", ";

            try
            {
                // Because CreatedDate already maps a failure to DateTime.MinValue, a missing date
                // prints as that value rather than as a blank.
                builder += this.CreatedDate.ToString() + ", ";
            }
            catch
            {
                builder += " , ";
            }

            try
            {
                builder += this.LastModifiedDate.ToString();
            }
            catch
            {
            }


            Console.WriteLine(builder);
        }

        #endregion
    }
}
