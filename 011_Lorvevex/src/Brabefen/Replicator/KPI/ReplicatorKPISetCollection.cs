/*
 * Keeps the KPI sets of the replicator's database as a collection backed by a typed dataset.
 * retrieveRowsFromDB fills the dataset through the data access layer, and loadArray then wraps
 * each row in a ReplicatorKPISet held in an ArrayList. Add and AddCopy build a new row with a
 * fresh ID and append its wrapper, and saveState writes the whole dataset back before the base
 * save runs. Lookups scan the loaded objects linearly. ImportSettings reads one XML child per set,
 * deletes the owner's existing sets and recreates a set for each engine that qualifies, then saves
 * once with update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using System.Data.SqlTypes;

using Brabefen;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;

using Microsoft.SharePoint.Administration;

namespace Brabefen.Replicator.KPI
{
    /// <summary>
    /// Because _dsKPISets is marked NonSerialized, it comes back null after deserialization until
    /// rows are retrieved again; saveState tests for that null.
    /// </summary>
    [Serializable]
    [Lorvevex.Replicator.Utilities.ExportSettingsAttribute(XMLFriendlyName = "KPISets")]
    public class ReplicatorKPISetCollection : DatabaseCollection
    {
        #region Constants/Enums

        public const string IMPORTSETTING_REBUILDALLKPIS = "REBUILDALLKPIS";
        /// <summary>
        /// When the import hashtable holds a non-null value under this key, its ToString result
        /// replaces the engine name of every imported set, for both deletion and engine targeting.
        /// </summary>
        public const string IMPORTSETTING_SPECIFICENGINE = "SPECIFICENGINE";
        public const string IMPORTSETTING_RESTOREDEFAULTS = "RESTOREDEFAULTS";

        #endregion

        #region Fields

            /// <summary>
            /// Set only by the first constructor and otherwise false; retrieveRowsFromDB reads it
            /// only when the collection has no engine parent.
            /// </summary>
            private bool _localFarmKPIsOnly;

            /// <summary>
            /// Null until retrieveRowsFromDB runs; saveState replaces it with the dataset that
            /// UpdateKPISets returns, so rows created later come from that returned table.
            /// </summary>
            [NonSerialized]
            internal KPISetsDS _dsKPISets;

        #endregion
        #region Constructor

                /// <summary>
                /// Creates a KPISet collection associated with a Database
                /// that only retrieves KPISets from the Local Farm
                /// </summary>
                /// <param name="Replicator">The main Replicator object</param>
                /// <param name="Database">The database</param>
                /// <param name="LocalFarmKPIsOnlyFarmID">A boolean indicating if the KPISetCollection should look only at the LocalFarm</param>
                internal ReplicatorKPISetCollection(Lorvevex.Replicator.Replicator Replicator, ReplicatorDatabase Database, bool LocalFarmKPIsOnlyFarmID)
                    : base(Replicator, Database, null)
                {
                    // The base receives a null parent here, so Engine is null and the local-farm
                    // flag decides which rows are loaded.
                    this._localFarmKPIsOnly = LocalFarmKPIsOnlyFarmID;
                }


                /// <summary>
                /// Creates a KPISet collection associated with an Engine
                /// </summary>
                /// <param name="Replicator">The main Replicator object</param>
                /// <param name="Database">The database</param>
                /// <param name="ParentObject">A ReplicationEngine</param>
                internal ReplicatorKPISetCollection(Lorvevex.Replicator.Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject) : base(Replicator, Database, ParentObject) { }

                // For serialization
                internal ReplicatorKPISetCollection() { }

        #endregion
        #region Overrides

                /// <summary>
                /// addObject and the indexer cast this container to IList, so it must stay a list
                /// type.
                /// </summary>
                protected override ICollection createCollectionContainer()
                {
                    return new ArrayList();
                }

                protected override void retrieveRowsFromDB()
                {
                    // The using block disposes the DAL as soon as the dataset has been fetched.
                    KPISetsDAL dalKPISet = new KPISetsDAL(Replicator, ReplicatorDatabase);
                    using (dalKPISet)
                    {
                        // Precedence is engine parent first, then the local-farm flag, then every
                        // set in the database.
                        if (Engine != null)
                        {
                            // Retrieve the Engines KPISets
                            this._dsKPISets = dalKPISet.GetKPISets(Engine.Name);
                        }
                        else if (this._localFarmKPIsOnly)
                        {
                            this._dsKPISets = dalKPISet.GetKPISetsForLocalFarm();
                        }
                        else
                        {
                            this._dsKPISets = dalKPISet.GetAllKPISets();
                        }
                    }
                }

                /// <summary>
                /// The base load runs first, then each retrieved row becomes one object, in table
                /// order.
                /// </summary>
                internal override void loadArray()
                {
                    base.loadArray();

                    foreach (KPISetsDS.KPISetsRow drRow in this._dsKPISets.KPISets)
                    {
                        // Rows loaded from the database pass false as the third argument, while
                        // rows built in internalAdd pass true.
                        ReplicatorKPISet KPISet = new ReplicatorKPISet(this, drRow, false);
                        this.addObject(KPISet);
                    }
                }

                /// <summary>
                ///  Adds an object to the array 
                /// </summary>
                /// <param name="Object"></param>
                internal override void addObject(BaseObject Object)
                {
                    // Appends with no duplicate check; both loaded sets and new sets reach the
                    // container through here.
                    IList colKPISets = (IList)this.collectionContainer;
                    colKPISets.Add(Object);
                }

                /// <summary>
                ///  Adds an empty KPISet object to the array 
                /// </summary>
                protected ReplicatorKPISet internalAdd(ReplicatorKPISet KPISet)
                {
                    // The row takes its schema from the KPISets table; this method does not add it
                    // to the table itself but hands it to the new ReplicatorKPISet.
                    KPISetsDS.KPISetsRow drRow = this._dsKPISets.KPISets.NewKPISetsRow();

                    // With no source set, defaults apply: no owner, no name, no engine, enabled,
                    // and the local SharePoint farm's ID as container.
                    if (KPISet == null)
                    {
                        drRow.OwnerID = string.Empty;
                        drRow.ContainerID = SPFarm.Local.Id;
                        drRow.Name = string.Empty;
                        drRow.Enabled = true;
                        drRow.EvaluationSchedule = 60; // 60 Minutes
                        // This is the earliest value a SQL datetime can hold, unlike
                        // DateTime.MinValue, which lies outside that range.
                        drRow.LastEvaluated = SqlDateTime.MinValue.Value;
                        // Both branches store the enum's numeric value; this one casts to int and
                        // the copy branch casts to short.
                        drRow.KPISetAccess = (int)ReplicatorKPISetAccess.System;
                        drRow.TreatFailsAsWarnings = false;
                        drRow.EngineName = string.Empty;
                        drRow.EnableEnterpriseMonitoringAlerts = false;
                    }
                    else
                    {
                        // The copy branch copies the descriptive fields of the source set, but the
                        // ID, version and farm fields below are always set afresh; its KPIs are
                        // copied later in AddCopy.
                        drRow.OwnerID = KPISet.OwnerId;
                        drRow.ContainerID = KPISet.ContainerId;
                        drRow.Name = KPISet.Name;
                        drRow.Enabled = KPISet.Enabled;
                        drRow.EvaluationSchedule = KPISet.EvaluationSchedule;
                        drRow.LastEvaluated = KPISet.LastEvaluated;
                        drRow.KPISetAccess = (short)KPISet.KPISetAccess;
                        drRow.TreatFailsAsWarnings = KPISet.TreatFailsAsWarnings;
                        drRow.EngineName = KPISet.EngineName;
                        drRow.EnableEnterpriseMonitoringAlerts = KPISet.EnableEnterpriseMonitoringAlerts;
                    }
                    // A new GUID is always assigned, so a copy never shares its source's KPISetID
                    // and GetKPISetByID can tell them apart.
                    drRow.KPISetID = Guid.NewGuid();
                    drRow.Version = "8.1.0.0";
                    drRow.FarmID = this.Replicator.FarmID;
                    // New sets start with an empty RemoteFarmID; ImportSettings later sets it to
                    // the replicator's FarmID on the sets it creates.
                    drRow.RemoteFarmID = Guid.Empty;

                    return new ReplicatorKPISet(this, drRow, true);
                }


                /// <summary>
                /// Gives the base class a blank row with the same KPISets schema that Table
                /// exposes.
                /// </summary>
                internal override DataRow createNewRow()
                {
                    return this._dsKPISets.KPISets.NewKPISetsRow();
                }

                internal override System.Data.DataTable Table
                {
                    get { return this._dsKPISets.KPISets; }
                }

        #endregion

        #region Methods

            /// <summary>
            /// Adds a KPISet
            /// </summary>
            /// <returns>The new KPISet</returns>
            public ReplicatorKPISet Add()
            {
                // Same as AddCopy(null), so the new set gets the default values from internalAdd
                // and no KPIs.
                return this.AddCopy(null);
            }

            /// <summary>
            /// Adds a copy of a KPISet
            /// </summary>
            /// <param name="KPISet"></param>
            /// <returns>The new KPISet</returns>
            public ReplicatorKPISet AddCopy(ReplicatorKPISet KPISet)
            {
                // The new set must exist before the source's KPIs can be copied into its KPIs
                // collection, and it is appended only after the copy.
                ReplicatorKPISet NewKPISet = this.internalAdd(KPISet);
                if (KPISet != null)
                {
                    // Copy all the KPIs
                    KPISet.KPIs.CopyTo(NewKPISet.KPIs);
                }

                this.addObject(NewKPISet);

                return NewKPISet;
            }

            /// <summary>
            /// The database write is skipped when IsUpdateOK is false or the dataset was never
            /// loaded, for example after deserialization, but base.saveState always runs.
            /// </summary>
            internal override void saveState()
            {
                if (this.IsUpdateOK && this._dsKPISets != null)
                {
                    KPISetsDAL dalKPISet = new KPISetsDAL(Replicator, ReplicatorDatabase);
                    using (dalKPISet)
                    {
                        this._dsKPISets = dalKPISet.UpdateKPISets(this._dsKPISets);
                    }
                }

                base.saveState();
            }

            /// <summary>
            /// Retrieves a KPISet based on the KPISet ID
            /// </summary>
            /// <param name="KPISetID"></param>
            /// <returns></returns>
            public ReplicatorKPISet GetKPISetByID(Guid KPISetID)
            {
                // Returns the first match in container order; unlike the array-returning lookups,
                // a miss throws ReplicatorException instead of yielding an empty result.
                foreach (ReplicatorKPISet ReplicatorKPISet in this)
                {
                    if (ReplicatorKPISet.KPISetId == KPISetID)
                    {
                        return ReplicatorKPISet;
                    }
                }

                throw new ReplicatorException("KPISet does not exist.");
            }

            /// <summary>
            /// Retrieves a KPISet based on the Owner
            /// </summary>
            /// <param name="OwnerID"></param>
            /// <returns></returns>
            public ReplicatorKPISet[] GetKPISetByOwnerID(string OwnerID)
            {
                List<ReplicatorKPISet> KPIList = new List<ReplicatorKPISet>();

                foreach (ReplicatorKPISet ReplicatorKPISet in this)
                {
                    // string.Equals is an ordinal, case-sensitive comparison, so "ABC" does not
                    // match "abc", and a null OwnerID argument matches nothing.
                    if (ReplicatorKPISet.OwnerId.Equals(OwnerID))
                    {
                        KPIList.Add(ReplicatorKPISet);
                    }
                }

                // The result is a new array, so a caller may delete or add sets while iterating
                // it; it is empty when nothing matches.
                ReplicatorKPISet[] KPIs = new ReplicatorKPISet[KPIList.Count];
                KPIList.CopyTo(KPIs);

                return KPIs;
            }

            public ReplicatorKPISet[] GetKPISetByContainerID(Guid ContainerID)
            {
                List<ReplicatorKPISet> lstKPISet = new List<ReplicatorKPISet>();

                foreach (ReplicatorKPISet ReplicatorKPISet in this)
                {
                    // Guid equality compares values, so any two Guids holding the same value
                    // match.
                    if (ReplicatorKPISet.ContainerId == ContainerID)
                    {
                        lstKPISet.Add(ReplicatorKPISet);
                    }
                }

                ReplicatorKPISet[] KPIs = new ReplicatorKPISet[lstKPISet.Count];
                lstKPISet.CopyTo(KPIs);

                return KPIs;
            }

            public ReplicatorKPISet[] GetKPISetByName(string KPISetName)
            {
                List<ReplicatorKPISet> lstKPISet = new List<ReplicatorKPISet>();

                foreach (ReplicatorKPISet ReplicatorKPISet in this)
                {
                    // Case-sensitive name match; several sets may share a name, so an array is
                    // returned.
                    if (ReplicatorKPISet.Name.Equals(KPISetName))
                    {
                        lstKPISet.Add(ReplicatorKPISet);
                    }
                }

                ReplicatorKPISet[] KPIs = new ReplicatorKPISet[lstKPISet.Count];
                lstKPISet.CopyTo(KPIs);

                return KPIs;
            }

            public ReplicatorKPISet[] GetKPISetByEngineName(string EngineName)
            {
                List<ReplicatorKPISet> lstKPISet = new List<ReplicatorKPISet>();

                foreach (ReplicatorKPISet ReplicatorKPISet in this)
                {
                    // Exact, case-sensitive engine name match; sets with an empty EngineName match
                    // only an empty argument.
                    if (ReplicatorKPISet.EngineName.Equals(EngineName))
                    {
                        lstKPISet.Add(ReplicatorKPISet);
                    }
                }

                ReplicatorKPISet[] KPIs = new ReplicatorKPISet[lstKPISet.Count];
                lstKPISet.CopyTo(KPIs);

                return KPIs;
            }

            /// <summary>
            /// Positional access in insertion order; an index outside 0 to Count - 1 makes the
            /// ArrayList throw ArgumentOutOfRangeException.
            /// </summary>
            public ReplicatorKPISet this[int index]
            {
                get { return (ReplicatorKPISet)((IList)this.collectionContainer)[index]; }
            }

            public ReplicatorKPISet[] GetKPISetByOwnerIDAndRemoteFarmID(string OwnerID, Guid RemoteFarmID)
            {
                List<ReplicatorKPISet> KPIList = new List<ReplicatorKPISet>();

                foreach (ReplicatorKPISet ReplicatorKPISet in this)
                {
                    // Both conditions must hold, so a set created by ImportSettings, whose
                    // RemoteFarmID is the replicator's FarmID, matches only when that FarmID is
                    // passed.
                    if (ReplicatorKPISet.OwnerId.Equals(OwnerID) && ReplicatorKPISet.RemoteFarmID == RemoteFarmID)
                    {
                        KPIList.Add(ReplicatorKPISet);
                    }
                }

                ReplicatorKPISet[] KPIs = new ReplicatorKPISet[KPIList.Count];
                KPIList.CopyTo(KPIs);

                return KPIs;
            }

        #endregion
        #region Properties

            /// <summary>
            /// The engine that owns this KPISet collection, if defined
            /// </summary>
            public Lorvevex.Replicator.ReplicationEngine Engine
            {
                // Null for the local-farm constructor; a parent that is not a ReplicationEngine
                // makes this cast throw InvalidCastException.
                get { return (Lorvevex.Replicator.ReplicationEngine)this._ParentObject; }
            }

        #endregion
        #region Methods

            #region Evaluate

                /// <summary>
                /// Delegates with forceEvaluate false, so each set applies its own rules for
                /// whether it is due.
                /// </summary>
                public void Evaluate(string EngineName)
                {
                    this.Evaluate(EngineName, false);
                }

                public void Evaluate(string EngineName, bool forceEvaluate)
                {
                    // A null or empty EngineName evaluates every set; otherwise only sets whose
                    // engine name matches exactly are evaluated.
                    foreach (ReplicatorKPISet ReplicatorKPISet in this)
                    {
                        // Check the engine name
                        if (string.IsNullOrEmpty(EngineName) || ReplicatorKPISet.EngineName == EngineName)
                        {
                            ReplicatorKPISet.Evaluate(forceEvaluate);
                        }
                    }

                    // Update the Evaluate Date of all the KPISets
                    this.update(true, false, false);
                }

            #endregion

            #region Import/Export Settings

            /// <summary>
            /// Imports KPISet Settings from an XML Node
            /// </summary>
            /// <param name="Node"></param>
            public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
            {
                Guid KPISetID = Guid.Empty;
                Guid OwnerID = Guid.Empty;
                Guid ContainerID = Guid.Empty;
                string Name = string.Empty;
                string EngineName = string.Empty;

                // The base import runs before any set node is processed, and it receives the same
                // hashtable.
                base.ImportSettings(xmlNS, Node, ImportSettings);

                // With a null node no sets are touched, but update and the completion message
                // still run.
                if (Node != null)
                {
                    // Each child node describes one KPI set and may produce zero, one or several
                    // new sets, one per qualifying engine.
                    foreach (XmlNode NodeKPISet in Node.ChildNodes)
                    {
                        // Retrieve the existing KPISet ID
                        KPISetID = this.retrieveSetting<Guid>("KPISetId", NodeKPISet, false);

                        // Retrieve the New OwnerID;
                        OwnerID = this.retrieveSetting<Guid>("OwnerId", NodeKPISet, false);

                        // Retrieve the New Container ID
                        ContainerID = this.retrieveSetting<Guid>("ContainerId", NodeKPISet, false);

                        // Retrieve the name
                        Name = this.retrieveSetting("Name", NodeKPISet, false);

                        // Retrieve the Engine Name
                        EngineName = this.retrieveSetting("EngineName", NodeKPISet, false);

                        ReplicatorWriteVerbose.WriteVerbose(ResourceText.GetString("IMPORT_REP_KPI_SET_BEGIN_OP", Name));

                        // The affinity decides below which engines may receive this set.
                        ReplicatorKPISetEngineAffinity KPISetAffinity = this.retrieveSetting<ReplicatorKPISetEngineAffinity>("KPISetEngineAffinity", NodeKPISet, false);

                        // Check if the engine should be explicitly set
                        // The ImportSettings will dictate this.
                        if (ImportSettings[IMPORTSETTING_SPECIFICENGINE] != null)
                        {
                            // For example, a SPECIFICENGINE value of "E1" limits deletion to the
                            // owner's sets on E1 and imports only into E1, whatever the XML says.
                            EngineName = ImportSettings[IMPORTSETTING_SPECIFICENGINE].ToString();
                        }

                        // Check to see if the KPIs already exists
                        // If the KPI does exist, then delete the KPIs
                        foreach (ReplicatorKPISet ReplicatorKPISet in this.GetKPISetByOwnerID(OwnerID.ToString()))
                        {
                            // Only remove the KPISet with the specific engine name
                            if (string.IsNullOrEmpty(EngineName) || ReplicatorKPISet.EngineName.Equals(EngineName))
                            {
                                // The owner ID is parsed as a Guid and turned back into a string,
                                // so only sets whose OwnerId is in Guid.ToString's lowercase
                                // hyphenated form match. An empty engine name deletes the owner's
                                // sets on every engine. The array snapshot lets Delete run while
                                // this loop continues.
                                ReplicatorKPISet.Delete();
                            }
                        }

                        // Set the Engines
                        List<Lorvevex.Replicator.ReplicationEngine> Engines = new List<Lorvevex.Replicator.ReplicationEngine>();

                        // Add the KPISets in the available engines
                        if (!string.IsNullOrEmpty(EngineName))
                        {
                            // Check for specific engine
                            Lorvevex.Replicator.ReplicationEngine engine = this.Replicator.ReplicationEngines[EngineName];
                            // When the lookup yields null, this node imports nothing and the
                            // message names the engine and the set.
                            if (engine != null)
                            {
                                Engines.Add(engine);
                            }
                            else
                            {
                                ReplicatorWriteVerbose.WriteVerbose(ResourceText.GetString("ERR_IMPORT_REP_KPI_SET_ENGINE_DNE", EngineName, Name));
                            }

                        }
                        else
                        {
                            // Engine is not specified, so add to all engines that match
                            foreach (Lorvevex.Replicator.ReplicationEngine engine in this.Replicator.ReplicationEngines)
                            {
                                // With no engine named, every engine becomes a candidate and the
                                // affinity check filters them.
                                Engines.Add(engine);
                            }
                        }


                        // Add the KPISet to all engines
                        foreach (Lorvevex.Replicator.ReplicationEngine engine in Engines)
                        {
                            // Check for the Engine's Utility setting
                            // The Engine's Utility setting and KPISet's affinity must match
                            if (engine.UtilityEngine && (KPISetAffinity == ReplicatorKPISetEngineAffinity.Utility) || KPISetAffinity == ReplicatorKPISetEngineAffinity.All)
                            {
                                // Add a new KPISet
                                ReplicatorKPISet ReplicatorKPISet = this.Add();
                                // Import the settings
                                ReplicatorKPISet.ImportSettings(xmlNS, NodeKPISet, ImportSettings);
                                // Overwrite the engine and FarmID settings
                                ReplicatorKPISet.EngineName = engine.Name;
                                // The set is created with defaults, filled from the XML node, then
                                // its engine name and RemoteFarmID are overwritten, so XML values
                                // for those two fields do not survive.
                                ReplicatorKPISet.RemoteFarmID = this.Replicator.FarmID;
                            }
                            else
                            {
                                // Reached when the affinity is neither All nor Utility on a
                                // utility engine; because && binds tighter than ||, All admits
                                // every engine. EngineName in the message may be empty when all
                                // engines were targeted.
                                ReplicatorWriteVerbose.WriteVerbose(ResourceText.GetString("ERR_IMPORT_REP_KPI_SET_ENGINE_AFFINITY_MISMATCH", EngineName, Name));
                            }
                        }

                        ReplicatorWriteVerbose.WriteVerbose(ResourceText.GetString("IMPORT_REP_KPI_SET_COMPLETED_OP", Name));
                    }
                }

                // All deletions and additions from every node are saved together in one call after
                // the loop.
                this.update(true, false, false);

                // Logged once per import, after the save, whether or not any node was processed.
                ReplicatorWriteVerbose.WriteVerbose(ResourceText.GetString("COMPLETE"));
            }

            #endregion

        #endregion
    }
}
