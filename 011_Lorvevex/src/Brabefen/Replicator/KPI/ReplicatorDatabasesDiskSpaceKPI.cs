/*
 * Builds and maintains replicator disk-space indicators. ReplicatorDatabasesDiskSpaceKPI fills a
 * KPISet with one database disk-space KPI for the replicator configuration database and one for
 * each content database of every enabled, valid SharePoint publish server, giving each the same
 * threshold range. ReplicatorKPIBase finds its publish server from the inherited URL.
 * ReplicatorKPICollection stores KPIs in an ArrayList, reloads them through Refresh when first
 * enumerated or cleared, and writes its state through KPISetsDAL under the owning set's id.
 */
using System;
using System.Collections;
using Brabefen.KPI;
using Brabefen.KPI.Common;
using Brabefen.KPI.Contracts.Comparator;
using Brabefen.KPI.Utilities;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using Brabefen.KPI.Contracts.Configuration;
using ExportSettingsAttribute = Brabefen.KPI.Utilities.ExportSettingsAttribute;

namespace Brabefen.Replicator.KPI
{
    [Serializable]
    public class ReplicatorDatabasesDiskSpaceKPI : DynamicKPIBase, INumericalRangeKPI
    {
        /// <summary>
        /// The defaults span the whole int range, so until a caller sets them the child KPIs get no
        /// effective lower or upper bound.
        /// </summary>
        private int _minimumThreshold = int.MinValue;
        private int _maximumThreshold = int.MaxValue;

        public ReplicatorDatabasesDiskSpaceKPI()
        {
            _name = ResourceText.GetString("DBS_DISK_SPACE_KPI_NAME");
            _description = ResourceText.GetString("DBS_DISK_SPACE_KPI_DESC");
        }

        /// <summary>
        /// Left empty: the set's content is built entirely in generateKPISet.
        /// </summary>
        public override void Resolve()
        {
        }

        /// <summary>
        /// Retrieves or sets the Minimum Threshold value.
        /// </summary>
        [ExportSettings()]
        public int MinimumThreshold
        {
            get { return _minimumThreshold;  }
            set { _minimumThreshold = value; }
        }

        /// <summary>
        /// Retrieves or sets the Maximum Threshold value.
        /// </summary>
        [ExportSettings()]
        public int MaximumThreshold
        {
            get { return _maximumThreshold;  }
            set { _maximumThreshold = value; }
        }

        /// <summary>
        /// Rebuilds _kpiSet from scratch on each call, so earlier children are discarded. The
        /// Replicator is opened once and disposed after every child KPI has been created and added.
        /// </summary>
        internal override void generateKPISet()
        {
            // Setup KPIs.
            _kpiSet = new KPISet();
            _kpiSet.Enabled = true;
            _kpiSet.Name = ResourceText.GetString("REPLICATOR_KPI_SET_STATUS_SYS_HEALTH_REP_DB_DISK_SPACE_NAME");
            _kpiSet.EvaluationSchedule = 60;
            _kpiSet.OwnerId = OwnerId;
            _kpiSet.ContainerId = ContainerId;

            // The farm id is passed to the configuration database KPI, while content database KPIs
            // get their publish server's id instead.
            var farmId = Microsoft.SharePoint.Administration.SPFarm.Local.Id;
            using (var replicator = new Lorvevex.Replicator.Replicator())
            {
                // The factory loads the common disk-space KPI type by assembly and type name. The
                // result is then cast to both configuration interfaces, so that type must
                // implement IDatabaseConfigurationKPI and INumericalRangeKPI.
                IKPI replicatorDbKpi
                    = KPIFactory
                          .CreateKPI("Brabefen.KPI.Common",
                                     "Brabefen.KPI.Common.DatabaseDiskSpaceKPI",
                                     true,
                                     replicator.ReplicatorConnection.ReplicatorConfigDatabase.Name,
                                     false,
                                     farmId.ToString(),
                                     farmId);
                ((IDatabaseConfigurationKPI)replicatorDbKpi).DatabaseName = replicator.ReplicatorConnection.ReplicatorConfigDatabase.Name;
                ((IDatabaseConfigurationKPI)replicatorDbKpi).DatabaseServer = replicator.ReplicatorConnection.ReplicatorConfigDatabase.ServerName;
                ((INumericalRangeKPI)replicatorDbKpi).MinimumThreshold = MinimumThreshold;
                ((INumericalRangeKPI)replicatorDbKpi).MaximumThreshold = MaximumThreshold;
                _kpiSet.Add(replicatorDbKpi);

                // Publish servers that are disabled, invalid or not SPPublishServer instances add
                // nothing. A replicator with none of these still yields a set holding just the
                // configuration database KPI.
                foreach (Lorvevex.Replicator.PublishServer ps in replicator.PublishServers)
                {
                    if (ps.Enabled && ps.IsValid && ps is SPPublishServer)
                    {
                        // Add the content database kpis.
                        SPPublishServer spps = (SPPublishServer)ps;
                        // Adds one KPI per content database, named after the database and pointed
                        // at its server, with this KPI's current thresholds copied at build time.
                        foreach (ReplicatorDatabase rd in spps.ReplicatorContentDatabases.Values)
                        {
                            IKPI publishServerDbKpi
                                = KPIFactory
                                      .CreateKPI("Brabefen.KPI.Common",
                                                 "Brabefen.KPI.Common.DatabaseDiskSpaceKPI",
                                                 true,
                                                 rd.Name,
                                                 false,
                                                 ps.ID.ToString(),
                                                 ps.ID);
                            ((IDatabaseConfigurationKPI)publishServerDbKpi).DatabaseName = rd.Name;
                            ((IDatabaseConfigurationKPI)publishServerDbKpi).DatabaseServer = rd.ServerName;
                            ((INumericalRangeKPI)publishServerDbKpi).MinimumThreshold = MinimumThreshold;
                            ((INumericalRangeKPI)publishServerDbKpi).MaximumThreshold = MaximumThreshold;
                            _kpiSet.Add(publishServerDbKpi);
                        }
                    }
                }
            }
        }

        internal override string kpiStatusPassMessage
        {
            get
            {
                return ResourceText.GetString("REPLICATOR_KPI_SET_DB_DISK_SPACE_STATUS_PASS");
            }
        }
    }

    [Serializable]
    public class ReplicatorKPIBase : SPKPIBase
    {
        public ReplicatorKPIBase()
            : base()
        {
        }

        /// <summary>
        /// Each read constructs a new Replicator and looks up a publish server by this KPI's URL,
        /// so the result reflects current replicator state rather than a cached value.
        /// </summary>
        public Lorvevex.Replicator.PublishServer PublishServer
        {
            get
            {
                Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
                return replicator.PublishServers.GetPublishServerByURL(base.URL);
            }
        }
    }

    /// <summary>
    /// KPIs are held in an ArrayList created by createCollectionContainer. Nested KPISet items are
    /// handled recursively by the removal helpers.
    /// </summary>
    [Serializable]
    public class ReplicatorKPICollection : BaseCollection
    {
        private bool _stateLoaded = false;
        private ReplicatorKPISet _kpiSet;


        internal ReplicatorKPICollection(Lorvevex.Replicator.Replicator Replicator, BaseObject ParentObject)
            : base(Replicator, ParentObject)
        {
            // _kpiSet stays null unless the parent is a ReplicatorKPISet, and saveState reads the
            // set id through it.
            if (ParentObject is ReplicatorKPISet)
            {
                _kpiSet = (ReplicatorKPISet)ParentObject;
            }
        }

        protected override ICollection createCollectionContainer()
        {
            return new ArrayList();
        }

        // Helper to get strong referenced list.
        protected ArrayList collection
        {
            get { return (ArrayList)collectionContainer; }
        }

        #region "Persist data"
        /// <summary>
        /// The base state is saved first. After that, this collection is stored against the owning
        /// set's id using a replicator and DAL that are both disposed when done.
        /// </summary>
        internal override void saveState()
        {
            base.saveState();

            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
            using (replicator)
            using (Lorvevex.Replicator.Data.KPISetsDAL dal = new Lorvevex.Replicator.Data.KPISetsDAL(replicator, replicator.ReplicatorConnection.ReplicatorConfigDatabase))
            {
                dal.SetKPISetState(KPISet.KPISetId, this);
            }
        }
        #endregion //"Persist data"



        #region "Publishers"

        /// <summary>
        /// Skips a KPI already in the list, so adding the same object twice keeps a single entry.
        /// The collection is marked dirty either way.
        /// </summary>
        internal override void addObject(BaseObject Object)
        {
            var kpi = (Brabefen.KPI.IKPI)Object;
            ArrayList list = (ArrayList)collectionContainer;
            if (!list.Contains(kpi))
                list.Add(kpi);
            IsDirty = true;
        }

        internal override void deleteObject(object Obj)
        {
            var kpi = (Brabefen.KPI.IKPI)Obj;
            collection.Remove(kpi);
            IsDirty = true;
        }
        #endregion


        #region "Basic properties"

        /// <summary>
        /// When _stateLoaded is false, the items are reloaded through Refresh before the enumerator
        /// is returned. The Guid and name indexers, CopyTo and both RemoveBy methods all enumerate
        /// through here.
        /// </summary>
        public override IEnumerator GetEnumerator()
        {
            if (!_stateLoaded)
                Refresh();
            return collection.GetEnumerator();
        }

        public IKPI this[int index]
        {
            get
            {
                return (IKPI)collection[index];
            }
        }

        /// <summary>
        /// Linear search that returns the first KPI with a matching id, or null if none matches.
        /// The name indexer below works the same way.
        /// </summary>
        public IKPI this[Guid kpiId]
        {
            get
            {
                IKPI kpi = null;
                foreach (IKPI kpiX in this)
                {
                    if (kpiX.Id == kpiId)
                    {
                        kpi = kpiX;
                        break;
                    }
                }
                return kpi;
            }
        }

        public IKPI this[string KPIName]
        {
            get
            {
                IKPI kpi = null;
                foreach (IKPI kpiX in this)
                {
                    if (kpiX.Name == KPIName)
                    {
                        kpi = kpiX;
                        break;
                    }
                }

                return kpi;
            }
        }

        /// <summary>
        /// Unlike addObject, this appends without checking whether the KPI is already present.
        /// </summary>
        public void Add(IKPI KPI)
        {
            collection.Add(KPI);
            IsDirty = true;
        }

        /// <summary>
        /// The target is emptied first and then receives the same KPI references, not copies.
        /// </summary>
        public void CopyTo(ReplicatorKPICollection KPIs)
        {
            KPIs.Clear();

            foreach (IKPI kpiX in this)
            {
                KPIs.Add(kpiX);
            }
        }

        public void Remove(IKPI KPI)
        {
            collection.Remove(KPI);
        }

        public void RemoveByOwnerID(string OwnerID)
        {
            // The items are copied into a separate list first, because removing from an ArrayList
            // while enumerating it makes the enumerator throw InvalidOperationException.
            ArrayList kpis = new ArrayList();
            foreach (IKPI kpiX in this)
                kpis.Add(kpiX);
            foreach (IKPI kpiX in kpis)
            {
                // Nested sets are kept and only pruned by owner id; every other indicator is
                // removed when its owner id matches.
                if (kpiX is KPISet)
                {
                    ((KPISet)kpiX).RemoveByOwnerID(OwnerID);
                }
                else if (Convert.ToString(kpiX.OwnerId) == OwnerID)
                {
                    Remove(kpiX);
                }
            }
        }


        /// <summary>
        /// Removes the KPI or KPIs from within a KPI set matching the supplied container ID
        /// </summary>
        /// <param name="ContainerID"></param>
        public void RemoveByContainerID(Guid ContainerID)
        {
            ArrayList kpis = new ArrayList();
            foreach (IKPI kpiX in this)
                kpis.Add(kpiX);
            foreach (IKPI kpiX in kpis)
            {
                // Unlike RemoveByOwnerID, a nested set is only searched when its own container id
                // matches. A matching nested set is pruned but kept.
                if (kpiX.ContainerId == ContainerID)
                {
                    if (kpiX is KPISet)
                    {
                        ((KPISet)kpiX).RemoveByContainerID(ContainerID);
                    }
                    else
                    {
                        Remove(kpiX);
                    }
                }

            }
        }

        public ReplicatorKPISet KPISet
        {
            get { return _kpiSet; }
        }


        /// <summary>
        /// Refreshing first ensures stored items are loaded before the clear, so they are included
        /// in what is removed.
        /// </summary>
        internal override void Clear(bool DelayDelete)
        {
            if (!_refreshed)
                Refresh();

            if (collectionContainer.Count > 0)
            {
                // Updates are switched off so internalClear does not trigger per-item updates. One
                // update follows afterwards unless the delete is delayed.
                _bDisableUpdates = true;
                internalClear();
                _bDisableUpdates = false;

                if (!DelayDelete)
                    update(true, true, true);
            }

            // The collection is marked dirty even when it was already empty.
            IsDirty = true;
        }
        #endregion
    }
}
