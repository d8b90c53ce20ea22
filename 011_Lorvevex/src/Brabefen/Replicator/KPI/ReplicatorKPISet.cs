using System.Data;
using Lorvevex.Common;
using Lorvevex.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using System.Xml;
using Lorvevex.Replicator.Utilities;
using System.Collections;
using System;
using Brabefen.KPI;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Utilities;
using Brabefen.Replicator.KPI.EnterpriseReporting;
using Brabefen.KPI.Alerts.Triggers;
using Brabefen.KPI.Alerts.Channels;
using System.Data.SqlTypes;
using CmdletOutput = Brabefen.KPI.Utilities.CmdletOutput;
using ExportSettingsAttribute = Lorvevex.Replicator.Utilities.ExportSettingsAttribute;

namespace Brabefen.Replicator.KPI
{
    /// <summary>
    /// <para>NOTE: ** No encrypted values present in input object  ** </para>
    /// ReplicatorKPISet is object providing information about the getting
    /// the health of a set of kpis
    /// </summary>
    /// <remarks>
    /// This object is defined as follows:
    /// KPISet
    ///     Entity: kpiset 
    ///     Contains KPIS, State for the kpi config and KPIS results, State for the kpi results.
    ///     
    /// KPI 
    ///     Entity: individual kpis
    ///     Base element for KPIS
    /// </remarks>
    [Serializable]
    public class ReplicatorKPISet : DatabaseBaseObject, ISerializable, System.Collections.IEnumerable
    {
        #region Class Constants

        public const string EXPORTSETTING_EDITABLEONLY = "EDITABLEKPISETSONLY";
        public const string IMPORTSETTING_RESULTS_RENAMETOFARMNAME = "RENAMETOFARMNAME";
        protected const string KPI_STATE_NODE_NAME = "KPIs";
        protected const string KPI_ALERT_TRIGGERS_NODE_NAME = "AlertTriggers";
        public const string KPISET_DEPRECATED_VERSION = "2.1.0.0";
        public const string KPISETVERSION = "8.1.0.0";

        #endregion

        #region Local Variables
        internal bool _kpiResultsIsDirty;
        private int _KPIResultSetVersion = -1;
        private KPIStatus _rollupStatus;
        private Version _version;
        private Predicate<IKPI> ShouldEvaluate = x => x.Enabled;
        private bool _kpiAlertTriggersImportCleared;

        #endregion

        #region Class Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ParentCollection"></param>
        /// <param name="Row"></param>
        /// <param name="bNewDSRow"></param>
        public ReplicatorKPISet(BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {

        }

        /// <summary>
        /// Parameterless constructor
        /// </summary>
        public ReplicatorKPISet()
        {
        }

        #endregion

        #region Serialization

        #region ISerialiable

        /// <summary>
        /// Restores the row from the single-row KPISetsDS written by GetObjectData. Any failure is
        /// swallowed, which leaves the row and collections unset.
        /// </summary>
        protected ReplicatorKPISet(SerializationInfo si, System.Runtime.Serialization.StreamingContext context)
        {
            try
            {
                KPISetsDS TempDS = null;
                TempDS = (KPISetsDS)si.GetValue("tempDS", typeof(KPISetsDS));
                row = TempDS.KPISets.Rows[0];

                _KPIs = (ReplicatorKPICollection)si.GetValue(KPI_STATE_NODE_NAME, typeof(ReplicatorKPICollection));
                _KPIResultSet = (KPIResultantSet)si.GetValue("Results", typeof(KPIResultantSet));

                _kpiAlertTriggers = (KPIAlertTriggerCollection)si.GetValue(KPI_ALERT_TRIGGERS_NODE_NAME, typeof(KPIAlertTriggerCollection));
                _kpiAlertChannels = (KPIAlertChannelCollection)si.GetValue("AlertChannels", typeof(KPIAlertChannelCollection));
            }
            catch (Exception)
            {
            }
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo si, System.Runtime.Serialization.StreamingContext context)
        {
            // The row is copied into a fresh typed DataSet so it can be serialized together with
            // its table schema. The deserializing constructor reads it back as row 0.
            KPISetsDS TempDS = new KPISetsDS();
            // Written in the binary form: Mono reads a DataSet written with its XML schema back
            // into two tables of one name.
            TempDS.RemotingFormat = System.Data.SerializationFormat.Binary;
            TempDS.KPISets.ImportRow(row);
            si.AddValue("tempDS", TempDS);
            si.AddValue(KPI_STATE_NODE_NAME, _KPIs);
            si.AddValue("Results", _KPIResultSet);
            si.AddValue(KPI_ALERT_TRIGGERS_NODE_NAME, _kpiAlertTriggers);
            si.AddValue("AlertChannels", _kpiAlertChannels);
        }

        #endregion

        #endregion

        #region Class Properties

        internal Lorvevex.Replicator.BusinessEntities.KPISetsDS.KPISetsRow Row
        {
            get
            {
                return (Lorvevex.Replicator.BusinessEntities.KPISetsDS.KPISetsRow)this.row;
            }
        }

        #endregion

        #region Public Methods / Functions


        /// <summary>
        /// Evaluate the KPI set and all contained KPIs
        /// </summary>
        /// <returns>IKPIResultant</returns>
        public IKPIResultant Evaluate()
        {
            return Evaluate(false);
        }

        /// <summary>
        /// Evaluate the KPI set and all contained KPIs for bespoke use by a provided IKPIAlertingChannel subscriber.
        /// This allows the flexibility to alter alert channel creation on the fly
        /// </summary>
        /// <returns>IKPIResultant</returns>
        public IKPIResultant Evaluate(KPIAlertChannelCollection KPIAlertChannels)
        {
            return Evaluate(KPIAlertChannels, false);
        }

        /// <summary>
        /// Evaluate the KPI set and all contained KPIs for bespoke use by a provided IKPIAlertingChannel subscriber.
        /// This allows the flexibility to alter alert channel creation on the fly
        /// </summary>
        /// <returns>IKPIResultant</returns>
        public IKPIResultant Evaluate(KPIAlertChannelCollection KPIAlertChannels, bool forceEvaluate)
        {
            this.KPIAlertChannels = KPIAlertChannels;
            return Evaluate(forceEvaluate);
        }   

        /// <summary>
        /// Evaluate the KPI set and all contained KPIs
        /// </summary>
        /// <returns>IKPIResultant</returns>
        public IKPIResultant Evaluate(bool forceEvaluate)
        {
            // Example: with EvaluationSchedule 300 and LastEvaluated 200 seconds ago,
            // nonEvaledTime.TotalSeconds is 200, so nothing runs unless forceEvaluate is set.
            TimeSpan nonEvaledTime = System.DateTime.UtcNow - LastEvaluated;
                        
            // forceEvaluate bypasses both the schedule and the Enabled flag. When neither
            // condition holds, the stored results come back unchanged.
            if ((Enabled && nonEvaledTime.TotalSeconds >= EvaluationSchedule) || forceEvaluate)
            {
                // The previous overall status is copied before any KPI is re-evaluated. Triggers
                // and enterprise alerts compare old against new, so the copy must be taken first.
                // It stays null when the previous status was Unknown, so the first real evaluation
                // has no old value.
                KPIResultantSet lastEvaluatedKPIResult = null;
                if (KPIResults.Status != KPIStatus.Unknown)
                {
                    lastEvaluatedKPIResult = new KPIResultantSet(this.KPISetId, this.Name, this.EngineName);
                    lastEvaluatedKPIResult.Status = KPIResults.Status;
                }

                foreach (IKPI kpi in KPIs)
                {
                    // A copy of the KPI's stored result is taken before evaluation, because that
                    // stored entry is removed and replaced further down.
                    IKPIResultant currKPIResult = null;
                    if (KPIResults[kpi.Id] != null && KPIResults[kpi.Id].Status != KPIStatus.Unknown)
                    {
                        currKPIResult = new KPIResultantType1(KPIResults[kpi.Id].Name, KPIResults[kpi.Id].Id, KPIResults[kpi.Id].Status, KPIResults[kpi.Id].AdditionalInfo, KPIResults[kpi.Id].EvaluationLocation, KPIResults[kpi.Id].ResultExpiry);
                    }

                    // ShouldEvaluate passes only enabled KPIs through the predicate.
                    IKPIResultant evaluatedKPIResult = kpi.Evaluate(ShouldEvaluate);
                    
                    //Publish the alert channels for all triggers associated to this KPI twice - 
                                                //evaluate the publish using both old and new.
                    if(KPIAlertTriggers !=null)
                        KPIAlertTriggers.Evaluate(currKPIResult, evaluatedKPIResult, kpi.Id);

                    //Remove and re add the result
                    if (KPIResults[kpi.Id] != null)
                        KPIResults.Remove(KPIResults[kpi.Id]);

                    // Unknown or null results are dropped, not stored, so KPIResults only ever
                    // holds known statuses.
                    if (evaluatedKPIResult != null && evaluatedKPIResult.Status != KPIStatus.Unknown)
                        KPIResults.Add(evaluatedKPIResult);
                }

                _rollupStatus = KPIStatus.Unknown;
                //Can't modify enumerated collection as constituent KPI Id's get replaced.
                foreach (IKPIResultant currentResult in KPIResults)
                {
                    // The rollup takes the highest status value across all stored results. This
                    // relies on KPIStatus values being ordered from best to worst.
                    KPIStatus currKPIStatus = currentResult.Status;
                    if (currKPIStatus > _rollupStatus)
                        _rollupStatus = currentResult.Status;
                }

                //Set evaluated on and evaluated version
                internalEvaluate();
                // _rollupStatus has to be finalised by internalEvaluate before it is copied into
                // the result set.
                KPIResults.Status = _rollupStatus;
                KPIResults.EvaluatedOn = System.DateTime.UtcNow;
 
                // Enterprise alerts need the previous status snapshot and the fully rolled-up
                // current results, so this call must stay after the status is assigned.
                if(processEnterpriseKPIMonitoringAlerts)
                    ReplicatorKPIEnterpriseAlerting.ProcessAlerts(lastEvaluatedKPIResult, KPIResults);

                //Publish the overall results once
                if (KPIAlertTriggers != null)
                    KPIAlertTriggers.Evaluate(lastEvaluatedKPIResult, KPIResults, KPISetId);


               // Both flags are picked up by postUpdate. Without them, neither the KPI state nor
               // the results would be saved.
               KPIs.IsDirty = true;   
               _kpiResultsIsDirty = true;
            }
            
            return KPIResults;
        }

        #endregion

        #region Properties
        
        public System.Guid KPISetId
        {
            get { return this.Row.KPISetID; }
            set { this.Row.KPISetID = value; }
        }

        [ExportSettings]
        public string OwnerId
        {
            get { return this.Row.OwnerID; }
            set { this.Row.OwnerID = value; }
        }

        public System.Guid ContainerId
        {
            get { return this.Row.ContainerID; }
            set { this.Row.ContainerID = value; }
        }

        public System.Guid FarmID
        {
            get { return this.Row.FarmID; }
            set { this.Row.FarmID = value; }
        }

        public System.Guid RemoteFarmID
        {
            get { return this.Row.RemoteFarmID; }
            set { this.Row.RemoteFarmID = value; }
        }

        [ExportSettings]
        public string Name
        {
            get { return this.Row.Name; }
            set { this.Row.Name = value; }
        }

        [ExportSettings]
        public bool Enabled
        {
            get { return this.Row.Enabled; }
            set { this.Row.Enabled = value; }
        }

        /// <summary>
        /// Number of seconds between evaluations
        /// </summary>
        [ExportSettings]
        public int EvaluationSchedule
        {
            get { return this.Row.EvaluationSchedule; }
            set { this.Row.EvaluationSchedule = value; }
        }

        /// <summary>
        /// Time of last evaluation
        /// </summary>
        public System.DateTime LastEvaluated
        {
            get { return this.Row.LastEvaluated; }
            set { this.Row.LastEvaluated = value; }
        }

        /// <summary>
        /// Whether or not KPI failures should be treated as warnings
        /// </summary>
        [ExportSettings]
        public bool TreatFailsAsWarnings
        {
            get { return this.Row.TreatFailsAsWarnings; }
            set { this.Row.TreatFailsAsWarnings = value; }
        }

        /// <summary>
        /// Permissions on this KPI set
        /// </summary>
        [ExportSettings]
        public ReplicatorKPISetAccess KPISetAccess
        {
            get { return (ReplicatorKPISetAccess)this.Row.KPISetAccess; }
            internal set { this.Row.KPISetAccess = (short)value; }
        }

        /// <summary>
        /// Specific Replicator engine with which this KPI Set needs to be associated.
        /// </summary>
        [ExportSettings]
        public ReplicatorKPISetEngineAffinity KPISetEngineAffinity
        {
            get { return (ReplicatorKPISetEngineAffinity)this.Row.KPISetEngineAffinity; }
            set { this.Row.KPISetEngineAffinity = (short)value; }
        }

        [ExportSettings]
        public bool EnableEnterpriseMonitoringAlerts
        {
            get { return this.Row.EnableEnterpriseMonitoringAlerts; }
            set { this.Row.EnableEnterpriseMonitoringAlerts = value; }
        }

        [ExportSettings]
        public Version Version
        {
            get
            {
                // A missing or empty stored version is read as 0.0.0.0. That is never greater than
                // the deprecated import version, so imports of such a set take the older path.
                if (_version == null)
                {
                    // We handle the situation where the version is null therefore 0
                    string version = !string.IsNullOrEmpty(this.Row.Version) ? this.Row.Version : "0.0.0.0";
                    _version = new Version(version);
                }
                return _version;
            }
            set
            {
                _version = value;
                // Assigning null clears the cached value but leaves the row's stored version
                // untouched. The next read then parses the row again.
                if (_version != null)
                {
                    this.Row.Version = _version.ToString();
                }
            }
        }

        [ExportSettings]
        public string EngineName
        {
            get { return this.Row.EngineName; }
            set { this.Row.EngineName = value; }
        }

        /// <summary>
        /// Starts at -1, meaning "not loaded". It is fetched from the config database once, and
        /// only when that database exists.
        /// </summary>
        public int KPIResultsVersion
        {
            get
            {
                //Load from persistence
                if (_KPIResultSetVersion == -1 && Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                {
                    KPISetsDAL dal = new KPISetsDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                    using (dal)
                    {
                        dal.GetKPISetResultsVersion(this.KPISetId, ref _KPIResultSetVersion);
                    }
                }

                return _KPIResultSetVersion;
            }
            set
            {
                _KPIResultSetVersion = value;
            }
        }

        /// <summary>
        /// Loaded lazily on first access and only when the config database exists. Otherwise it
        /// returns null until something assigns it.
        /// </summary>
        public KPIResultantSet KPIResults
        {
            get
            {
                //Load from persistence
                if (_KPIResultSet == null && Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                {
                    KPISetsDAL dal = new KPISetsDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                    using (dal)
                    {
                        dal.GetKPISetResults(this.KPISetId, ref _KPIResultSet, this);
                    }
                }

                return _KPIResultSet;
            }
            set
            {
                _KPIResultSet = value;
            }
        }

        private KPIResultantSet _KPIResultSet;


        private ReplicatorKPICollection _KPIs;
        /// <summary>
        /// Loaded lazily like KPIResults. Code that needs the KPIs loaded must go through this
        /// property, not the field.
        /// </summary>
        public ReplicatorKPICollection KPIs
        {
            get
            {
                //Load from persistence
                if (_KPIs == null && Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                {
                    KPISetsDAL dal = new KPISetsDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                    using (dal)
                    {
                        dal.GetKPISetState(this.KPISetId, ref _KPIs, this);
                    }
                }

                return _KPIs;
            }
            set { _KPIs = value; }
        }

        protected KPIAlertTriggerCollection _kpiAlertTriggers;
        /// <summary>
        /// Class associated to this KPI set for publishing updates to certain KPI states.
        /// </summary>
        public KPIAlertTriggerCollection KPIAlertTriggers
        {
            // Null when there is no config database and nothing has been assigned. Callers in this
            // class check for null before use.
            get
            {
                //Load from persistence
                if (_kpiAlertTriggers == null && Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                {
                    KPISetsDAL dal = new KPISetsDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                    using (dal)
                    {
                        dal.GetKPISetAlertTriggers(this.KPISetId, ref _kpiAlertTriggers, this);
                    }
                }

                return _kpiAlertTriggers;
            }
            set { _kpiAlertTriggers = value; }
        }

        protected KPIAlertChannelCollection _kpiAlertChannels;
        /// <summary>
        /// Class associated to this KPI set for publishing updates to certain KPI states.
        /// </summary>
        public KPIAlertChannelCollection KPIAlertChannels
        {
            get
            {
                //Load from persistence
                if (_kpiAlertChannels == null && Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                {
                    KPISetsDAL dal = new KPISetsDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                    using (dal)
                    {
                        dal.GetKPISetAlertChannels(this.KPISetId, ref _kpiAlertChannels, this);
                    }
                }

                return _kpiAlertChannels;
            }
            set { _kpiAlertChannels = value; }
        }


        /// <summary>
        /// Enterprise alerts are processed only on the admin farm, and only with an enterprise
        /// licence that enables the EnterpriseMonitoring feature. The licence is checked only when
        /// the first two conditions hold.
        /// </summary>
        internal bool processEnterpriseKPIMonitoringAlerts
        {
            get
            {
                bool result = EnableEnterpriseMonitoringAlerts && Replicator.IsAdminFarm;
                if (result)
                    result = Replicator.License.EnterpriseLicense && Replicator.License.IsEnabledFeature(LicenseFeatureType.EnterpriseMonitoring);

                return result;
            }
        }

        #endregion

        #region Helper function calling Update Method from Datalayer to save the Replicator KpiSets Resultant record.

        /// <summary>
        /// Local wrapper for KPISetsDAL.SetKPISetResultant
        /// </summary>
        internal void saveKPIResultant()
        {
            // This saves the fields directly, not the lazy properties, so it never triggers a
            // database load. It writes whatever version internalEvaluate last set.
            KPISetsDAL dal = new KPISetsDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (dal)
            {
                dal.SetKPISetResultant(KPISetId, _KPIResultSet, _KPIResultSetVersion);
            }
        }

        internal void saveKPIAlertTriggers()
        {
            KPISetsDAL dal = new KPISetsDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (dal)
            {
                dal.SetKPISetAlertTriggers(KPISetId, _kpiAlertTriggers);
            }
        }

        internal void saveKPIAlertChannels()
        {
            KPISetsDAL dal = new KPISetsDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (dal)
            {
                dal.SetKPISetAlertChannels(KPISetId, _kpiAlertChannels);
            }
        }

        #endregion

        /// <summary>
        /// Provides implementation of Object.ToString()
        /// </summary>
        /// <returns>String based representation</returns>
        public override string ToString()
        {
            string str = string.Format("KPISet: {0}", this.Name) + Environment.NewLine;

            foreach (IKPI kpi in this.KPIs)
            {
                str += kpi.ToString() + Environment.NewLine;
            }

            return str.ToString();
        }

        /// <summary>
        /// Normalises the rollup and bumps the results version. Disabled sets always end as Passed,
        /// because Unknown is mapped to Passed below. Only enabled sets move LastEvaluated, so a
        /// disabled set is not put back on the schedule.
        /// </summary>
        private void internalEvaluate()
        {
            if (!this.Enabled)
            {
                _rollupStatus = KPIStatus.Unknown;
            }
            else
            {
                LastEvaluated = DateTime.UtcNow;
            }

            //Process fails as warnings - Ignore if unknown - indicating no KPIs in collection
            if (_rollupStatus == KPIStatus.Fail && TreatFailsAsWarnings)
            {
                // Example: a Failed rollup with TreatFailsAsWarnings set is stored as Warning.
                // Passed and Warning are left as they are.
                _rollupStatus = KPIStatus.Warning;
            }

            // Unknown means there were no stored results, or the set is disabled. Either way it
            // reports Passed.
            if (_rollupStatus == KPIStatus.Unknown)
            {
                _rollupStatus = KPIStatus.Pass;
            }
            
            //Validate our evaluated version
            //Rollover limitations here as this is a long running product with no archival
            //In the event of rollover resultant will be rewritten as appropriate.
            if (KPIResultsVersion <= 0)
            {
                // Reading KPIResultsVersion may load it from the database first. A value of -1
                // (nothing persisted) or 0 restarts the count at 1, so the first save writes 1.
                KPIResultsVersion = 1;
            }
            else
            {
                KPIResultsVersion++;
            }
        }

        /// <summary>
        /// The row is saved first through the base class. Children are saved afterwards, only when
        /// they are loaded and dirty, so unloaded collections are never overwritten.
        /// </summary>
        internal override void postUpdate(bool UpdateChildren)
        {
            base.postUpdate(UpdateChildren);

            if (_KPIs != null && _KPIs.IsDirty)
            {
                _KPIs.saveState();
            }

            // This is set only by Evaluate, so results are written only after an evaluation
            // actually ran.
            if (_kpiResultsIsDirty)
            {
                saveKPIResultant();
            }

            //Now save our triggers'
            if (_kpiAlertTriggers != null && _kpiAlertTriggers.IsDirty)
                this.saveKPIAlertTriggers();

            if(_kpiAlertChannels != null && _kpiAlertChannels.IsDirty)
                this.saveKPIAlertChannels();
        }

        /// <summary>
        /// Implements GetEnumerator
        /// </summary>
        /// <returns></returns>
        public IEnumerator GetEnumerator()
        {
            // This uses the field, not the KPIs property, so it does not load from the database.
            // ExportSettings reads KPIs first, which loads it before enumerating.
            return _KPIs.GetEnumerator();
        }

        #region Class Methods

        /// <summary>
        /// Export the instance-level settings for this component
        /// </summary>
        /// <param name="ExportSettings">The parameters specified on the Export-FarmConfiguration cmdlet</param>
        /// <param name="XmlDocument"></param>
        /// <returns>Specified instance settings within requisite Element</returns>
        public override XmlElement ExportSettings(XmlDocument XmlDocument, System.Collections.Hashtable ExportSettings)
        {
            XmlElement e = null;

            // The set is exported when the editable-only flag is absent or false. When the flag is
            // true, it is exported only if KPISetAccess is CanEdit. If the key is absent, the
            // first clause short-circuits, so the cast is never reached.
            bool bExportThis = !ExportSettings.Contains(EXPORTSETTING_EDITABLEONLY)
                || (ExportSettings.Contains(EXPORTSETTING_EDITABLEONLY) && (bool)ExportSettings[EXPORTSETTING_EDITABLEONLY] && this.KPISetAccess == ReplicatorKPISetAccess.CanEdit)
                || (!(bool)ExportSettings[EXPORTSETTING_EDITABLEONLY]);
            
            if (bExportThis)
            {
                e = base.ExportSettings(XmlDocument, ExportSettings);

                if (this.KPIs != null)
                {
                    // The element name must stay equal to the "Rep:KPIs" path that ImportSettings
                    // looks up.
                    XmlElement kpiStateElement = XmlDocument.CreateElement(KPI_STATE_NODE_NAME, VERSIONNAMESPACE);
                    foreach (IKPI kpi in this)
                    {
                        // KPIs that do not implement IExportableKPI are left out of the export
                        // silently.
                        if (kpi is IExportableKPI)
                        {
                            XmlElement kpiElement = ((IExportableKPI)kpi).ExportSettings(XmlDocument, ExportSettings);
                            if (kpiElement != null)
                                kpiStateElement.AppendChild(kpiElement);
                        }
                    }

                    e.AppendChild(kpiStateElement);
                }

                if (this.KPIAlertTriggers != null)
                {
                    XmlElement kpiAlertTriggerStateElement = this.KPIAlertTriggers.ExportSettings(XmlDocument, ExportSettings);
                    if (kpiAlertTriggerStateElement != null)
                        e.AppendChild(kpiAlertTriggerStateElement);
                }
            }

            return e;
        }
        
        /// <summary>
        /// Import the instance-level settings for this component
        /// </summary>
        /// <param name="Node">The Xml representing the instance-level settings for this component (as provided by ExportSettings)</param>
        /// <param name="ImportSettings">The parameters specified on the Import-FarmConfiguration cmdlet</param>
        public override void ImportSettings(System.Xml.XmlNamespaceManager xmlNS, System.Xml.XmlNode Node, System.Collections.Hashtable ImportSettings)
        {
            base.ImportSettings(xmlNS, Node, ImportSettings);
            _kpiAlertTriggersImportCleared = false;

            Version kpiVersion = new Version(KPISET_DEPRECATED_VERSION);

            //This is utilized to support changes to import import behaviour within 8.1.0.0.
            //The KPI Triggers importer node was a first child
            if (this.Version > kpiVersion)
            {
                string xPath = "Rep:KPIs";

                XmlNode kpisNode = Node.SelectSingleNode(xPath, xmlNS);
                if (kpisNode != null)
                {
                    ImportKPIStateSettings(xmlNS, kpisNode, ImportSettings);
                }

                //Added support for Importing the KPI-based alert triggers.
                importTriggersNodeMethod(xmlNS, Node, ImportSettings);
            }
            else //Otherwise will support the imports using the deprecated method
            {
                ImportKPIStateSettings(xmlNS, Node, ImportSettings);
            }

            // Marking the KPIs dirty makes postUpdate save the imported state.
            this.KPIs.IsDirty = true;
            // SqlDateTime.MinValue is the earliest date the database column accepts. It puts
            // LastEvaluated far enough back that the next scheduled Evaluate runs straight away.
            this.LastEvaluated = SqlDateTime.MinValue.Value;
        }

        /// <summary>
        /// Imports the set-level triggers only when an AlertTriggers child exists. Otherwise the
        /// existing triggers are left as they are.
        /// </summary>
        private void importTriggersNodeMethod(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            string xPath = "Rep:AlertTriggers";

            XmlNode alertTriggersNode = Node.SelectSingleNode(xPath, xmlNS);
            if (alertTriggersNode != null)
            {
                ImportKPIAlertTriggersSettings(xmlNS, alertTriggersNode, ImportSettings);
            }
        }

        private void ImportKPIStateSettings(XmlNamespaceManager xmlNS, System.Xml.XmlNode Node, System.Collections.Hashtable ImportSettings)
        {
            //If we are here we definitely have something to import. Wipe out existing and import fresh.
            if (Node != null)
            {
                // All KPIs are cleared before import. The lookup by Id below therefore only finds
                // KPIs added earlier in this same loop, as with a duplicate Id.
                this.KPIs.Clear(true);         

                //We need to do something with our kpi set here.
                foreach (XmlNode kpiNode in Node.ChildNodes)
                {
                    Guid nodeId = Guid.Empty;
                    Guid ownerId = Guid.Empty;
                    string nodeAssembly = string.Empty;
                    string nodeType = string.Empty;
                    string name = string.Empty;

                    nodeId = retrieveSetting<Guid>("Id", kpiNode, false);
                    ownerId = retrieveSetting<Guid>("OwnerId",kpiNode, false);
                    name = retrieveSetting("Name", kpiNode, false);

                    ReplicatorWriteVerbose.WriteVerbose(ResourceText.GetString("IMPORT_REP_KPI_BEGIN_OP", name));

                    IKPI tempKPI = null;
                    // An empty or missing Id skips the lookup and always creates a new KPI.
                    if (nodeId != Guid.Empty)
                    {
                        try
                        {
                            tempKPI = this.KPIs[nodeId];
                        }
                        catch (KeyNotFoundException) 
                        { }
                    }


                    //Since we haven't found it. Let's create it
                    if(tempKPI == null)
                    {
                        //We'll try the Factory method for initializing afresh.
                        nodeAssembly = retrieveSetting("AssemblyName", kpiNode, false);
                        nodeType = retrieveSetting("TypeName", kpiNode, false);
                        // Assembly and type names come from the imported XML. The new KPI is added
                        // before its settings are imported, so it stays in the set even if
                        // importing those settings throws.
                        tempKPI = KPIFactory.CreateKPI(nodeAssembly, nodeType);

                        //Workaround. Container ID is not set until the Set is added to the db, since this is only 
                        //updated in the runtime object it otherwise will result in Guid.empty, rendering all the
                        //settings ineffective.
                        //This information will still be overwritten if serialized from disk.
                        tempKPI.ContainerId = this.ContainerId;

                        this.KPIs.Add(tempKPI);
                    }

                    if (tempKPI != null)
                    {
                        // This routes the KPI importer's verbose output through the cmdlet writer.
                        WriteVerbose.SetVerbose(new CmdletOutput(ReplicatorWriteVerbose.WriteVerbose));

                        ((IExportableKPI)tempKPI).ImportSettings(xmlNS, kpiNode, ImportSettings);

                        ReplicatorWriteVerbose.WriteVerbose(ResourceText.GetString("IMPORT_REP_KPI_COMPLETED_OP", tempKPI.Name));

                        // If it exists let's import it
                        importTriggersNodeMethod(xmlNS, kpiNode, ImportSettings);
                    }
                }
            }
        }

        private void ImportKPIAlertTriggersSettings(XmlNamespaceManager xmlNS, System.Xml.XmlNode Node, System.Collections.Hashtable ImportSettings)
        {
            //If we are here we definitely have something to import. Wipe out existing and import fresh.
            if (Node != null)
            {
                // Existing triggers are cleared once per import, so the import replaces them rather than
                // merging with them.
                if (!_kpiAlertTriggersImportCleared)
                {
                    this.KPIAlertTriggers.Clear();
                    _kpiAlertTriggersImportCleared = true;
                }

                //We need to do something with our kpi set here.
                foreach (XmlNode kpiNode in Node.ChildNodes)
                {
                    Guid nodeId = Guid.Empty;
                    string name = string.Empty;

                    nodeId = retrieveSetting<Guid>("Id", kpiNode, false);
                    name = retrieveSetting("Name", kpiNode, false);

                    IKPIAlertTrigger tempTrigger = null;
                    if (nodeId != Guid.Empty)
                    {
                        try
                        {
                            tempTrigger = this.KPIAlertTriggers[nodeId];
                        }
                        catch (KeyNotFoundException)
                        { }
                    }

                    //Since we haven't found it. Let's create it
                    if (tempTrigger == null)
                    {
                        //We'll try the Factory method for initializing afresh.
                        string nodeAssembly = retrieveSetting("AssemblyName", kpiNode, false);
                        // New triggers are tied to the set's Id, not to any single KPI's Id.
                        // Imported settings applied afterwards may overwrite this.
                        string nodeType = retrieveSetting("TypeName", kpiNode, false);
                        tempTrigger = KPIFactory.CreateKPIAlertTrigger(nodeAssembly, nodeType);

                        //Set existing properties for KpiId; KpiResults etc.
                        tempTrigger.KpiId = this.KPISetId;

                        this.KPIAlertTriggers.Add(tempTrigger);
                    }

                    // The trigger must also implement IExportableKPI, or this cast throws.
                    if (tempTrigger != null)
                    {
                        ((IExportableKPI)tempTrigger).ImportSettings(xmlNS, kpiNode, ImportSettings);
                    }
                }
            }
        }

        #endregion
    }
}
