/*
 * A KPI that holds an ordered list of child KPIs and evaluates them as a group. Evaluate runs each
 * child, keeps its latest result in KPIResults and passes old and new results to the alert
 * triggers. It then sets the set's own status to the largest child status before applying the
 * shared internalEvaluate rules. Triggers for the set and for all its children live in this set's
 * trigger collection, keyed by KPI id. Export and import add a KPIs element of children and
 * AlertTriggers elements to the base XML, recreating children and triggers by type and assembly
 * name when they are not already present.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Reflection;

using Brabefen.KPI.Utilities;
using Brabefen.KPI.Resultant;
using Brabefen.KPI.Alerts;
using Brabefen.KPI.Alerts.Channels;
using Brabefen.KPI.Alerts.Triggers;
using System.Collections;

namespace Brabefen.KPI
{
    [Serializable()]
    public class KPISet : KPIBase, IKPI, IEnumerable
    {
        #region Constants
        protected const string KPI_STATE_NODE_NAME = "KPIs";
        protected const string KPI_ALERT_TRIGGERS_NODE_NAME = "AlertTriggers";
        internal const string BRABEFEN_KPI_ASSEMBLY_NAME = "Brabefen.KPI";
        internal const string BRABEFEN_KPI_COMMON_ASSEMBLY_NAME = "Brabefen.KPI.Common";
        internal const string KPI_SET_TYPE_NAME = "Brabefen.KPI.KPISet";
        #endregion Constants

        #region Fields
        /// <summary>
        /// Child KPIs in insertion order; Add keeps the list free of duplicates.
        /// </summary>
        private List<IKPI> _kpiList;

        protected KPIAlertTriggerCollection _kpiAlertTriggers;

        /// <summary>
        /// Not serialized, so a deserialized set starts with no channels until they are assigned,
        /// and the getter then creates an empty collection.
        /// </summary>
        [NonSerialized()]
        protected KPIAlertChannelCollection _kpiAlertChannels;

        private KPIResultantSet _KPIResultSet;

        /// <summary>
        /// Minimum number of seconds between evaluations; -1 lets every call through the time
        /// check.
        /// </summary>
        protected int _evaluationSchedule = -1;
        #endregion Fields

        #region Constructors
        public KPISet()
            : base()
        {
            _kpiList = new List<IKPI>();
            _id = Guid.NewGuid();
        }
        #endregion Constructors

        #region IKPI Interface Methods
        public override IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate)
        {
            return this.Evaluate(shouldEvaluate, false);
        }

        public IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate, KPIAlertChannelCollection KPIAlertChannels)
        {
            return this.Evaluate(shouldEvaluate, KPIAlertChannels, false);
        }
        /// <summary>
        /// Assigning the channels also pushes them down into every nested set before evaluating.
        /// </summary>
        public IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate, KPIAlertChannelCollection KPIAlertChannels, bool forceEvaluate)
        {
            this.KPIAlertChannels = KPIAlertChannels;
            return this.Evaluate(shouldEvaluate, forceEvaluate);
        }
        /// <summary>
        /// Runs only when shouldEvaluate accepts this set and enough time has passed, or when
        /// forced. With EvaluationSchedule 300 and a last evaluation 120 seconds ago, nothing runs
        /// and the existing KPIResults are returned unchanged. The predicate is passed on to each
        /// child, so nested sets apply their own schedules.
        /// </summary>
        public IKPIResultant Evaluate(Predicate<IKPI> shouldEvaluate, bool forceEvaluate)
        {
            TimeSpan span = DateTime.UtcNow - LastEvaluated;

            //if we should evaluate this level of the KPI set itself and have enough time elapsed
            if ((shouldEvaluate(this) && span.TotalSeconds >= this.EvaluationSchedule) || forceEvaluate)
            {
                // A snapshot of the set's previous status, left null when there was none, so that
                // set-level triggers can compare before and after.
                KPIResultantSet setPreviousKPIResults = null;

                if (KPIResults.Status != KPIStatus.Unknown)
                {
                    //clone the Old results
                    setPreviousKPIResults = new KPIResultantSet(this.Id, Name, EvaluationLocation, ResultExpiry);
                    setPreviousKPIResults.Status = KPIResults.Status;
                }

                foreach (IKPI kpi in _kpiList)
                {
                    IKPIResultant oldResult = null;

                    // Copies the child's previous result before evaluating, because the entry in
                    // KPIResults is removed and replaced below.
                    if (KPIResults[kpi.Id] != null && KPIResults[kpi.Id].Status != KPIStatus.Unknown)
                        oldResult = new KPIResultantType1(
                            KPIResults[kpi.Id].Name
                            , KPIResults[kpi.Id].Id
                            , KPIResults[kpi.Id].Status
                            , KPIResults[kpi.Id].AdditionalInfo
                            , KPIResults[kpi.Id].EvaluationLocation
                            , KPIResults[kpi.Id].ResultExpiry);

                    // The child receives only the predicate, so a nested set here is evaluated
                    // without forcing.
                    IKPIResultant result = kpi.Evaluate(shouldEvaluate);

                    if (this.KPIAlertTriggers != null)
                        this.KPIAlertTriggers.Evaluate(oldResult, result, kpi.Id);

                    // The old entry is always dropped, so a child reporting null or Unknown is
                    // left out of the results.
                    if (KPIResults[kpi.Id] != null)
                        KPIResults.Remove(KPIResults[kpi.Id]);

                    if (result != null && result.Status != KPIStatus.Unknown)
                        KPIResults.Add(result);
                }

                //set the overall status of the set
                _KPIStatus = Brabefen.KPI.KPIStatus.Unknown;
                // The set's status is the child status with the largest KPIStatus value, so the
                // enum's order decides which status dominates. With no results it stays Unknown,
                // which internalEvaluate turns into Pass when the set is enabled.
                foreach (Brabefen.KPI.Resultant.IKPIResultant result in KPIResults)
                {
                    if (result.Status > _KPIStatus)
                        _KPIStatus = result.Status;
                }

                //run any internal KPI evaluation, if any, which will set the KPISet's status
                this.internalEvaluate();

                //the resultant status for the set applies to all kpis within
                KPIResults.AdditionalInfo = string.Empty;
                KPIResults.Status = _KPIStatus;


                // Set-level triggers run after the status is final, comparing it with the snapshot
                // taken at the start.
                if (this.KPIAlertTriggers != null)
                    this.KPIAlertTriggers.Evaluate(setPreviousKPIResults, KPIResults, Id);

                KPIResults.Recommendation = this.Recommendation;

            }
            return KPIResults;
        }

        public override void Resolve()
        {
        }

        public int EvaluationSchedule
        {
            get { return _evaluationSchedule; }
            set { _evaluationSchedule = value; }
        }
        #endregion IKPI Interface Methods

        #region Public Properties
        /// <summary>
        /// A collection of triggers at the set level to raise an alert for a set of KPIs
        /// </summary>
        public KPIAlertTriggerCollection KPIAlertTriggers
        {
            // Created on first read, so the getter never returns null.
            get {
                if (_kpiAlertTriggers == null)
                    _kpiAlertTriggers = new KPIAlertTriggerCollection();

                return _kpiAlertTriggers;
            }
            set { _kpiAlertTriggers = value; }
        }


        /// <summary>
        /// A collection of channels in which to route/display any alerts raised for KPIs within this set
        /// </summary>
        public KPIAlertChannelCollection KPIAlertChannels
        {
            get
            {
                if (_kpiAlertChannels == null)
                    _kpiAlertChannels = new KPIAlertChannelCollection();

                return _kpiAlertChannels;
            }
            // Each nested set receives the collection through its own setter, which recurses
            // further down. Because the loop reads the getter, assigning null gives this set and
            // all nested sets one new empty collection.
            set
            {
                _kpiAlertChannels = value;

                foreach (IKPI kpi in this)
                {
                    if (kpi is KPISet)
                    {
                        ((KPISet)kpi).KPIAlertChannels = KPIAlertChannels;
                    }
                }
            }
        }
        #endregion Public Properties

        #region Common Object Methods
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("KPISet: {0}", Name);
            sb.AppendLine();
            foreach (IKPI kpi in this)
            {
                sb.Append(kpi);
                sb.AppendLine();
            }

            return sb.ToString();
        }
        #endregion Common Object Methods

        #region IExportableKPI Interface Methods
        /// <summary>
        /// The base call writes this set's own properties and type information. Children go into a
        /// KPIs element, and each child element carries an AlertTriggers element with the triggers
        /// this set holds for that child's id, when there are any. The set's own triggers come
        /// last.
        /// </summary>
        public override XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable ExportSettings)
        {
            XmlElement root = base.ExportSettings(XmlDocument, ExportSettings);

            XmlElement stateElement = XmlDocument.CreateElement(KPI_STATE_NODE_NAME, VERSIONNAMESPACE);

            foreach (IKPI kpi in this)
            {
                if (kpi is IExportableKPI)
                {
                    XmlElement kpiElement = ((IExportableKPI)kpi).ExportSettings(XmlDocument, ExportSettings);

                    XmlNode nodeTriggers = this.ExportKPIAlertTriggerSettings(XmlDocument, ExportSettings, kpi.Id);
                    if (nodeTriggers != null)
                        if (nodeTriggers.ChildNodes.Count > 0)
                            kpiElement.AppendChild(nodeTriggers);

                    if (kpiElement != null)
                        stateElement.AppendChild(kpiElement);
                }
            }

            root.AppendChild(stateElement);

            XmlNode node = this.ExportKPIAlertTriggerSettings(XmlDocument, ExportSettings, this.Id);
            if (node != null)
                if (node.ChildNodes.Count > 0)
                    root.AppendChild(node);

            return root;
        }

        /// <summary>
        /// Builds an AlertTriggers element from the triggers whose KPI id matches, writing only
        /// those that implement IExportableKPI. An empty element is returned when none match, and
        /// callers check for that before appending.
        /// </summary>
        private XmlNode ExportKPIAlertTriggerSettings(XmlDocument XmlDocument, Hashtable ExportSettings, Guid KPIId)
        {
            XmlElement triggerElement = null;
            if (this.KPIAlertTriggers != null)
            {
                triggerElement = XmlDocument.CreateElement(KPI_ALERT_TRIGGERS_NODE_NAME, VERSIONNAMESPACE);
                foreach (IKPIAlertTrigger trigger in this.KPIAlertTriggers.GetByKPIId(KPIId))
                {
                    if (trigger is IExportableKPI)
                    {
                        XmlElement triggerEle = ((IExportableKPI)trigger).ExportSettings(XmlDocument, ExportSettings);
                        if (triggerEle != null)
                            triggerElement.AppendChild(triggerEle);
                    }
                }
            }
            return triggerElement;
        }


        /// <summary>
        /// Properties are imported first so that the new KPIResults and the trigger ids use the
        /// imported Id and Name, and earlier results are discarded. The Rep prefix must be mapped
        /// in the caller's namespace manager, otherwise SelectSingleNode throws.
        /// </summary>
        public override void ImportSettings(System.Xml.XmlNamespaceManager xmlNS, System.Xml.XmlNode Node, Hashtable ImportSettings)
        {
            base.ImportSettings(xmlNS, Node, ImportSettings);

            this.KPIResults = new KPIResultantSet(this.Id, this.Name, this.EvaluationLocation, this.ResultExpiry);
            String alertTriggersPath = "Rep:AlertTriggers";
            XmlNode node = Node.SelectSingleNode(alertTriggersPath, xmlNS);
            if (node != null)
                this.ImportKPIAlertSettings(xmlNS, node, ImportSettings, this.Id);

            if (Node != null)
            {
                String childKpiPath = "Rep:KPIs";
                XmlNode kpiCollectionNode = Node.SelectSingleNode(childKpiPath, xmlNS);

                if (kpiCollectionNode != null)
                {
                    WriteVerbose.writeVerbose(Resources.GetString("IMPORT_KPI_SET_CHILD_KPIS_BEGIN_OP", Name));

                    // Children are rebuilt from the XML, so any KPI missing from it is dropped.
                    _kpiList.Clear();

                    foreach (XmlNode kpiNode in kpiCollectionNode.ChildNodes)
                    {
                        Guid kpiId = Guid.Empty;
                        String name = String.Empty;

                        kpiId = this.retrieveSetting<Guid>("Id", kpiNode, false);
                        this.retrieveSetting<Guid>("OwnerId", kpiNode, false);
                        name = retrieveSetting("Name", kpiNode, false);

                        WriteVerbose.writeVerbose(Resources.GetString("IMPORT_KPI_BEGIN_OP", name));

                        IKPI kpi = null;
                        //check to see if we don't have an id, or if the id doesn't exist
                        if (kpiId != Guid.Empty)
                        {
                            try
                            {
                                // The list was just cleared, so this only matches a child created
                                // earlier in this same loop; two nodes with one Id import into the
                                // same instance.
                                kpi = this[kpiId];
                            }
                            catch (KeyNotFoundException)
                            {
                            }
                        }

                        // Without an AssemblyName, a TypeName equal to KPISet's full name,
                        // ignoring case, loads from the core assembly, and any other type loads
                        // from the common assembly. For example, TypeName Brabefen.KPI.KPISet
                        // alone loads from Brabefen.KPI.
                        if (kpi == null)
                        {
                            //if the old process provided the information, this should never throw an error
                            string assemblyName = retrieveSetting("AssemblyName", kpiNode, false);
                            string typeName = retrieveSetting("TypeName", kpiNode, false);

                            //if the kpiassembly is missing...
                            if (String.IsNullOrEmpty(assemblyName))
                            {
                                //see if it is a set...
                                if (typeName.ToLower().Equals(KPI_SET_TYPE_NAME.ToLower()))
                                    assemblyName = BRABEFEN_KPI_ASSEMBLY_NAME;
                                else //or not
                                    assemblyName = BRABEFEN_KPI_COMMON_ASSEMBLY_NAME;
                            }
                            kpi = createInstanceOf<IKPI>(assemblyName, typeName);
                            // A new child takes this set's container before its own settings are
                            // imported; for a nested set, that import recurses through this
                            // method.
                            kpi.ContainerId = this.ContainerId;
                            this.Add(kpi);
                        }

                        if (kpi != null)
                        {
                            ((IExportableKPI)kpi).ImportSettings(xmlNS, kpiNode, ImportSettings);
                            WriteVerbose.writeVerbose(Resources.GetString("IMPORT_KPI_COMPLETED_OP", kpi.Name));
                        }

                        alertTriggersPath = "Rep:AlertTriggers";
                        XmlNode childNode = kpiNode.SelectSingleNode(alertTriggersPath, xmlNS);
                        // A child's triggers are stored in this set's collection, keyed to the
                        // child's id after the child's own import.
                        if (childNode != null)
                            this.ImportKPIAlertSettings(xmlNS, childNode, ImportSettings, kpi.Id);
                    }

                    WriteVerbose.writeVerbose(Resources.GetString("IMPORT_KPI_SET_CHILD_KPIS_COMPLETED_OP", Name));

                }
            }
        }

        /// <summary>
        /// Each child node of an AlertTriggers element is one trigger. An existing trigger with the
        /// same Id in this set's collection is updated in place; otherwise one is created from its
        /// TypeName and AssemblyName, bound to KPIId and added. Every trigger must implement
        /// IExportableKPI for the final cast.
        /// </summary>
        private void ImportKPIAlertSettings(System.Xml.XmlNamespaceManager xmlNS, System.Xml.XmlNode Node, Hashtable ImportSettings, Guid KPIId)
        {
            if (Node != null)
            {
                foreach (XmlNode childNode in Node.ChildNodes)
                {
                    Guid id = Guid.Empty;
                    String name = String.Empty;

                    id = this.retrieveSetting<Guid>("Id", childNode, false);
                    name = this.retrieveSetting("Name", childNode, false);

                    IKPIAlertTrigger alertTrigger = null;

                    //check to see if we don't have an id, or if the id doesn't exist
                    if (id != Guid.Empty)
                    {
                        try
                        {
                            alertTrigger = this.KPIAlertTriggers[id];
                        }
                        catch (KeyNotFoundException)
                        {
                        }
                    }

                    if (alertTrigger == null)
                    {
                        //if the old process provided the information, this should never throw an error
                        string assemblyName = retrieveSetting("AssemblyName", childNode, false);
                        string typeName = retrieveSetting("TypeName", childNode, false);
                        alertTrigger = createInstanceOf<IKPIAlertTrigger>(assemblyName, typeName);
                        alertTrigger.KpiId = KPIId;
                        this.KPIAlertTriggers.Add(alertTrigger);
                    }

                    if (alertTrigger != null)
                        ((IExportableKPI)alertTrigger).ImportSettings(xmlNS, childNode, ImportSettings);
                }
            }
        }

        /// <summary>
        /// Loads the assembly by display name and creates the type through its public parameterless
        /// constructor. A type that does not implement T throws InvalidCastException naming the
        /// type.
        /// </summary>
        private static T createInstanceOf<T>(string assemblyName, string typeName)
        {
            Type type = Assembly.Load(assemblyName).GetType(typeName);
            if (type != null && !typeof(T).IsAssignableFrom(type))
                throw new InvalidCastException(typeName);

            return (T)Activator.CreateInstance(type);
        }
        #endregion IExportableKPI Interface Methods

        #region Collection Interface Methods
        /// <summary>
        /// Contains uses the KPI's Equals, so adding the same instance twice keeps one entry.
        /// </summary>
        public void Add(IKPI kpi)
        {
            if (!_kpiList.Contains(kpi))
                _kpiList.Add(kpi);
        }

        public void Remove(IKPI kpi)
        {
            _kpiList.Remove(kpi);
        }

        /// <summary>
        /// Works on a copy of the list so that removing during the loop is allowed. A matching
        /// nested set is not removed but searched recursively: with set S of owner A holding k1 of
        /// owner A and k2 of owner B, removing owner A keeps S and k2 and drops k1.
        /// </summary>
        public void RemoveByOwnerID(string OwnerID)
        {
            foreach (IKPI kpi in new List<IKPI>(_kpiList))
            {
                if (kpi.OwnerId == OwnerID)
                {
                    if (kpi is KPISet)
                        ((KPISet)kpi).RemoveByOwnerID(OwnerID);
                    else
                        this.Remove(kpi);
                }
            }
        }

        /// <summary>
        /// Same rules as RemoveByOwnerID, matching on ContainerId instead.
        /// </summary>
        public void RemoveByContainerID(Guid ContainerID)
        {
            foreach (IKPI kpi in new List<IKPI>(_kpiList))
            {
                if (kpi.ContainerId == ContainerID)
                {
                    if (kpi is KPISet)
                        ((KPISet)kpi).RemoveByContainerID(ContainerID);
                    else
                        this.Remove(kpi);
                }
            }
        }

        public IKPI this[int index]
        {
            get { return _kpiList[index]; }
        }

        /// <summary>
        /// Case-sensitive match on Name returning the first hit, or null when there is none.
        /// </summary>
        public IKPI this[string kpiName]
        {
            get
            {
                foreach (IKPI kpi in _kpiList)
                {
                    if (kpi.Name.Equals(kpiName))
                        return kpi;
                }

                return null;
            }
        }

        /// <summary>
        /// Linear search by Id; returns null rather than throwing when no child matches.
        /// </summary>
        public IKPI this[Guid kpiId]
        {
            get
            {
                foreach (IKPI kpi in _kpiList)
                {
                    if (kpi.Id == kpiId)
                        return kpi;
                }

                return null;
            }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return _kpiList.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Created on first read with the Id, Name, location and expiry current at that moment;
        /// ImportSettings replaces it so that it reflects the imported values.
        /// </summary>
        public KPIResultantSet KPIResults
        {
            get
            {
                if (_KPIResultSet == null)
                {
                    _KPIResultSet = new KPIResultantSet(Id, this.Name, this.EvaluationLocation, this.ResultExpiry);
                }

                return _KPIResultSet;
            }
            set { _KPIResultSet = value; }
        }
    }
}
