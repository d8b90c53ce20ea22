using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Lorvevex.Replicator.BusinessEntities;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using System.Data.SqlTypes;


namespace Lorvevex.Replicator
{
    public class PackageConnectionsCollection : DatabaseCollection
    {
        public enum PackageNotificationOrder
        { Default, FastestFirst, SlowestFirst, Alternating };

        PackageNotificationOrder _packageConnectionSortOrder = PackageNotificationOrder.Default;
        PackageConnectionsDS _dsPackageConnections = new PackageConnectionsDS();
        bool? _isReplicationNotNeeded = null;

        //This me.constructor... [Modified] startup value...
        internal PackageConnectionsCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject) :
            base(Replicator, Database, ParentObject)
        {
            Modified = DateTime.MinValue;
        }

        /// <summary>
        /// If the value is [MINVALUE] then it is considered a new connection collection and ALL the data for the specified
        /// replication package (source.dest.guid) is stored in it. If the value is != [MINVALUE] then we check the dates and 
        /// if [modified > property] then the collection is assumed an update to a dirty state. IF there are connections
        /// to be collected from the DB then add the new data and any changes made.
        /// </summary>
        public DateTime Modified { get; set; }
        public PackageNotificationOrder PackageConnectionSortOrder
        {
            get { return _packageConnectionSortOrder; }
            set
            {
                bool performRefresh = false;
                if (_packageConnectionSortOrder != value)
                    performRefresh = true;

                _packageConnectionSortOrder = value;

                if (performRefresh)
                    Refresh(true);
            }
        }

        protected override ICollection createCollectionContainer()
        {
            return new ArrayList();
        }
        protected override void retrieveRowsFromDB()
        {
            PackageConnectionsDAL pcDAL = new PackageConnectionsDAL(Replicator, ReplicatorDatabase);
            using (pcDAL)
            {
                // Modified still at DateTime.MinValue, the constructor's value, means a first
                // load, so every connection row for the package is fetched. Any other value asks
                // only for rows changed since that date.
                if (Modified == DateTime.MinValue)
                    _dsPackageConnections = pcDAL.GetAllPackageConnections(ReplicationPackage.VirtualServerId, ReplicationPackage.PackageID);
                else

                    _dsPackageConnections = pcDAL.GetAllPackageConnections(ReplicationPackage.VirtualServerId, ReplicationPackage.PackageID, Modified);
            }
        }

        public ReplicationPackage ReplicationPackage
        {
            get { return (ReplicationPackage)_ParentObject; }
        }

        internal override void loadArray()
        {
            // Load the base stuff (previous state keeper etc..)
            base.loadArray();

            // Copy data to our objects
            foreach (PackageConnectionsDS.PackageConnectionsRow row in _dsPackageConnections.PackageConnections)
            {
                // Make PackageConnection and add the sucker...
                PackageConnection pcon = new PackageConnection(this, row, false);
                // Rows whose server no longer exists are left out, so callers can rely on Server
                // being present for every loaded connection.
                if (pcon.ServerExists)
                    addObject(pcon);
            }

            // Alternating reorders the list only after addObject has placed every connection in
            // fastest-first order within each priority, because the pairing takes its fastest and
            // slowest ends from that order.
            if (_packageConnectionSortOrder == PackageNotificationOrder.Alternating)
                makeAlternating();
        }

        /// <summary>
        /// This utilizes the specified sort order to make the connection Queue be a alternating order
        /// instead of "fastest first - slowest last". SO, we pull pairs out of the specified queue an put them
        /// together into a list. The pair being the first and last item in the queue. It also only takes one if it's
        /// the only one left so we avoid a index error.
        /// </summary>
        internal void makeAlternating()
        {
            // create connection container and working storage list
            ArrayList conList = (ArrayList)collectionContainer;
            ArrayList viewList = new ArrayList();
            ArrayList alternateList = new ArrayList();
            // Starts at 0, so a leading run of priority 0 servers is gathered without first being
            // flushed as a separate group.
            int priority = 0;

            // take all connection pairs from conList and alternate them.
            if (conList.Count > 1)
            {
                for (int listIndex = 0; listIndex < conList.Count; listIndex++)
                {
                    PackageConnection pcon = (PackageConnection)conList[listIndex];

                    // A change of priority, or reaching the final element, closes the current run
                    // and sends it to the pairing loop below.
                    if (priority == pcon.Server.Priority && listIndex != conList.Count - 1)
                    {
                        // catch any item in the critical path that would fail
                        viewList.Add(pcon);
                    }
                    else
                    {
                        // A final element with a new priority forms a run of its own.
                        bool lastInOwnRun = listIndex == conList.Count - 1 && priority != pcon.Server.Priority;
                        // if we have only one left also take it and run anyway!
                        if (listIndex == conList.Count - 1 && !lastInOwnRun)
                            viewList.Add(pcon);

                        priority = pcon.Server.Priority;
                        if (viewList.Count > 0)
                        {
                            // grab the entries we found. They have the same priority so process them
                            // 1st = [0] is fastest and last = [Count -1] = slowest...
                            for (int listViewCounter = 0; listViewCounter < Math.Ceiling(viewList.Count / 2.0); listViewCounter++)
                            {
                                int listViewCounterReverse = viewList.Count - 1 - listViewCounter;

                                PackageConnection pconFirst = (PackageConnection)viewList[listViewCounter];
                                PackageConnection pconLast = null;
                                // When the reverse index meets the forward index, only the middle
                                // item is left. pconLast stays null, so the item is added once and
                                // the loop stops.
                                if ((listViewCounterReverse > 0) && (listViewCounterReverse != listViewCounter))
                                {
                                    pconLast = (PackageConnection)viewList[listViewCounterReverse];
                                }
                                alternateList.Add(pconFirst);
                                if (pconLast == null) break;
                                alternateList.Add(pconLast);
                            }
                            // Get rid of the view list so we reset with another bunch...
                            viewList = new ArrayList();
                        }
                        // The element that broke the run becomes the first member of the next run.
                        if (lastInOwnRun)
                            alternateList.Add(pcon);
                        else
                            viewList.Add(pcon);
                    }
                }
                // make list alternate and save off...
                collectionContainer = alternateList;
            }
        }

        /// <summary>
        /// Returns the position to insert before, or -1 to append. Lower Priority values come
        /// first. On equal priority, FastestFirst and Alternating place a faster or equal Speed
        /// ahead, and SlowestFirst places a slower or equal Speed ahead. Example: with priorities
        /// [1, 2, 2], a new priority 2 connection with the highest speed gets index 1 under
        /// FastestFirst.
        /// </summary>
        internal int determineIndex(IList arrayList, PackageNotificationOrder SortOrder, PackageConnection PackageConnectionNew)
        {
            int replacementIndex = -1;

            for (int i = 0; i < arrayList.Count; i++)
            {
                PackageConnection PackageConnectionOld = (PackageConnection)arrayList[i];

                // Entries with a missing connection or server are never chosen as the insert
                // point, so a null Server cannot make the comparison fail.
                if (PackageConnectionOld != null && PackageConnectionOld.Server != null && PackageConnectionNew != null && PackageConnectionNew.Server != null)
                {
                    if (PackageConnectionNew.Server.Priority < PackageConnectionOld.Server.Priority)
                    {
                        replacementIndex = i;
                        break;
                    }
                    else if (PackageConnectionNew.Server.Priority == PackageConnectionOld.Server.Priority)
                    {
                        // Default never reaches this method, and for any other unlisted order,
                        // equal priorities fall through to be appended after their peers.
                        if (SortOrder == PackageNotificationOrder.FastestFirst || SortOrder == PackageNotificationOrder.Alternating)
                        {
                            if (PackageConnectionNew.Server.Speed >= PackageConnectionOld.Server.Speed)
                            {
                                replacementIndex = i;
                                break;
                            }
                        }
                        else if (SortOrder == PackageNotificationOrder.SlowestFirst)
                        {
                            if (PackageConnectionNew.Server.Speed <= PackageConnectionOld.Server.Speed)
                            {
                                replacementIndex = i;
                                break;
                            }
                        }
                    }
                }
            }

            return replacementIndex;
        }

        internal override void addObject(BaseObject Object)
        {
            int replacementIndex = -1;

            IList arrayList = (IList)collectionContainer;

            // Default order keeps rows in the order the data set returns them. Sorted orders
            // insert each new item at its place, so the list stays ordered as connections are
            // added one at a time.
            if (arrayList.Count > 0 && PackageConnectionSortOrder != PackageNotificationOrder.Default)
            {
                replacementIndex = determineIndex(arrayList, PackageConnectionSortOrder, (PackageConnection)Object);
            }

            if (replacementIndex > -1)
                arrayList.Insert(replacementIndex, Object);
            else
                arrayList.Add(Object);
        }

        /// <summary>
        /// Add a new connection with a default status of [Available] and no status property data. It's basically a
        /// place holder till we can get some useable information from the API connecting the Source>>Destination farms.
        /// </summary>
        /// <param name="ServerId">ID to connect to</param>
        /// <param name="ResetUpdateAttemptDate">Whether or not to reset the attempt date.</param>
        /// <returns></returns>
        public PackageConnection Add(int ServerId, bool ResetUpdateAttemptDate)
        {
            // The enum defaults and empty strings and Guids mark a connection with no remote
            // information yet. Only its status is set, to Available.
            return Add(ServerId, default(PackageState), default(PackageStatus), default(PackageDataState), 
                PackageConnection.PackageConnectionStatus.Available, string.Empty, false, 
                string.Empty, System.Guid.Empty, System.Guid.Empty, ResetUpdateAttemptDate);
        }
        
        /// <summary>
        /// Add a new PackageConnection to this list including all the currently known state, status, & data information for the
        /// package that is being replicated.
        /// </summary>
        /// <param name="ServerId">Server to connect to</param>
        /// <param name="RemoteState">State of the remote package (if any.)</param>
        /// <param name="RemoteStatus">Status of the remote package (if any.)</param>
        /// <param name="RemotePackageData">Data status of remote package (if any.)</param>
        /// <param name="ConnectionStatus">Connection status.</param>
        /// <param name="ConnectionStatusMessage">Like a status message..?</param>
        /// <param name="Redirected">true if targeting a redirected location</param>
        /// <param name="RedirectedUrl">Url to redirect</param>
        /// <param name="RedirectedSiteId">Site Id for redirected location</param>
        /// <param name="RedirectedWebId">Web Id for redirected location</param>
        /// <param name="ResetUpdateAttemptDate">Whether or not to reset the attempt date.</param>
        /// <returns></returns>
        public PackageConnection Add(int ServerId, PackageState RemoteState, PackageStatus RemoteStatus, PackageDataState RemotePackageData,
            PackageConnection.PackageConnectionStatus ConnectionStatus, string ConnectionStatusMessage, bool Redirected, 
            string RedirectedUrl, Guid RedirectedSiteId, Guid RedirectedWebId, bool ResetUpdateAttemptDate)
        {
            PackageConnectionsDS.PackageConnectionsRow pcRow = _dsPackageConnections.PackageConnections.NewPackageConnectionsRow();

            // Foreign keys...
            pcRow.WebApplicationId = this.ReplicationPackage.PublishServer.ID;
            pcRow.PackageId = ReplicationPackage.PackageID;
            
            // I know what server this is for!
            pcRow.ServerId = ServerId;

            // States, Statuses, & Data-states...
            pcRow.RemotePackageData = (short)RemotePackageData;
            pcRow.RemoteState = (short)RemoteState;
            pcRow.RemoteStatus = (short)RemoteStatus;
            pcRow.RemoteDate = System.DateTime.UtcNow;

            // Alerts are not used by Descendents so we mark them as untouchable...
            pcRow.AlertState = -3;      // (AlertState).none
            pcRow.AlertStatus = -4;     // (AlertStatus).none
            pcRow.AlertPackageData = 0; // (AlertPackageData).none

            // Standard Modified/Created dates...
            pcRow.AlertDate = System.DateTime.UtcNow;
            pcRow.Modified = System.DateTime.UtcNow;
            // Created is copied from Modified so both hold the same instant instead of two
            // separate UtcNow readings.
            pcRow.Created = pcRow.Modified;

            //Send all this stuff along for now...
            pcRow.ConnectionStatus = (short)ConnectionStatus;
            pcRow.ConnectionStatusMessage = ConnectionStatusMessage;
            pcRow.ConnectionUpdateAttempts = 0;
            pcRow.ConnectionConfirmationNeeded = false;
            DateTime resetDate = pcRow.Modified;
            if (ResetUpdateAttemptDate)
                resetDate = SqlDateTime.MinValue.Value;
            pcRow.LastConnectionUpdateAttempt = resetDate;
            pcRow.LastConnectionConfirmationAttempt = resetDate;
            pcRow.DataTransferredSize = 0;

            // Redirection stuff....
            pcRow.Redirected = Redirected;
            pcRow.RedirectedUrl = RedirectedUrl;
            pcRow.RedirectedSiteId = RedirectedSiteId;
            pcRow.RedirectedWebId = RedirectedWebId;
            //Make and store the new row...
            PackageConnection pCon = new PackageConnection(this, pcRow, true);
            // The new connection is placed in sort order at once, so lookups and iteration see it
            // before the next refresh.
            addObject(pCon);    // CORRECT - we need to add it here since it's "on-the-fly" and because..

            //The outbound queue item gets created when we finish all the connections and do the all the statusChecks, etc...this just sets up the objects...

            return pCon;
        }

        internal override DataRow createNewRow()
        {
            return _dsPackageConnections.PackageConnections.NewPackageConnectionsRow();
        }
        internal override System.Data.DataTable Table
        {
            get { return _dsPackageConnections.PackageConnections; }
        }
        internal override void saveState()
        {
            // Changes are written only when the base class allows updates. The returned data set
            // replaces the local one, so values set by the database on save become visible here.
            if (IsUpdateOK && _dsPackageConnections != null)
            {
                PackageConnectionsDAL pcDAL = new PackageConnectionsDAL(Replicator, ReplicatorDatabase);
                using (pcDAL)
                {
                    _dsPackageConnections = pcDAL.UpdatePackageConnections(_dsPackageConnections);
                }
            }
            // The base state is saved even when the database write is skipped.
            base.saveState();
        }

        public PackageConnection this[int index]
        {
            get { return (PackageConnection)((IList)collectionContainer)[index]; }
        }

        public PackageConnection this[string Name]
        {
            get
            {
                PackageConnection connection = null;
                // The first connection whose ServerName matches exactly wins. The result is null
                // if none matches.
                foreach (PackageConnection conn in this)
                {
                    if (conn.ServerName == Name)
                    {
                        connection = conn;
                        break;
                    }
                }
                return connection;
            }
        }

        public bool LegacyConnectionExists
        {
            get
            {
                bool retVal = false;
                foreach (PackageConnection conn in this)
                {
                    if (conn.LegacyConnection)
                    {
                        retVal = true;
                        break;
                    }
                }
                return retVal;
            }
        }

        public PackageConnection GetByServerId(int ServerId)
        {
            PackageConnection connection = null;
            foreach (PackageConnection conn in this)
            {
                // The first match in list order is returned, or null when no connection targets
                // that server.
                if (conn.ServerId == ServerId)
                {
                    connection = conn;
                    break;
                }
            }
            return connection;
        }

        /// <summary>
        /// Update all connections in this package from their current state.  Does not force connection attempts.
        /// </summary>
        /// <param name="ServerId">Server's connection to update.  -1 indicates update all connections.</param>
        public bool UpdateConnections(int ServerId)
        {
            //tracing ...
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.PushThreadContextId(String.Format("{0}", ReplicationPackage.PackageID));
                GeneralSettings.TraceExecution("PackageConnectionsCollection::UpdateConnections", "Start", String.Format("{0}, {1}", ReplicationPackage.SequenceKey, ReplicationPackage.SequenceNumber));
            }

            bool success = true;
            bool thereAreErrors = false;
            StringBuilder errorMessages = new StringBuilder();
            foreach (PackageConnection currentConnection in this)
            {
                if (ServerId == -1 || currentConnection.ServerId == ServerId) 
                {
                    try
                    {
                        //The issue below is that the connection exists, but the SERVER that is bound to the connection is null because the server
                        //has been specifically deleted or because it was created "on the fly" by some of the other connection creation methods above.
                        //the navigation property "Server" is no longer valid because no server is bound to the connection, and the new connection does
                        //not the property "Server" until it is created on the next step below.
                        //
                        //Bug: When "on the fly" object exists in database, the "Server" object is null until the page is refreshed and a new object graph is created.

                        if (currentConnection.ServerExists) //fix for deletion of servers with active connections
                        {
                            try
                            {
                                // Paused servers are skipped entirely, including their attempt
                                // date, so they keep their place for the next pass.
                                if (!currentConnection.Server.IsPaused)
                                {
                                    success &= currentConnection.UpdateConnection();

                                    if (currentConnection.ConnectionConfirmationNeeded)
                                    {
                                        // Confirmation runs before the attempt is recorded and the
                                        // row saved, so the cleared flag is stored in the same
                                        // Update.
                                        currentConnection.ConfirmConnection();
                                        currentConnection.MarkConfirmationCompleted();
                                    }

                                    currentConnection.UpdateConnectionAttempt(false);
                                    currentConnection.Update();
                                }
                                else
                                {
                                    if (GeneralSettings.TraceInfo)
                                    {
                                        GeneralSettings.TraceExecution("PackageConnectionsCollection::UpdateConnections", "Connection Paused");
                                    }
                                }
                            }
                            catch (Exception innerEx)
                            {
                                // Capture the error but continue processing for other servers.
                                thereAreErrors = true;
                                // Only the message text is kept, and one line is added per failing
                                // server, so the thrown exception lists every failure.
                                errorMessages.AppendLine(innerEx.Message);
                            }
                        }
                        else
                        {
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("PackageConnection::UpdateConnection", "Connection Doesn't exist.", currentConnection.ServerId);
                            }
                        }
                        
                    }
                    catch (Exception exUpdateConnection)
                    {
                        // Exceptions on the concerned farm as well are captured and processed but they dont halt entire replication process.      
                        ReplicatorException.LogErrorException(exUpdateConnection);
                        success = false;
                    }
                }  
            }

            if (thereAreErrors)
            {
                // Thrown after the loop, so a failure on one server never stops the others from
                // being updated.
                throw new ReplicatorException(errorMessages.ToString(), default(ReplicatorException.Level));
            }

            //tracing ...
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("PackageConnectionsCollection::UpdateConnections", "End");
                GeneralSettings.PopThreadContextId();
            }
            return success;
        }

        /// <summary>
        /// Confirms that all queue items attached to any of the connections in this collection are valid.  If they are
        /// invalid, they are marked for restart.
        /// </summary>
        /// <returns>Whether not there are still queue items associated with the package that completed successfully.</returns>
        internal bool verifyConnections()
        {
            bool queueItemFound = false;

            //restart the queue items...
            Dictionary<Guid, ReplicationQueueItem> queueItems = new Dictionary<Guid, ReplicationQueueItem>();
            foreach (PackageConnection conn in this)
            {
                if (conn.QueueItem != null && !queueItems.ContainsKey(conn.QueueItem.ID))
                {
                    queueItems[conn.QueueItem.ID] = conn.QueueItem;
                }
            }

            // also check for the "inbound" queue item...
            try
            {
                // Queue 0 is searched for the package's inbound item. A package without one raises
                // KeyNotFoundException, which is ignored below.
                ReplicationQueueItem inbound_qi = ReplicationPackage.PublishServer.ReplicationQueue.GetQueueItemByPackageID(0, ReplicationPackage.PackageID);

                if (!queueItems.ContainsKey(inbound_qi.ID))
                    queueItems[inbound_qi.ID] = inbound_qi;
            }
            catch (KeyNotFoundException)
            {
                // QI not found do nothing...
            }

            foreach (ReplicationQueueItem qi in queueItems.Values)
            {
                // An item in Error is always restarted, even if it validates, with both reset
                // flags set. An item that only fails validation is restarted with both flags
                // false.
                bool validQueueItem = qi.validateState(false);
                bool resetError = false;
                if (qi.Status == ReplicationQueueItemStatus.Error)
                    resetError = true;

                if (!validQueueItem || resetError)
                    qi.Restart(resetError, resetError);

                // Read after any restart, so a restarted item that is now Active or Waiting counts
                // as still pending.
                queueItemFound |= (qi.Status == ReplicationQueueItemStatus.Active || qi.Status == ReplicationQueueItemStatus.Waiting);
            }

            return queueItemFound;
        }

        public bool IsReplicationNotNeeded
        {
            get
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("PackageConnectionsCollection::IsReplicationNotNeeded", "Start");
                }
                // The answer is computed on first read and reused while the cached value is set.
                // Later changes to remote states are not seen until the cache is cleared.
                if (!_isReplicationNotNeeded.HasValue)
                {
                    _isReplicationNotNeeded = false;

                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("PackageConnectionsCollection::IsReplicationNotNeeded", String.Format("Connection Count {0}", Count));
                    }
                    foreach (PackageConnection connection in this)
                    {
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("PackageConnectionsCollection::IsReplicationNotNeeded", String.Format("{0} - {1}", connection.ServerName, connection.RemoteState.ToString()));
                        }
                        // One connection reporting ReplicationNotNeeded is enough to make the
                        // whole package answer true.
                        if (connection.RemoteState == PackageState.ReplicationNotNeeded)
                        {
                            //this is because if a package already exists, no need to double up.  protects against multiple pushes to the same server of the same page/package
                            _isReplicationNotNeeded = true;
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("PackageConnectionsCollection::IsReplicationNotNeeded", "Replication Not Needed");
                            }
                            break;
                        }


                    }
                }
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("PackageConnectionsCollection::IsReplicationNotNeeded", "End");
                }
                return _isReplicationNotNeeded.Value;
            }
            
        }

        /// <summary>
        /// Property to verify that the package has at least one farm it can connect to.  Use this to replace previous "IsPackageAvailable" code.
        /// </summary>
        public bool IsRemotePackageAvailable
        {
            get
            {
                // Builds the full viable list on each read.
                return GetViableConnections().Length > 0;
            }
        }

        public PackageConnection[] GetViableConnections()
        {
            List<PackageConnection> results = new List<PackageConnection>();
            foreach (PackageConnection conn in this)
            {
                if (GeneralSettings.TraceInfo)
                {
                    if (conn.RemoteState == (PackageState)(-1))
                    {
                        GeneralSettings.TraceExecution("PackageConnectionsCollection::GetViableConnections", "Remote Package Missing", conn.ServerName);
                    }
                    else if (conn.RemoteState == PackageState.ReplicationNotNeeded)
                    {
                        GeneralSettings.TraceExecution("PackageConnectionsCollection::GetViableConnections", "Replication Not Needed", conn.ServerName);
                    }
                }
                // A connection is viable when its state is Null or non-negative and either at
                // least Completed or not reported NotFound by status. It is also viable when it
                // still needs confirmation or its state is NotFound. Negative states other than
                // those, such as -1 traced above as a missing remote package, are excluded.
                if (((conn.RemoteState == PackageState.Unknown || 
                    conn.RemoteState >= 0)
                        && ((int)conn.RemoteState >= (int)PackageState.Applied
                            || (int)conn.RemoteStatus != (int)PackageStatus.NotFound))
                    || conn.ConnectionConfirmationNeeded
                    || conn.RemoteState == PackageState.Missing)
                {
                    results.Add(conn);
                }
            }

            return results.ToArray();
        }

        /// <summary>
        /// Uses the appropriate connection from this package to start a connection for the inbound side of the package.
        /// </summary>
        internal void attachOutboundQueueItems()
        {
            //tracing section...
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("PackageConnectionsCollection::attachOutboundQueueItems", "Start");
            }

            if (Count > 0)
            {
                // With no limit every connection gets a queue item. Adaptive packages are held to
                // one, so a single farm is tried first.
                int maxConnections = Count;
                int currentConnections = 0;

                // This restricts either all adaptive or manual, then just make sure we only do one item. This is
                // we want to test one new package with suspicious components and NOT hork up the full-process
                // for all connections on all packages in the queue.
                if (ReplicationPackage.Adaptive)   
                    maxConnections = 1;

                List<PackageConnection> connectionsToAttach = new List<PackageConnection>();
                foreach (PackageConnection pconn in this)
                {
                    if (pconn.QueueItem == null)
                    {
                        connectionsToAttach.Add(pconn);
                        continue;
                    }
                    else
                    {
                        currentConnections++;

                        // Existing queue items are restarted and counted before any new ones are
                        // made, so they use up the limit first. When they reach it, no new queue
                        // items are created.
                        pconn.QueueItem.Restart(true, false);
                        if (currentConnections >= maxConnections)
                        {
                            //found enough connections using queue items.  Clear the items to be checked.
                            connectionsToAttach = null;
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("PackageConnectionsCollection::attachOutboundQueueItems", "Max QIs found.", maxConnections);
                            }
                            break;
                        }
                    }
                }

                if (connectionsToAttach != null)
                {
                    foreach (PackageConnection connection in connectionsToAttach)
                    {
                        connection.addOutboundQueueItem();
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("PackageConnectionsCollection::attachOutboundQueueItems", "QI Added", connection.ServerName);
                        }

                        // Each new queue item counts toward the same limit as the restarted ones.
                        currentConnections++;

                        if (currentConnections >= maxConnections)
                        {
                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("PackageConnectionsCollection::attachOutboundQueueItems", "Max QIs added.", maxConnections);
                            }
                            break;
                        }
                    }
                }
            }
            else
            {
                //package has no connections!
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("PackageConnectionsCollection::attachOutboundQueueItems", "No Connections");
                }
            }

            //tracing section...
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("PackageConnectionsCollection::attachOutboundQueueItems", "End");
            }
        }

        /// <summary>
        /// This creates a inbound connection for a package by using the first queue item already attached to this package.
        /// </summary>
        internal void attachInboundQueueItems()
        {
            //tracing section...
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("PackageConnectionsCollection::attachInboundQueueItems", "Start");
            }

            if (Count > 0)
            {
                //find a valid connection to use for the inbound connection
                PackageConnection queueItemConnection = null;
                // The first connection in list order that already has a queue item is reused for
                // the inbound side.
                foreach (PackageConnection conn in this)
                {
                    if (conn.QueueItem != null)
                    {
                        //existing qi...
                        queueItemConnection = conn;
                        break;
                    }
                }
                if (queueItemConnection == null)
                {
                    //none of the connection currently have queue items attached...
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("PackageConnectionsCollection::attachInboundQueueItems", "No existing QIs found.");
                    }
                    //find the first connection that is due for an update
                    PackageConnection inboundCon = null;
                    foreach (PackageConnection conn in this)
                    {
                        // With no queue items yet, the connection with the earliest Created date
                        // is chosen. Count > 0 guarantees one is found.
                        if (inboundCon == null || (inboundCon.Created > conn.Created))
                        {
                            inboundCon = conn;
                        }
                    }
                    inboundCon.addInboundQueueItem();
                }
                else
                {
                    //tracing section...
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("PackageConnectionsCollection::attachInboundQueueItems", "Existing QIs found.");
                    }
                    // Only an Error item is restarted. Any other status except Completed is left
                    // alone.
                    if (queueItemConnection.QueueItem.Status == ReplicationQueueItemStatus.Error)
                    {
                        //tracing section...
                        if (GeneralSettings.TraceInfo)
                        {
                            GeneralSettings.TraceExecution("PackageConnectionsCollection::attachInboundQueueItems", "Restarting Existing QI.");
                        }
                        queueItemConnection.QueueItem.Restart(true, true);
                    }
                    else if (queueItemConnection.QueueItem.Status == ReplicationQueueItemStatus.Completed && Count == 1)
                    {
                        // Call the new method not the old HandleDataTransferComplete...
                        ReplicationPackage.MarkPackageComplete();
                    }
                }
            }
            else
            {
                //No connections!!
                //tracing section...
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("PackageConnectionsCollection::attachInboundQueueItems", "No Connections");
                }
            }

            //tracing section...
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("PackageConnectionsCollection::attachInboundQueueItems", "End");
            }
        }

        /// <summary>
        /// This method is intended to weed out all the connections that go to anything but the default replication group!
        /// </summary>
        /// <returns>List{{PackageConnection}} - New list of connections...</returns>
        internal IEnumerable<PackageConnection> GetUngroupedConnections()
        {
            foreach (PackageConnection con in this)
            {
                // Null means it has no replication group.
                ReplicationGroup group = null;
                try
                {
                    // The package's group is read again for each connection. KeyNotFoundException
                    // is treated as having no group.
                    group = this.ReplicationPackage.Group;
                }
                catch (KeyNotFoundException)
                {   }

                // Add it if the group is null or it and doesn't have a group...
                if (group == null || (con.Server != null && !con.Server.ReplicationGroups.Contains(group.Id)))
                {
                    yield return con;
                }
            }
        }
    }
}
