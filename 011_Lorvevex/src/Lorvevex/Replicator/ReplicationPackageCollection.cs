using System;
using System.Collections;
using System.Data;
using System.Collections.Generic;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Contains a collection of <see cref="ReplicationPackage"/> objects.
    /// </summary>
    /// <remarks>
    /// With the exception of the <see cref="PublishServer"/> property, this class's members behave identically to an
    /// ArrayList, meaning that you can iterate through the <see cref="ReplicationPackage"/> objects, using the Length method
    /// and [Index] accessor to get the length of the list or a given item and you can use the
    /// <see cref="Add(PublishServer, Guid, ReplicationDirection, PackageState, IClassification, bool, System.Collections.Generic.List&lt;Server&gt;, bool, Guid, string, long, Guid, long, Guid, Guid, Guid, string, Guid, int)">Add</see>,
    /// <see cref="Remove">Remove</see>, and <see cref="Clear(ReplicationDirection, bool)">Clear</see> methods to add or remove items.
    /// </remarks>
    public class ReplicationPackageCollection : DatabaseCollection, ICollection, IEnumerable, IReplicationPackageCollection
    {
        /// <summary>
        /// -1 means no connection-update direction filter.
        /// </summary>
        private const int NO_CONNECTIONFILTER = -1;

        
        #region Private Members

        private ReplicationPackagesDS _dsReplicationPackages;
        private bool _unProcessedOnly;
        private bool _connectionUpdateOnly;
        private bool _includePreProcess;
        private PublishServer _publishServer;
        /// <summary>
        /// The filter is not kept on serialization.
        /// </summary>
        [NonSerialized]
        private int _connectionUpdateFilter = NO_CONNECTIONFILTER;

        #endregion

        /// <summary>
        /// Used from  <see cref="PublishServer"/>. 
        /// </summary>
        internal ReplicationPackageCollection(Replicator Replicator,ReplicatorDatabase Database, Guid VirtualServerID, bool UnProcessedOnly, bool IncludePreProcess, bool ConnectionUpdateOnly) :
            this(Replicator,Database, null, VirtualServerID, UnProcessedOnly, IncludePreProcess, ConnectionUpdateOnly)
        {
        }

        private Guid _virtualServerFilter = Guid.Empty;

        internal ReplicationPackageCollection(Replicator Replicator,ReplicatorDatabase Database, BaseObject ParentObject, Guid VirtualServerID, bool UnProcessedOnly, bool IncludePreProcess, bool ConnectionUpdateOnly) : base(Replicator,Database, ParentObject)
        {
            _unProcessedOnly = UnProcessedOnly;
            _connectionUpdateOnly = ConnectionUpdateOnly;
            _virtualServerFilter = VirtualServerID;
            _includePreProcess = IncludePreProcess;
        }

        internal override DataSet collectionDataSet
        {
            get
            {
                return _dsReplicationPackages;
            }
            set
            {
                _dsReplicationPackages = (ReplicationPackagesDS)value;
            }
        }

        protected override ICollection createCollectionContainer()
        {
            return new Dictionary<string, ReplicationPackage>();
        }

        protected override void retrieveRowsFromDB()
        {
            ReplicationPackagesDAL dal = new ReplicationPackagesDAL(this.Replicator, ReplicatorDatabase);
            using (dal)
            {
                //the replication package collection can be applied at different levels in
                // the hierarchy.  The collection should only bring in the replication package data applicable.
                if (_ParentObject == null)
                {
                    // Only one filter applies: unprocessed takes precedence over
                    // connection-updated, and with neither the whole table is loaded.
                    if (_unProcessedOnly)
                    {
                        _dsReplicationPackages = dal.GetUnProcessedReplicationPackages(_virtualServerFilter, _includePreProcess);
                    }
                    else if(_connectionUpdateOnly)
                    {
                        // Passes ConnectionUpdateFilter, which defaults to -1 for no direction
                        // filter.
                        _dsReplicationPackages = dal.GetConnectionUpdatedPackages(_virtualServerFilter, _connectionUpdateFilter);
                    }
                    else
                    {
                        _dsReplicationPackages = dal.GetAllReplicationPackages();
                    }
                }
                else
                {
                    // Any other parent type loads nothing, leaving the data set as it was.
                    if (_ParentObject is PublishServer)
                    {
                        PublishServer ownerServer = (PublishServer)_ParentObject;
                        _dsReplicationPackages = dal.GetAllReplicationPackagesForAPublishServer(ownerServer.ID);
                       
                    }
                    else if (_ParentObject.GetType() == typeof(ReplicationMap))
                    {
                        ReplicationMap map = (ReplicationMap)_ParentObject;

                        _dsReplicationPackages = dal.GetAllReplicationPackagesForAReplicationMap(map.ID);
                    }
                }
            }
        }

        public PublishServer PublishServer
        {
            get
            {
                // Resolved once from the parent and cached; a parent of another type leaves it
                // null and this returns null.
                if (_publishServer == null)
                {
                    if (_ParentObject == null)
                    {
                        // A collection created without a parent has no publishing server to
                        // report.
                        throw new ReplicatorException(ResourceText.GetString("PUBLISHSERVER_UNAVAILABLE"));
                    }
                    else if (_ParentObject.GetType() == typeof(Site))
                    {
                        Site parentSite = (Site)_ParentObject;
                        _publishServer = parentSite.PublishServer;
                    }
                    else if (_ParentObject is PublishServer)
                    {
                        _publishServer = (PublishServer)_ParentObject;
                    }
                    else if (_ParentObject.GetType() == typeof(ReplicationMap))
                    {
                        ReplicationMap parentMap = (ReplicationMap)_ParentObject;
                        _publishServer = parentMap.PublishServer;
                    }
                }

                return _publishServer;
            }
        }

        //here, we want to check if the replication package has already been instantiated.
        internal override void loadArray()
        {
            //put the rest of the packages into the list array
            foreach (ReplicationPackagesDS.ReplicationPackagesRow row in _dsReplicationPackages.ReplicationPackages)
            {
                // Deleted and detached rows are skipped because their column values can no longer
                // be read.
                if (row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached)
                {
                    ReplicationPackage package = null;
                    try
                    {
                        package = GetReplicationPackageByID(row.VirtualServerID, row.PackageID);
                    }
                    catch (KeyNotFoundException)
                    {
                        //this just means that we havent loaded it into the cache yet.
                    }

                    // A package already cached keeps its existing object, so reloading rows never
                    // replaces an instance other code may hold.
                    if (package == null)
                    {
                        package = new ReplicationPackage(Replicator, this, row, false);
                        package.LoadState();

                        //we want to add it to the collection even if its been deleted.
                        addObject(package);
                    }
                }
            }
        }

        internal override void addObject(BaseObject Object)
        {
            ReplicationPackage package = (ReplicationPackage)Object;
            collection[package.uniquePackageId] = package;
        }

        internal override void deleteObject(object Obj)
        {
            ReplicationPackage package = (ReplicationPackage)Obj;
            collection.Remove(package.uniquePackageId);
        }

        protected override void Remove(object obj)
        {
            this.deleteObject(obj);
        }

        public override IEnumerator GetEnumerator()
        {
            // Enumeration loads from the database on first use.
            if (_refreshed == false)
                Refresh();

            return collection.Values.GetEnumerator();
        }

        protected Dictionary<string,ReplicationPackage> collection
        {
            get
            {
                return (Dictionary<string, ReplicationPackage>)collectionContainer;
            }
        }

        //part of the ICollection interface
        public bool IsSynchronized
        {
            get
            {
                if (_refreshed == false)
                    Refresh();

                return collectionContainer.IsSynchronized;
            }
        }

        //ICOllection interface
        public Object SyncRoot
        {
            get
            {
                if (_refreshed == false)
                    Refresh();

                return collectionContainer.SyncRoot;
            }
        }

        //ICOllection interface
        public void CopyTo(Array array, int index)
        {
            if (_refreshed == false)
                Refresh();

            collectionContainer.CopyTo(array, index);
        }

        internal override DataRow createNewRow()
        {
            // Creates an empty data set when nothing has been loaded yet, so new rows can be added
            // before any Refresh.
            if (_dsReplicationPackages == null)
            {
                _dsReplicationPackages = new ReplicationPackagesDS();
            }

            return _dsReplicationPackages.ReplicationPackages.NewReplicationPackagesRow();
        }

        internal override DataTable Table
        {
            get { return _dsReplicationPackages.ReplicationPackages; }
        }

        internal override void saveState()
        {
            if (IsUpdateOK)
            {
                bool allSaved = false;
                if (_dsReplicationPackages != null)
                {
                    ReplicationPackagesDAL dal = new ReplicationPackagesDAL(this.Replicator, ReplicatorDatabase);
                    using (dal)
                    {
                        // The data set is replaced by the one the data layer returns after saving.
                        _dsReplicationPackages = dal.UpdateReplicationPackages(_dsReplicationPackages, out allSaved);
                    }

                    // Row errors are handled on every package only when the whole save succeeded.
                    if (allSaved)
                    {
                        foreach (ReplicationPackage package in this)
                        {
                            package.HandlerRowErrors(true);
                        }
                    }
                }

            }

            //dont want the array list to save the packages, 
            //so we are going to specify the order of save manually
            base.saveState();
        }

        /// <summary>
        /// Gives an existing package a fresh row in this collection and marks it new so it is
        /// inserted on the next save; the row is not added to the table here and
        /// _dsReplicationPackages must already be loaded.
        /// </summary>
        internal void addExistingObject(BaseObject Object)
        {
            //first, create a new package row
            ReplicationPackagesDS.ReplicationPackagesRow newRow = _dsReplicationPackages.ReplicationPackages.NewReplicationPackagesRow();

            //then, we want to assign the package this row.
            DatabaseBaseObject dbObj = (DatabaseBaseObject)Object;
            dbObj.row = newRow;

            //dont forget to let the package know that its a new package
            dbObj.parentCollection = this;
            dbObj.IsNewRow = true;
        }

        #region "Overloaded Add methods"
        /// <summary>
        /// Add a package to the collection
        /// </summary>
        /// <param name="PackageID">The <see cref="PackageID" /> of the replication package.</param>
        /// <param name="Direction">The <see cref="Direction" /> of the replication package.</param>
        /// <param name="State">The <see cref="State" /> of the replication package.</param>
        /// <param name="EventCount">The <see cref="EventCount" /> of the replication package.</param>
        /// <returns>
        /// The replication package created.
        /// </returns>
        public ReplicationPackage Add(PublishServer PublishServer, Guid PackageID, ReplicationDirection Direction, Brabefen.Replicator.Interfaces.PackageState State, List<Server> SpecficServers, bool SpecificServerSet,
            Guid SiteId, Guid WebId, string RepositoryId, Guid OriginalVirtualServerId, string SequenceKey, long SequenceNumber, Guid PrevPackageId, Guid FamilyId, Guid LocalFamilyId, Guid ReplicationMapId, Guid ClassificationId, bool Adaptive, int EventCount)
        {
            // Uses the server's default classification object while still storing the caller's
            // ClassificationId, and always verifies sequence numbers and throws on a repeat.
            return Add(PublishServer, PackageID, Direction, -1, State,
                Brabefen.Replicator.Interfaces.PackageStatus.Unknown, PublishServer.Classifications.DefaultClassification,
                Adaptive, SpecficServers, SpecificServerSet, null, SiteId, WebId, RepositoryId, OriginalVirtualServerId, SequenceKey, SequenceNumber, PrevPackageId, long.MinValue, FamilyId, LocalFamilyId, ReplicationMapId, string.Empty, string.Empty, ReplicationMap.ReplicationMapType.WebApplication, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase, ClassificationId, true, true, EventCount);
        }

        /// <summary>
        /// Add a package to the collection
        /// </summary>
        /// <returns>
        /// The replication package created.
        /// </returns>
        public IReplicationPackage Add(IReplicationPackage ExistingPackage)
        {
            ReplicationPackage existingPackage = (ReplicationPackage)ExistingPackage;
            // Copies every field of the given package, including its source server and status, but
            // neither verifies the sequence nor throws, so re-adding a known package does not
            // fail.
            ReplicationPackage newPackage = Add(existingPackage.PublishServer, ExistingPackage.PackageID, existingPackage.Direction,
                ExistingPackage.SourceServerID, ExistingPackage.State, ExistingPackage.LocalStatus, ExistingPackage.Classification, ExistingPackage.Adaptive, existingPackage.SpecificServers, ExistingPackage.SpecificServerSet, ExistingPackage.SpecificReplicationGroups,
                ExistingPackage.TargetID, ExistingPackage.SiteID, ExistingPackage.WebID, ExistingPackage.RepositoryId, ExistingPackage.OriginWebApplicationId, ExistingPackage.SequenceKey, ExistingPackage.SequenceNumber, ExistingPackage.PrevPackageID, existingPackage.PrevSequenceNumber, ExistingPackage.FamilyId, ExistingPackage.LocalFamilyId,
                ExistingPackage.ReplicationObjectID, ExistingPackage.Destination, ExistingPackage.QueueSetName, existingPackage.mapType, existingPackage.ReplicatorDatabase, ExistingPackage.Classification.InternalId, false, false, ExistingPackage.EventCount);

            return newPackage;
        }

        /// <summary>
        /// Add a package to the collection
        /// </summary>
        /// <param name="PackageID">The <see cref="PackageID" /> of the replication package.</param>
        /// <param name="Direction">The <see cref="Direction" /> of the replication package.</param>
        /// <param name="State">The <see cref="State" /> of the replication package.</param>
        /// <param name="EventCount">The <see cref="EventCount" /> of the replication package.</param>
        /// <param name="ThrowExceptionOnError">If true, any errors encountered while adding the package will be thrown as exceptions.</param>
        /// <returns>
        /// The replication package created.
        /// </returns>
        public ReplicationPackage Add(PublishServer PublishServer, Guid PackageID, ReplicationDirection Direction, Brabefen.Replicator.Interfaces.PackageState State, List<Server> SpecficServers, bool SpecificServersSet,
            Guid SiteId, Guid OriginalVirtualServerId, string SequenceKey, long SequenceNumber, IClassification Classification, bool Adaptive, bool ThrowExceptionOnError, int EventCount, bool VerifySequenceNumber)
        {
            return Add(PublishServer, PackageID, Direction, -1, State, Brabefen.Replicator.Interfaces.PackageStatus.Unknown, Classification, Adaptive, SpecficServers, SpecificServersSet, null, SiteId, Guid.Empty,
                OriginalVirtualServerId, SequenceKey, SequenceNumber, Guid.Empty, long.MinValue, Guid.Empty, Guid.Empty, Guid.Empty, string.Empty, string.Empty, ReplicationMap.ReplicationMapType.WebApplication,
                this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase, Classification.InternalId, VerifySequenceNumber, ThrowExceptionOnError, EventCount);
        }

        /// <summary>
        /// Add a package to the collection
        /// </summary>
        /// <param name="PackageID">The <see cref="PackageID" /> of the replication package.</param>
        /// <param name="Direction">The <see cref="Direction" /> of the replication package.</param>
        /// <param name="State">The <see cref="State" /> of the replication package.</param>
        /// <param name="EventCount">The <see cref="EventCount" /> of the replication package.</param>
        /// <param name="ThrowExceptionOnError">If true, any errors encountered while adding the package will be thrown as exceptions.</param>
        /// <returns>
        /// The replication package created.
        /// </returns>
        public ReplicationPackage Add(PublishServer PublishServer, Guid PackageID, ReplicationDirection Direction, Brabefen.Replicator.Interfaces.PackageState State, List<Server> SpecficServers, bool SpecificServersSet,
            Guid SiteId, string RepositoryId, Guid OriginalVirtualServerId, string SequenceKey, long SequenceNumber, IClassification Classification, bool Adaptive, bool ThrowExceptionOnError, int EventCount, bool VerifySequenceNumber)
        {
            return Add(PublishServer, PackageID, Direction, -1, State, Brabefen.Replicator.Interfaces.PackageStatus.Unknown, Classification, Adaptive, SpecficServers, SpecificServersSet, null, SiteId, Guid.Empty,
                RepositoryId, OriginalVirtualServerId, SequenceKey, SequenceNumber, Guid.Empty, long.MinValue, Guid.Empty, Guid.Empty, Guid.Empty, string.Empty, string.Empty,
                ReplicationMap.ReplicationMapType.WebApplication, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase, Classification.InternalId, VerifySequenceNumber, ThrowExceptionOnError, EventCount);
        }

        /// <summary>
        /// Add a package to the collection
        /// </summary>
        /// <param name="PackageID">The <see cref="PackageID" /> of the replication package.</param>
        /// <param name="Direction">The <see cref="Direction" /> of the replication package.</param>
        /// <param name="State">The <see cref="State" /> of the replication package.</param>
        /// <param name="EventCount">The <see cref="EventCount" /> of the replication package.</param>
        /// <returns>
        /// The replication package created.
        /// </returns>
        public ReplicationPackage Add(PublishServer PublishServer, Guid PackageID, ReplicationDirection Direction, Brabefen.Replicator.Interfaces.PackageState State, IClassification Classification, bool Adaptive, List<Server> SpecficServers, bool SpecificServersSet,
            Guid OriginalVirtualServerId, string SequenceKey, long SequenceNumber, Guid PrevPackageID, long PrevSequenceNumber, Guid ReplicationMapFamilyId, Guid FamilyId, Guid LocalFamilyId, 
            string QueueSetName , Guid ClassificationId , int EventCount)
        {
            // These overloads pass a null events location and an Invalid map type, so the row's
            // EventsLocation ends up empty.
            return Add(PublishServer, PackageID, Direction, -1, State, Brabefen.Replicator.Interfaces.PackageStatus.Unknown, Classification, Adaptive, SpecficServers, SpecificServersSet, null,
                Guid.Empty, Guid.Empty, OriginalVirtualServerId, SequenceKey, SequenceNumber, PrevPackageID, PrevSequenceNumber, ReplicationMapFamilyId, FamilyId, LocalFamilyId, string.Empty, QueueSetName 
                , ReplicationMap.ReplicationMapType.Invalid, null, ClassificationId, true, true, EventCount);
        }

        /// <summary>
        /// Add a package to the collection
        /// </summary>
        /// <param name="PackageID">The <see cref="PackageID" /> of the replication package.</param>
        /// <param name="Direction">The <see cref="Direction" /> of the replication package.</param>
        /// <param name="State">The <see cref="State" /> of the replication package.</param>
        /// <param name="EventCount">The <see cref="EventCount" /> of the replication package.</param>
        /// <returns>
        /// The replication package created.
        /// </returns>
        public ReplicationPackage Add(PublishServer PublishServer, Guid PackageID, ReplicationDirection Direction, Brabefen.Replicator.Interfaces.PackageState State, IClassification Classification,bool Adaptive, List<Server> SpecficServers, bool SpecificServersSet,
            Guid TargetID, Guid OriginalVirtualServerId, string SequenceKey, long SequenceNumber, Guid PrevPackageID, long PrevSequenceNumber, Guid ReplicationMapFamilyId, Guid FamilyId, Guid LocalFamilyId,
            string QueueSetName, Guid ClassificationId, int EventCount)
        {
            return Add(PublishServer, PackageID, Direction, -1, State, Brabefen.Replicator.Interfaces.PackageStatus.Unknown, Classification, Adaptive, SpecficServers, SpecificServersSet,
                null, TargetID, Guid.Empty, Guid.Empty, OriginalVirtualServerId, SequenceKey, SequenceNumber, PrevPackageID, PrevSequenceNumber, ReplicationMapFamilyId, FamilyId, LocalFamilyId, string.Empty, QueueSetName,
                ReplicationMap.ReplicationMapType.Invalid, null, ClassificationId , true, true, EventCount);
        }
  
        #endregion
        
        internal ReplicationPackage addErrorPackage(PublishServer PublishServer, Guid PackageID, Guid OriginalVirtualServerId, string SequenceKey, long SequenceNumber)
        {
            // Records a pulled package that failed as already COMPLETED with Error status, with no
            // classification, no event location id and an event count of -1; it is never
            // sequence-checked.
            return Add(PublishServer, PackageID, ReplicationDirection.Inbound, -1, Brabefen.Replicator.Interfaces.PackageState.Applied, Brabefen.Replicator.Interfaces.PackageStatus.Error, null, false,
                null, false, null, Guid.Empty, Guid.Empty, Guid.Empty, OriginalVirtualServerId, SequenceKey, SequenceNumber, Guid.Empty, long.MinValue, Guid.Empty, Guid.Empty, Guid.Empty,
                string.Empty, string.Empty, ReplicationMap.ReplicationMapType.WebApplication, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase, Guid.Empty, false, false, -1);
        }

        /// <summary>
        /// Add a package to the collection
        /// </summary>
        /// <param name="PackageID">The <see cref="PackageID" /> of the replication package.</param>
        /// <param name="Direction">The <see cref="Direction" /> of the replication package.</param>
        /// <param name="State">The <see cref="State" /> of the replication package.</param>
        /// <param name="Status">The <see cref="Status" /> of the replication package.</param>
        /// <param name="EventCount">The <see cref="EventCount" /> of the replication package.</param>
        /// <param name="ThrowExceptionOnError">If true, any errors encountered while adding the package will be thrown as exceptions.</param>
        /// <returns>
        /// The replication package created.
        /// </returns>
        internal ReplicationPackage Add(PublishServer PublishServer, Guid PackageID, ReplicationDirection Direction, int SourceServerId, Brabefen.Replicator.Interfaces.PackageState State, Brabefen.Replicator.Interfaces.PackageStatus Status,
            IClassification Classification, bool Adaptive, List<Server> SpecficServers, bool SpecificServersSet, List<IReplicationGroup> SpecificGroups, Guid SiteId, Guid WebId, Guid OriginalVirtualServerId, 
            string SequenceKey, long SequenceNumber, Guid PrevPackageID, long PrevSequenceNumber, Guid FamilyId, Guid LocalFamilyId,
            Guid ReplicationMapId, string DestinationUrl, string QueueSetName, ReplicationMap.ReplicationMapType MapType, ReplicatorDatabase PackageEventsLocation, Guid ClassificationId, bool VerifySequenceNumber, bool ThrowExceptionOnError, int EventCount)
        {
            // Forwards with TargetID set to Guid.Empty.
            return Add(PublishServer, PackageID, Direction, SourceServerId, State, Status, Classification, Adaptive, SpecficServers, SpecificServersSet, SpecificGroups, Guid.Empty, SiteId, WebId, OriginalVirtualServerId, SequenceKey,
                       SequenceNumber, PrevPackageID, PrevSequenceNumber, FamilyId, LocalFamilyId, ReplicationMapId, DestinationUrl, QueueSetName, MapType, PackageEventsLocation, ClassificationId, VerifySequenceNumber, ThrowExceptionOnError, EventCount);

        }

        /// <summary>
        /// Add a package to the collection
        /// </summary>
        /// <param name="PackageID">The <see cref="PackageID" /> of the replication package.</param>
        /// <param name="Direction">The <see cref="Direction" /> of the replication package.</param>
        /// <param name="State">The <see cref="State" /> of the replication package.</param>
        /// <param name="Status">The <see cref="Status" /> of the replication package.</param>
        /// <param name="EventCount">The <see cref="EventCount" /> of the replication package.</param>
        /// <param name="ThrowExceptionOnError">If true, any errors encountered while adding the package will be thrown as exceptions.</param>
        /// <returns>
        /// The replication package created.
        /// </returns>
        internal ReplicationPackage Add(PublishServer PublishServer, Guid PackageID, ReplicationDirection Direction, int SourceServerId, Brabefen.Replicator.Interfaces.PackageState State, Brabefen.Replicator.Interfaces.PackageStatus Status,
            IClassification Classification, bool Adaptive, List<Server> SpecficServers, bool SpecificServersSet, List<IReplicationGroup> SpecificGroups,  Guid SiteId, Guid WebId,  string RepositoryId, Guid OriginalVirtualServerId, 
            string SequenceKey, long SequenceNumber, Guid PrevPackageID, long PrevSequenceNumber, Guid FamilyId, Guid LocalFamilyId,
            Guid ReplicationMapId, string DestinationUrl, string QueueSetName, ReplicationMap.ReplicationMapType MapType, ReplicatorDatabase PackageEventsLocation, Guid ClassificationId, bool VerifySequenceNumber, bool ThrowExceptionOnError, int EventCount)
        {
            return Add(PublishServer, PackageID, Direction, SourceServerId, State, Status, Classification, Adaptive, SpecficServers, SpecificServersSet, SpecificGroups, Guid.Empty, SiteId, WebId, RepositoryId, OriginalVirtualServerId, SequenceKey,
                       SequenceNumber, PrevPackageID, PrevSequenceNumber, FamilyId, LocalFamilyId, ReplicationMapId, DestinationUrl, QueueSetName, MapType, PackageEventsLocation, ClassificationId, VerifySequenceNumber, ThrowExceptionOnError, EventCount);

        }

        /// <summary>
        /// Add a package to the collection
        /// </summary>
        /// <param name="PackageID">The <see cref="PackageID" /> of the replication package.</param>
        /// <param name="Direction">The <see cref="Direction" /> of the replication package.</param>
        /// <param name="State">The <see cref="State" /> of the replication package.</param>
        /// <param name="Status">The <see cref="Status" /> of the replication package.</param>
        /// <param name="EventCount">The <see cref="EventCount" /> of the replication package.</param>
        /// <param name="ThrowExceptionOnError">If true, any errors encountered while adding the package will be thrown as exceptions.</param>
        /// <returns>
        /// The replication package created.
        /// </returns>
        internal ReplicationPackage Add(PublishServer PublishServer, Guid PackageID, ReplicationDirection Direction, int SourceServerId, Brabefen.Replicator.Interfaces.PackageState State, Brabefen.Replicator.Interfaces.PackageStatus Status,
            IClassification Classification, bool Adaptive, List<Server> SpecficServers, bool SpecificServersSet, List<IReplicationGroup> SpecificGroups, Guid TargetID, Guid SiteId, Guid WebId, Guid OriginalVirtualServerId, 
            string SequenceKey, long SequenceNumber, Guid PrevPackageID, long PrevSequenceNumber, Guid FamilyId, Guid LocalFamilyId,
            Guid ReplicationMapId, string DestinationUrl, string QueueSetName, ReplicationMap.ReplicationMapType MapType, ReplicatorDatabase PackageEventsLocation, Guid ClassificationId, bool VerifySequenceNumber, bool ThrowExceptionOnError, int EventCount)
        {
            // Forwards with a null RepositoryId.
            return Add(PublishServer, PackageID, Direction, SourceServerId, State, Status, Classification, Adaptive, SpecficServers, SpecificServersSet, SpecificGroups, TargetID, SiteId, WebId, null, OriginalVirtualServerId, SequenceKey,
                       SequenceNumber, PrevPackageID, PrevSequenceNumber, FamilyId, LocalFamilyId, ReplicationMapId, DestinationUrl, QueueSetName, MapType, PackageEventsLocation, ClassificationId, VerifySequenceNumber, ThrowExceptionOnError, EventCount);

        }

        /// <summary>
        /// Add a package to the collection
        /// </summary>
        /// <param name="PackageID">The <see cref="PackageID" /> of the replication package.</param>
        /// <param name="Direction">The <see cref="Direction" /> of the replication package.</param>
        /// <param name="State">The <see cref="State" /> of the replication package.</param>
        /// <param name="Status">The <see cref="Status" /> of the replication package.</param>
        /// <param name="EventCount">The <see cref="EventCount" /> of the replication package.</param>
        /// <param name="ThrowExceptionOnError">If true, any errors encountered while adding the package will be thrown as exceptions.</param>
        /// <returns>
        /// The replication package created.
        /// </returns>
        internal ReplicationPackage Add(PublishServer PublishServer, Guid PackageID, ReplicationDirection Direction, int SourceServerId, Brabefen.Replicator.Interfaces.PackageState State, Brabefen.Replicator.Interfaces.PackageStatus Status,
            IClassification Classification, bool Adaptive, List<Server> SpecficServers, bool SpecificServersSet, List<IReplicationGroup> SpecificGroups, Guid TargetID, Guid SiteId, Guid WebId, string RepositoryId, Guid OriginalVirtualServerId, 
            string SequenceKey, long SequenceNumber, Guid PrevPackageID, long PrevSequenceNumber, Guid FamilyId, Guid LocalFamilyId,
            Guid ReplicationMapId, string DestinationUrl, string QueueSetName, ReplicationMap.ReplicationMapType MapType, ReplicatorDatabase PackageEventsLocation, Guid ClassificationId, bool VerifySequenceNumber, bool ThrowExceptionOnError, int EventCount)
        {
            Guid lastProcessedPackageId = Guid.Empty;
            long lastProcessedSequenceNumber = long.MinValue;

            //No sense in checking the last processed Sequence number when the sequence number isnt in use
            if (SequenceNumber == 0)
            {
                VerifySequenceNumber = false;
            }

            //create a new row of data to store the new package.
            ReplicationPackagesDS.ReplicationPackagesRow newRow = (ReplicationPackagesDS.ReplicationPackagesRow)createNewRow();

            // The row is keyed by the publishing server passed in, not by this collection's
            // filter.
            newRow.VirtualServerID = PublishServer.ID;
            //the guid passed into this method could be for a session or a package.
            newRow.PackageID = PackageID;

            //these are the default values for the package.
            newRow.MapName = string.Empty;
            newRow.GroupName = string.Empty; 
            newRow.FamilyId = FamilyId;
            newRow.LocalFamilyId = LocalFamilyId;
            newRow.ReplicationObjectID = ReplicationMapId;
            newRow.SourceServerID = SourceServerId;
            newRow.SiteID = SiteId;
            newRow.WebID = WebId;
            newRow.RepositoryId = RepositoryId;
            newRow.SpecificServerSet = SpecificServersSet;
            newRow.TargetID = TargetID;
            newRow.Direction = (short)Direction;
            newRow.EventCount = EventCount;
            newRow.Deleted = false;
            // if the server list is null then we will set specificserver to "-1" for backward compability with a SQL view.
            if (SpecficServers == null || SpecficServers.Count == 0)
            {
                if (SpecificGroups == null || SpecificGroups.Count == 0)
                {
                    // With no servers and no groups, "-1" records that a specific server set was
                    // requested but is empty, while an empty string means no specific servers at
                    // all.
                    if (SpecificServersSet)
                    {
                        newRow.SpecificServer = "-1";
                    }
                    else
                    {
                        newRow.SpecificServer = string.Empty;
                    }
                }
                else
                {
                    // This branch has no servers but has groups, so the result starts with ";"
                    // followed by the group ids, e.g. ";G1,G2".
                    string serverIds = string.Empty;
                    if (SpecficServers != null)
                    {
                        foreach (Server x in SpecficServers)
                        {
                            serverIds = serverIds + x.ServerID.ToString() + ",";
                        }
                    }
                    // Drops the trailing comma left by the loop; an empty list stays empty.
                    serverIds = serverIds.TrimEnd(',');
                    if (SpecificGroups != null && SpecificGroups.Count > 0)
                    {
                        serverIds += ";";
                        foreach (ReplicationGroup g in SpecificGroups)
                        {
                            serverIds += g.Id + ",";
                        }
                        serverIds = serverIds.TrimEnd(',');
                    }

                    newRow.SpecificServer = serverIds;
                }
            }
            else
            {
                string serverIds=string.Empty;
                foreach (Server x in SpecficServers)
                {
                    serverIds = serverIds + x.ServerID.ToString() + ",";
                }
                serverIds = serverIds.TrimEnd(',');
                if (SpecificGroups != null && SpecificGroups.Count > 0)
                {
                    serverIds += ";";
                    foreach (ReplicationGroup g in SpecificGroups)
                    {
                        serverIds += g.Id + ",";
                    }
                    serverIds = serverIds.TrimEnd(',');
                }

                newRow.SpecificServer = serverIds;
            }

           
         

            newRow.ConflictCount = 0;
            newRow.OriginalVirtualServerID = OriginalVirtualServerId;
            newRow.SequenceKey = SequenceKey;
            newRow.SequenceNumber = SequenceNumber;
            newRow.PrevPackageID = PrevPackageID;
            newRow.PrevSequenceNumber = PrevSequenceNumber;
            newRow.DestinationUrl = DestinationUrl;
            newRow.QueueSetName = QueueSetName;
            newRow.BitBucketData = false;
            newRow.ForceAdded = false;
            newRow.NeedsAttention = false;
            newRow.NeedsAttentionDate = DateTime.UtcNow;
            newRow.ConnectionsUpdated = false;
            newRow.ConnectionsUpdatedDate = DateTime.UtcNow;
            newRow.DataState = 0;
            newRow.ClassificationId = ClassificationId;
            newRow.Adaptive = Adaptive;

            newRow.NeededDataState = 0;
            newRow.State = (short)State;
            newRow.Status = (short)Status;
            // long.MinValue here means no state change has been sequenced yet.
            newRow.StateChangeSequenceNumber = long.MinValue;
            newRow.StateDate = DateTime.UtcNow;
            newRow.StatusMessage = string.Empty;
            // Created, state and processing start times share one timestamp so a new package shows
            // no elapsed time between them.
            newRow.CreatedDate = newRow.StateDate;
            newRow.QueueItemCount = 0;
            newRow.MapType = (short)MapType;
            newRow.ProcessingQueueItemId = Guid.Empty;
            newRow.ProcessingReplicationEngine = string.Empty;
            newRow.ProcessingStartTime = newRow.StateDate;
            newRow.Modified = DateTime.UtcNow;

         


            // A null location is stored as an empty string because the column is written
            // unconditionally.
            if (PackageEventsLocation != null)
            {
                newRow.EventsLocation = PackageEventsLocation.Name;
            }
            else
            {
                newRow.EventsLocation = string.Empty;
            }

            //when in normal replication there is no reason to verify the sequence number.  This information is used for disconnected replication
            //since we cannot guarantee that the packages will be processed in the order they arrive.
            if (VerifySequenceNumber)
            {
                //need to get the id of the latest pacakge pulled for the same source.
                PublishServer.GetLastProcessedPackageDetails(OriginalVirtualServerId, LocalFamilyId, SequenceKey, out lastProcessedPackageId, out lastProcessedSequenceNumber);
                //check to make sure that this is the next package due from this source.
                if ((SequenceNumber != long.MinValue) && (lastProcessedSequenceNumber >= SequenceNumber))
                {
                    //the Exception will only be thrown for internal packages.
                    if (ThrowExceptionOnError)
                        throw new ReplicatorException(ResourceText.GetString("PACKAGE_HAS_ALREADY_BEEN_PROCESSED"), ReplicatorException.ErrorNumber.PackageHasAlreadyBeenProcessed);
                    else
                    {

                        newRow.Status = (short)Brabefen.Replicator.Interfaces.PackageStatus.PackageHasAlreadyBeenProcessed;
                        newRow.StatusMessage = ResourceText.GetString("PACKAGE_HAS_ALREADY_BEEN_PROCESSED");
                    }
                }
            }


            // The true flag marks the package as new, so its row is inserted rather than updated
            // on save.
            ReplicationPackage package = new ReplicationPackage(PublishServer.Replicator, this, newRow, true);
            package.loadDBState();
            // Added to the cache under the same key that later lookups use, so a second Add with
            // the same server and package id replaces the cached object.
            addObject(package);

            return package;
        }

        /// <summary>
        /// Retrieves an individual <see cref="IReplicationPackage"/> from the collection.
        /// </summary>
        public IReplicationPackage this[Guid PackageId] { get { return retrieveSinglePackage(this._virtualServerFilter, PackageId); } }

        #region Collection Helper Methods
        private ReplicationPackage GetReplicationPackageByID(Guid VirtualServerId, Guid PackageID)
        {
            ReplicationPackage package = null;
            // Cache key is the virtual server id text followed directly by the package id text,
            // matching uniquePackageId used by addObject, so a package is unique per publishing
            // server, not per package id alone.
            string key = VirtualServerId.ToString() + PackageID.ToString();
            package = collection[key];
            return package;
        }

        private bool ContainsPackage(Guid VirtualServerId, Guid PackageID)
        {
            // Starts true and is flipped only when the lookup throws, so any other exception from
            // the lookup propagates instead of reporting false.
            bool contains = true;
            try
            {
                GetReplicationPackageByID(VirtualServerId, PackageID);
            }
            catch (KeyNotFoundException)
            {
                contains = false;
            }

            return contains;
        }

        internal ReplicationPackage retrieveSinglePackage(Guid VirtualServerId, Guid PackageID)
        {
            
            // Ensures a data set exists to merge a single fetched row into.
            if (_dsReplicationPackages == null)
            {
                _dsReplicationPackages = new ReplicationPackagesDS();
            }

            ReplicationPackage package = null;
            try
            {
                package = GetReplicationPackageByID(VirtualServerId, PackageID);
            }
            catch (KeyNotFoundException)
            {
                //this just means that we havent loaded it into the cache yet.
            }
            // Only a cache miss goes to the database.
            if (package == null)
            {
                ReplicationPackagesDAL dal = new ReplicationPackagesDAL(this.Replicator, ReplicatorDatabase);
                using (dal)
                {
                    ReplicationPackagesDS dsSinglePacakge = dal.GetSingleReplicationPackage(VirtualServerId, PackageID);
                    // A package missing from the database throws KeyNotFoundException.
                    if (dsSinglePacakge.ReplicationPackages.Count > 0)
                    {
                        Guid queryVirtualServer = dsSinglePacakge.ReplicationPackages[0].VirtualServerID;
                        Guid queryPackageId = dsSinglePacakge.ReplicationPackages[0].PackageID;
                        // Merging only when absent avoids loading a row twice; if it is already
                        // cached under the queried key but not the requested one, null is
                        // returned.
                        if (ContainsPackage(queryVirtualServer, queryPackageId) == false)
                        {
                            _dsReplicationPackages.Merge(dsSinglePacakge, true);
                            // loadArray rescans the whole data set, but cached packages are left
                            // untouched, so only the merged row creates a new object.
                            loadArray();
                            package = GetReplicationPackageByID(VirtualServerId, PackageID);
                        }
                    }
                    else
                    {
                        throw new KeyNotFoundException(ResourceText.GetString("CANT_FIND_REP_PACKAGE", PackageID.ToString()));
                    }
                }
            }
            return package;
        }
        #endregion


        /// <summary>
        /// Gets the UTC creation date of the oldest package matching the specified direction.
        /// </summary>
        ///<remarks>
        /// If no packages exist for the specified direction, it will return the minimum available date.
        /// </remarks>
        public DateTime GetOldestPackageCreationDate(ReplicationDirection Direction)
        {
            // Stays DateTime.MinValue unless the data layer returns a date.
            DateTime oldestPackageDate = DateTime.MinValue;
            ReplicationPackagesDAL dal = new ReplicationPackagesDAL(this.Replicator, ReplicatorDatabase);
            using (dal)
            {
                oldestPackageDate = dal.GetOldestPackageCreationDate(PublishServer.ID, Direction);
            }

            return oldestPackageDate;
        }

        /// <summary>
        /// Clears the queue of error packages.
        /// </summary>
        /// <param name="Direction">Which queue to clear.</param>
        /// <param name="CompletedThreshold">The number of seconds a package must sit before it can be deleted.</param>
        /// <param name="DeleteNow">If true, deletes the now or waits for replicator service to delete over the next minute.</param>
        public void ClearErrorPackages(ReplicationDirection Direction, DateTime CompletedThreshold, bool DeleteNow)
        {
            foreach (ReplicationPackage package in this)
            {
                // Both matches packages of every direction.
                if (Direction == ReplicationDirection.Both || package.Direction == Direction)
                {
                    // The true argument selects the error-package rule in isDeleteOK.
                    if (package.isDeleteOK(true, CompletedThreshold))
                    {
                        try
                        {
                            package.MarkForDeletion();

                            // Without DeleteNow, or when purge is not yet allowed, the package is
                            // only marked and removed later.
                            if (DeleteNow && package.isPurgeOK())
                                package.Delete(false);
                        }
                        catch { }
                    }
                }
            }
        }

        public void RestartPackages()
        {
            ReplicationPackagesDAL dal = new ReplicationPackagesDAL(this.Replicator, ReplicatorDatabase);
            using (dal)
            {
                dal.RestartReplicationPackages(this.PublishServer.ID);
            }
        }


        public void ClearCompletedPackages(bool DeleteNow)
        {
            // DateTime.MaxValue as OlderThan lets every modified date pass, and MinValue as the
            // threshold is passed on to isDeleteOK.
            ClearCompletedPackages(DateTime.MaxValue, DateTime.MinValue, DeleteNow);       
        }

        /// <summary>
        /// Clears the queue of completed packages. 
        /// </summary>
        /// <param name="CompletedThreshold">The number of seconds a package must sit before it can be deleted.</param>
        /// <param name="DeleteNow">If true, deletes the now or waits for replicator service to delete over the next minute.</param>
        public void ClearCompletedPackages(DateTime OlderThan, DateTime CompletedThreshold, bool DeleteNow)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationPackageCollection::ClearCompletedPackages", "Start", OlderThan.ToLongDateString());
            }

            foreach (ReplicationPackage package in this)
            {
                if (GeneralSettings.TraceInfo)
                {
                    // Pushed per package and popped after the try so trace lines carry the package
                    // id.
                    GeneralSettings.PushThreadContextId(package.PackageID.ToString());
                }
                try
                {
                    if (package.isDeleteOK(false, CompletedThreshold))
                    {
                        // Modified is compared as stored; the threshold is exclusive.
                        if (package.Modified < OlderThan)
                        {
                            package.MarkForDeletion();

                            if (DeleteNow && package.isPurgeOK())
                            {                                
                                package.Delete(false);
                            }
                        }
                    }
                }
                catch { }
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.PopThreadContextId();
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ReplicationPackageCollection::ClearCompletedPackages", "End");
            }
        }

        public void ClearFilteredPackages(List<Brabefen.Replicator.Interfaces.PackageStatus> globalStatusFilters ,bool DeleteNow)
        {
            // MaxValue lets every package pass the age check.
            ClearFilteredPackages(globalStatusFilters, DateTime.MaxValue, DeleteNow);
        }

        /// <summary>
        /// Clears the queue of completed packages. 
        /// </summary>
        /// <param name="DeleteNow">If true, deletes the now or waits for replicator service to delete over the next minute.</param>
        public void ClearFilteredPackages(List<Brabefen.Replicator.Interfaces.PackageStatus> globalStatusFilters, DateTime OlderThan, bool DeleteNow)
        {
            foreach (ReplicationPackage package in this)
            {
                try
                {
                    if (package.isDeleteOK(globalStatusFilters))
                    {
                        if (package.Modified < OlderThan)
                        {
                            // A package with no local status has not started, so it is cancelled
                            // instead of having its data deleted.
                            if (package.LocalStatus == Brabefen.Replicator.Interfaces.PackageStatus.Unknown)
                            {
                                package.MarkCancelled();
                            }
                            else
                            {
                                package.MarkForDeletion();

                                if (DeleteNow && package.isPurgeOK())
                                {
                                    package.Delete(false);
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        protected override void Dispose(bool Disposing)
        {
            // Clears the data set and cache only on an explicit Dispose; the flag is set in every
            // case so later calls do nothing.
            if (!_disposed)
            {
                if (Disposing)
                {
                    _dsReplicationPackages = null;
                    if (collection != null)
                    {
                        collection.Clear();
                    }

                    collectionContainer = null;

                    // Base disposal runs only on the Disposing path.
                    base.Dispose(Disposing);
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// Clears the specified queue either by marking cancelled the packages that have not started or deleting the
        /// data for packages.
        /// </summary>
        /// <param name="Direction">Which queue to clear.</param>
        /// <param name="DeleteNow">If true, deletes the data in the packages now or waits for replicator service to delete over 
        ///  the next minute.
        ///  </param>
        public void Clear(ReplicationDirection Direction, bool DeleteNow)
        {
            //swallow exceptions as spitting them out will only confuse the customer.
            foreach (ReplicationPackage package in this)
            {
                if (Direction == ReplicationDirection.Both || package.Direction == Direction)
                {
                    try
                    {
                        // Unstarted packages are cancelled; others are marked for deletion.
                        if (package.LocalStatus == Brabefen.Replicator.Interfaces.PackageStatus.Unknown)
                        {
                            package.MarkCancelled();
                        }
                        else
                        {
                            package.MarkForDeletion();
                        }

                        if (DeleteNow && package.isPurgeOK())
                            package.Delete(false);
                    }
                    catch (ReplicatorException) { }
                }
            }
        }



        /// <summary>
        /// This property can be used to filter the packages returned.
        /// -1 returns both issued and received packages.
        /// 0 returns only issued packages.
        /// 1 returns only received packages.
        /// This is a convinient way to filter the packages returned in a list.
        /// </summary>
        public int ConnectionUpdateFilter
        {
            set
            {
                _connectionUpdateFilter = value;
            }
            get
            {
                return _connectionUpdateFilter;
            }
        }


  

        /// <summary>
        /// Drops both the rows and the cached packages so the next lookup reloads from the
        /// database.
        /// </summary>
        internal void ClearCache()
        {
            _dsReplicationPackages = null;
            collection.Clear();
        }
    }
}
