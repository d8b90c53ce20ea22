/*
 * Holds the sequence-key statistics rows for one publish server, kept in a list by the
 * DatabaseCollection base. retrieveRowsFromDB fetches rows for the publish server id and the
 * optional map family, local family and direction filters. loadArray then turns each row into a
 * SequenceKeyEntity and appends it to the list. Lookups by index, sequence key or friendly name
 * call Refresh before searching, and the name lookups throw KeyNotFoundException when nothing
 * matches. Adding a duplicate raises a ReplicatorException, and saveState writes nothing back.
 */
using Brabefen.Replicator.BusinessEntities;
using Brabefen.Replicator.Data;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities.Databases;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Brabefen.Replicator.Utilities;
using Brabefen.Events.Interfaces;
using Lorvevex.Replicator.BusinessEntities;

namespace Brabefen.Replicator
{

    public class SequenceKeyCollection : DatabaseCollection
    {

        #region Member Variables

        private PublishServer _publishServer;

        // schema for this collecction
        private SequenceKeysDS _dsSequenceKeys = new SequenceKeysDS();
      


        #endregion

        #region Constructors

        internal SequenceKeyCollection(Lorvevex.Replicator.Replicator Replicator, PublishServer PublishServer, ReplicatorDatabase Database, BaseObject ParentObject)
            : base(Replicator, Database, ParentObject)
        {
            // All three filters start unset, so a load is narrowed only by the publish server id
            // until a filter is assigned.
            this._publishServer = PublishServer;

            MapFamilyId = null;
            LocalFamilyId = null;
            Direction = null;          

        }



        #endregion

        #region Properties

        protected List<ISequenceKey> collection
        {
            get
            {
                // Typed view of the base container; createCollectionContainer makes it a
                // List<ISequenceKey>, which this cast relies on.
                return (List<ISequenceKey>)this.collectionContainer;
            }
        }



        /// <summary>
        /// Public function to retrieve sequence key EnterpriseRecordSyndicationConnection entity by friendly name
        /// </summary>
        public ISequenceKey GetSequenceKeyByFriendlyName(string FriendlyName)
        {
            Refresh();
            ISequenceKey ErsConnection = null;

            // The first entry with an equal friendly name wins; later entries with the same name
            // are never returned.
            foreach (ISequenceKey sk in collection)
            {
                if (sk.FriendlyName == FriendlyName)
                {
                    ErsConnection = sk;
                    break;
                }
            }

            if (ErsConnection == null)
            {
                throw new KeyNotFoundException();
            }

            return ErsConnection;
        }

        /// <summary>
        /// Public function to retrieve sequence key objects by index
        /// </summary>
        public ISequenceKey this[int index]
        {
            get
            {
                Refresh();

                // An index outside the list throws ArgumentOutOfRangeException from List.
                return this.collection[index];

            }
        }

        /// <summary>
        ///  Public function to retrieve EnterpriseRecordSyndicationConnection objects  by  Sequence Key Name
        /// </summary>
        public ISequenceKey this[string SequenceKey]
        {
            get
            {
                Refresh();
                ISequenceKey ErsConnection = null;

                foreach (ISequenceKey sk in collection)
                {
                    // String == compares ordinally and is case-sensitive, so "ABC" does not match
                    // "abc"; the first match wins.
                    if (sk.SequenceKey == SequenceKey)
                    {
                        ErsConnection = sk;
                        break;
                    }
                }

                if (ErsConnection == null)
                {
                    throw new KeyNotFoundException();
                }

                return ErsConnection;
            }
        }


        public PublishServer PublishServer
        {
            get
            {
                return _publishServer;
            }
        }

        #region selection filters

        /// <summary>
        /// The filters are handed to GetSequenceKeys as they are, null included, on the next
        /// retrieval.
        /// </summary>
        public Guid? MapFamilyId { get; set; }

        public Guid? LocalFamilyId { get; set; }

        public int? Direction { get; set; }

        #endregion

        #endregion

        #region Methods

        protected override void retrieveRowsFromDB()
        {

            Lorvevex.Replicator.Data.SequenceKeysDAL SequenceKeysDAL = new Lorvevex.Replicator.Data.SequenceKeysDAL(Replicator, ReplicatorDatabase);
            using (SequenceKeysDAL)
            {
                // The dataset is replaced, not merged, on each retrieval, so Table and
                // createNewRow then refer to the new one.
                _dsSequenceKeys = SequenceKeysDAL.GetSequenceKeys(PublishServer.ID, MapFamilyId, LocalFamilyId, Direction);

            }
        }

        internal override void loadArray()
        {
            // The base work runs first; rows are then appended to the container.
            base.loadArray();

            foreach (SequenceKeysDS.PackageProcessingStatsRow sequenceKeyRow in _dsSequenceKeys.PackageProcessingStats)
            {
                // LastProcessedDate keeps only the date part, so a row processed at 14:30 on a day
                // is stored as midnight of that day; the other fields are copied unchanged.
                SequenceKeyEntity SequenceKey = new Brabefen.Replicator.Entities.SequenceKeyEntity()
                {
                    ConnectionId = sequenceKeyRow.VirtualServerId,
                    MapFamilyId = sequenceKeyRow.MapFamilyId,
                    LocalMapFamilyId =  sequenceKeyRow.LocalFamilyId,
                    OriginalConnectionId = sequenceKeyRow.OriginalWebAppId,
                    FriendlyName = sequenceKeyRow.FriendlyName,
                    SequenceKey = sequenceKeyRow.SequenceKey,
                    SystemNeutralSequenceKey = sequenceKeyRow.SystemNeutralSequenceKey,
                    NextSequenceNumber = sequenceKeyRow.NextSequenceNumber,
                    HighestKnownSequenceNumber = sequenceKeyRow.HighestKnownSequenceNumber,
                    LastProcessedPackageId = sequenceKeyRow.LastProcessedPackageId,
                    LastProcessedDate = sequenceKeyRow.LastProcessedDate.Date,
                    OldestActivePackageDate = sequenceKeyRow.OldestActivePackageDate,
                    ErrorPackageCount = sequenceKeyRow.ErrorPackageCount,
                    WarningPackageCount = sequenceKeyRow.WarningPackageCount,
                    CompletedPackageCount = sequenceKeyRow.CompletedPackageCount,
                    LastProcessedSequenceNumber = sequenceKeyRow.LastProcessedSequenceNumber
                };

                // Contains uses the entity's Equals. A duplicate aborts the load with
                // SEQUENCE_KEY_EXISTS, and the entries added before it remain in the list.
                if (collection.Contains(SequenceKey) == true)
                {
                    throw new ReplicatorException(ResourceText.GetString("SEQUENCE_KEY_EXISTS", SequenceKey.SequenceKey));
                }

                collection.Add(SequenceKey);
            }
        }

        internal override void saveState()
        {
            // nothing to do here...
        }

        internal override DataRow createNewRow()
        {
            // New rows belong to the current dataset's PackageProcessingStats table, which the
            // next retrieval replaces.
            return _dsSequenceKeys.PackageProcessingStats.NewPackageProcessingStatsRow();
        }

        internal override DataTable Table
        {
            get { return _dsSequenceKeys.PackageProcessingStats; }
        }

        protected override ICollection createCollectionContainer()
        {
            return new List<ISequenceKey>();
        }

        internal override void addObject(BaseObject Object)
        {
            ISequenceKey SequenceKey = (ISequenceKey)Object;
            // The same duplicate rule as loadArray applies to objects added directly.
            if (collection.Contains(SequenceKey) == true)
            {
                throw new ReplicatorException(ResourceText.GetString("SEQUENCE_KEY_EXISTS", SequenceKey.SequenceKey));
            }

            collection.Add(SequenceKey);
        }

        internal override void deleteObject(Object Obj)
        {
            ISequenceKey ErsConnection = (ISequenceKey)Obj;
            // Removing an object that is not in the list does nothing, since List.Remove just
            // returns false.
            collection.Remove(ErsConnection);
        }

        #endregion

    }
}
