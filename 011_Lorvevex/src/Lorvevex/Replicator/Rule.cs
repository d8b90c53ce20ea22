/*
 * Defines Rule, a data-row-backed replication rule that owns a set of conditions and actions and
 * decides how a captured SharePoint event is handled. Plain settings live in data-bound fields,
 * while the condition and action collections are binary-serialized into two byte arrays and loaded
 * from the configuration database only on first access. Saving follows a fixed order: saveState
 * reloads any stored collections, keeps ones assigned in memory, serializes both and then hands
 * off to the base class. At run time TestRule evaluates the conditions against the event's source
 * objects, and ExecuteRuleActions runs the actions in order until a stop-processing action is
 * reached.
 */
namespace Lorvevex.Replicator
{
    using Brabefen;
    using Microsoft.SharePoint;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Xml;
    using Lorvevex.Replicator;
    using Lorvevex.Replicator.BusinessEntities;
    using Lorvevex.Replicator.Data;
    using Lorvevex.Replicator.ReplicationMaps;
    using Lorvevex.Replicator.Rules;
    using Lorvevex.Replicator.Rules.Actions;
    using Lorvevex.Replicator.Rules.Conditions;
    using Lorvevex.Replicator.SharePointEvents;
    using Lorvevex.Replicator.Utilities;
    using Brabefen.Replicator;
    using Brabefen.Entities;
    using Brabefen.Replicator.Entities;
    using System.Linq;

    /// <summary>
    /// Each field marked DataBoundAttribute holds one rule setting, while the NonSerialized fields
    /// are caches or links rebuilt at run time.
    /// </summary>
    [Serializable, DataBoundAttribute]
    public class Rule : DatabaseBaseObject, IEntity
    {
        [DataBoundAttribute]
        private Guid _localFamilyId = Guid.Empty;

        [DataBoundAttribute]
        private Guid _ownerID;

        /// <summary>
        /// Not serialized; the link to the owning map is restored through the RuleOwner setter,
        /// which also copies the map's ID into _ownerID.
        /// </summary>
        [NonSerialized]
        private ReplicationMap _ruleOwner;

        [DataBoundAttribute]
        private Guid _ruleID;

        [DataBoundAttribute]
        private string _name;

        [DataBoundAttribute]
        private string _description;

        [DataBoundAttribute]
        private ItemType _itemType;

        [DataBoundAttribute]
        private Guid _virtualServerId;

        [DataBoundAttribute]
        private ProcessLocation _processLocation;

        [DataBoundAttribute]
        private bool _enabled;

        [DataBoundAttribute]
        private ServerFilterType _serverFilter;

        [DataBoundAttribute]
        private RuleScope _scope;

        [DataBoundAttribute]
        private RuleMode _mode;

        [DataBoundAttribute]
        private string _selectedServers;

        [DataBoundAttribute]
        private int _ruleOrder;

        /// <summary>
        /// Cache of the parsed server list, built from _selectedServers on the first read of
        /// SelectedServers and replaced whenever that property is set.
        /// </summary>
        [NonSerialized]
        private List<Server> _selectedServersList;

        [DataBoundAttribute]
        private bool _checkPreviousVersion;

        [DataBoundAttribute]
        private RuleActions _action;

        /// <summary>
        /// The two collections below are not data-bound; they reach storage only as the byte arrays
        /// _conditionState and _actionState.
        /// </summary>
        private RuleConditionCollection _conditions;
        /// <summary>
        /// Set once both collections have been read from the database, so
        /// loadConditionAndActionState queries the database at most once for each instance.
        /// </summary>
        private bool _conditonsAndActionsLoaded;
        private RuleActionCollection _actions;

        /// <summary>
        /// BinaryFormatter output of the Conditions and Actions collections, written by
        /// SerializeConditionState and SerializeActionState and read back by the matching
        /// Deserialize methods.
        /// </summary>
        [DataBoundAttribute]
        private byte[] _conditionState;

        [DataBoundAttribute]
        private byte[] _actionState;

        [NonSerialized]
        private IEntity[] _childContainers;

        /// <summary>
        /// Defaults to true, so Update reorders the sibling rules unless a caller turns this off
        /// first.
        /// </summary>
        private bool _reorderRules = true;

        /// <summary>
        /// Binds the rule to a data row in its parent collection; bNewDSRow marks a row that is not
        /// yet stored, which controls whether Conditions and Actions start empty or are loaded.
        /// </summary>
        public Rule(BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
        : base(ParentCollection, Row, bNewDSRow)
        {
        }


        /// <summary>
        /// Typed view of the base row, used by HandlerRowErrors to read the row error text.
        /// </summary>
        new internal BusinessEntities.RulesDS.RulesRow Row
        {
            get
            {
                return (BusinessEntities.RulesDS.RulesRow)base.row;
            }
        }

        /// <summary>
        /// The parent collection cast to RuleCollection; saveState and postUpdate reach the owning
        /// map through its RuleOwner.
        /// </summary>
        new public RuleCollection Rules
        {
            get
            {
                return (RuleCollection)base.parentCollection;
            }
        }

        internal Guid LocalFamilyId
        {
            get
            {
                return _localFamilyId;
            }
            set
            {
                _localFamilyId = value;
            }
        }

        internal Guid OwnerID
        {
            get
            {
                return _ownerID;
            }
            set
            {
                _ownerID = value;
            }
        }

        public ReplicationMap RuleOwner
        {
            get { return _ruleOwner; }
            // Both fields are written together so the stored owner ID always matches the map
            // assigned here.
            internal set
            {
                _ruleOwner = value;
                _ownerID = value.ID;
            }
        }

        [ExportSettingsAttribute()]
        public Guid RuleID
        {
            get { return _ruleID; }
            internal set { _ruleID = value; }
        }


        [ExportSettingsAttribute()]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }


        [ExportSettingsAttribute()]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }


        public ItemType RuleItemType
        {
            get { return _itemType; }
            set { _itemType = value; }
        }

        internal Guid VirtualServerId
        {
            get { return _virtualServerId; }
            set { _virtualServerId = value; }
        }

        /// <summary>
        /// Resolves the publish server that matches _virtualServerId through the Replicator's
        /// PublishServers list; loadConditionAndActionState uses it for the database and the server
        /// ID.
        /// </summary>
        public PublishServer PublishServer
        {
            get
            {
                // Reading Replicator is only a probe: when it throws NullReferenceException, a new
                // Replicator is created before the lookup.
                try
                {
                    if (Replicator == null) { }
                }
                catch (NullReferenceException) //When coming from a SharePointProvider Replicator is null and then when evaluated in this try, the null value was not captured. Further SharePoint object calls prevented the normal System.NullReferenceException from bubbling to here
                {
                    Replicator = new Replicator();
                }

                return this.Replicator.PublishServers.GetPublishServerByID(_virtualServerId);
            }
        }




        [ExportSettingsAttribute()]
        public ProcessLocation RuleProcessLocation
        {
            get { return _processLocation; }
            set { _processLocation = value; }
        }

        [ExportSettingsAttribute()]
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public ServerFilterType ServerFilter
        {
            get { return _serverFilter; }
            set { _serverFilter = value; }
        }

        [ExportSettingsAttribute()]
        public RuleScope Scope
        {
            get { return _scope; }
            set { _scope = value; }
        }

        [ExportSettingsAttribute()]
        public RuleMode Mode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        internal string selectedServersString
        {
            get { return _selectedServers; }
            set { _selectedServers = value; }
        }

        [ExportSettingsAttribute()]
        public int RuleOrder
        {
            get { return _ruleOrder; }
            set { _ruleOrder = value; }
        }

        /// <summary>
        /// Maps the stored server string to Server objects and back; the getter returns null, not
        /// an empty array, when no entry resolves.
        /// </summary>
        public Server[] SelectedServers
        {


            get
            {
                if (_selectedServersList == null)
                {
                    _selectedServersList = new List<Server>();
                    // Example: "2;4;" splits into "2", "4" and "", and the empty token fails
                    // conversion inside the try, so it is skipped.
                    string[] sl = _selectedServers.Split(new char[] { ';' });
                    foreach (string s in sl)
                    {
                        // Each token is used as an index into the owning map's publish server's
                        // Servers; a token that fails to convert or to resolve is dropped
                        // silently.
                        try
                        {
                            int i = Convert.ToInt32(s);
                            _selectedServersList.Add(this.Rules.RuleOwner.PublishServer.Servers[i]);
                        }
                        catch { }
                    }
                }
                // An empty list becomes null, which callers such as TestRule test for before
                // iterating.
                Server[] retServers = null;
                if (_selectedServersList.Count > 0)
                    retServers = _selectedServersList.ToArray();
                return retServers;
            }


            // Rebuilds both the cache and the string from the given servers, so they stay in step
            // without a later parse.
            set
            {
                _selectedServersList = new List<Server>();
                _selectedServers = string.Empty;
                foreach (Server s in value)
                {
                    _selectedServersList.Add(s);
                    // Each ServerID is followed by ';', so two servers with IDs 2 and 4 give
                    // "2;4;".
                    _selectedServers = _selectedServers + s.ServerID.ToString() + ";";
                }
            }
        }

        public bool CheckPreviousVersion
        {
            get { return _checkPreviousVersion; }
            set { _checkPreviousVersion = value; }
        }

        public RuleActions Action
        {
            get { return _action; }
            set
            {
                _action = value;
            }
        }

        /// <summary>
        /// Lazily creates or loads the conditions: a new row gets an empty collection, and a stored
        /// row loads both conditions and actions from the database at once.
        /// </summary>
        [ExportSettingsAttribute(ObjectType = ExportSettingsAttribute.ExportableObjectType.Collection)]
        public RuleConditionCollection Conditions
        {
            get
            {
                if (_conditions == null)
                {
                    // A new row has nothing stored yet, so it gets an empty collection instead of
                    // a database query.
                    if (IsNewRow)
                    {
                        _conditions = new RuleConditionCollection(Replicator, this);
                    }
                    else
                    {
                        loadConditionAndActionState();
                    }
                }
                return _conditions;
            }
            set { _conditions = value; }
        }

        /// <summary>
        /// Fetches both serialized byte arrays for this rule and publish server in a single call,
        /// then rebuilds _conditions and _actions from them.
        /// </summary>
        private void loadConditionAndActionState()
        {
            if (!_conditonsAndActionsLoaded)
            {
                RulesDAL rulesDal = new RulesDAL(Replicator, PublishServer.ReplicatorConfigDatabase);
                using (rulesDal)
                {
                    // The out parameters overwrite _conditionState and _actionState before
                    // deserialization, so whatever the database holds replaces any bytes already
                    // on the instance.
                    rulesDal.GetRuleConditionsAndActions(PublishServer.ID, this.RuleID, out _conditionState, out _actionState);
                    DeserializeConditionState();
                    DeserializeActionState();
                }
                // Set only after both collections are rebuilt; if the database call throws, the
                // flag stays false and the next access tries again.
                _conditonsAndActionsLoaded = true;
            }
        }

        [ExportSettingsAttribute(ObjectType = ExportSettingsAttribute.ExportableObjectType.Collection)]
        public RuleActionCollection Actions
        {
            get
            {
                if (_actions == null)
                {
                    if (IsNewRow)
                    {
                        _actions = new RuleActionCollection(Replicator, this);
                    }
                    else
                    {
                        loadConditionAndActionState();
                    }
                }
                return _actions;
            }
            set { _actions = value; }
        }

        public bool ReorderRules
        {
            get { return _reorderRules; }
            set { _reorderRules = value; }
        }

        /// <summary>
        /// Marks the owning map dirty, saves through the base class and then, unless ReorderRules
        /// is false, has the parent collection reorder its rules around this one.
        /// </summary>
        public override void Update()
        {
            // Any failure here, such as a parent object that is not a ReplicationMap, is ignored
            // so the save itself still runs.
            try
            {
                ReplicationMap map = (ReplicationMap)parentCollection._ParentObject;
                map.MarkDirty();
            }
            catch { }
            base.Update();
            if (ReorderRules)
            {
                Rules.ReorderRules(this);
            }
        }

        /// <summary>
        /// Turns the in-memory collections into the byte arrays that are persisted before the base
        /// class saves the data-bound fields.
        /// </summary>
        internal override void saveState(bool UpdateChildren)
        {
            _ownerID = Rules.RuleOwner.ID;
            // Keeps references to collections assigned by callers, because the load below replaces
            // _conditions and _actions with the stored versions.
            RuleConditionCollection assignedConditions = _conditions;
            RuleActionCollection assignedActions = _actions;
            // Loads the stored state so that a collection never accessed in memory is written back
            // as stored rather than as null; after a first load the call does nothing.
            loadConditionAndActionState();
            if (assignedConditions != null) _conditions = assignedConditions;
            if (assignedActions != null) _actions = assignedActions;
            // Must run before base.saveState so the updated byte arrays are the ones written to
            // the row.
            SerializeConditionState();
            SerializeActionState();
            base.saveState(UpdateChildren);
        }

        /// <summary>
        /// After the base post-update, a dirty rule also marks its owning map dirty.
        /// </summary>
        internal override void postUpdate(bool UpdateChildren)
        {
            base.postUpdate(UpdateChildren);
            if (base.IsDirty)
            {
                Rules.RuleOwner.MarkDirty();
            }
        }

        /// <summary>
        /// Runs the base handling first, then throws ReplicatorException with the row's error text
        /// when the row has errors and the caller asked for exceptions.
        /// </summary>
        internal override void HandlerRowErrors(bool ThrowExceptionOnError)
        {
            base.HandlerRowErrors(ThrowExceptionOnError);
            if (Row.HasErrors & ThrowExceptionOnError)
            {

                throw new Brabefen.Replicator.ReplicatorException
                    (Row.RowError);
            }
        }

        internal override void deleteInternal()
        {
            base.deleteInternal();
        }


        internal byte[] conditionState { set { _conditionState = value; } get { return _conditionState; } }

        internal byte[] actionState { set { _actionState = value; } get { return _actionState; } }

        /// <summary>
        /// Writes _conditions to a memory stream with BinaryFormatter and copies the whole stream
        /// into _conditionState; Convert.ToInt32 throws OverflowException if the stream is longer
        /// than int.MaxValue bytes.
        /// </summary>
        private void SerializeConditionState()
        {
            IFormatter binFormatter = new BinaryFormatter();
            using (MemoryStream memSteam = new MemoryStream())
            {
                binFormatter.Serialize(memSteam, _conditions);
                // The stream length sets the array size, and seeking back to 0 is required because
                // Serialize leaves the position at the end.
                int cnt = Convert.ToInt32(memSteam.Length);
                byte[] objectBytes = new byte[cnt];
                memSteam.Seek(0, SeekOrigin.Begin);
                int bytesRead = memSteam.Read(objectBytes, 0, cnt);
                _conditionState = objectBytes;
            }
        }

        private void SerializeActionState()
        {
            IFormatter binFormatter = new BinaryFormatter();
            using (MemoryStream memSteam = new MemoryStream())
            {
                binFormatter.Serialize(memSteam, _actions);
                int cnt = Convert.ToInt32(memSteam.Length);
                byte[] objectBytes = new byte[cnt];
                memSteam.Seek(0, SeekOrigin.Begin);
                int bytesRead = memSteam.Read(objectBytes, 0, cnt);
                _actionState = objectBytes;
            }
        }

        /// <summary>
        /// Rebuilds _conditions from _conditionState and points it back at this rule; any failure
        /// keeps the current collection or, when there is none, creates an empty one.
        /// </summary>
        internal void DeserializeConditionState()
        {
            try
            {
                IFormatter binFormatter = new BinaryFormatter();
                //MUST SET THIS BINDER TO USE CUSTOM SERIALIZATION BINDER - OTHERWISE IT WILL USE FULLY QUALIFIED ASSEMBLY NAME(AND LOCATION) TO RECREATE OBJECT - THIS WILL FAIL IN BOTH INSTANCES BELOW  LOCAL ASSEMBLY LOAD AND VIA SHAREPOINT DUE TO DIRECTORY SETUP IN SHAREPOINT - BRABEFEN DOES SIGN ASSEMBLY SO LOADING FROM GAC IS NOT A VIABLE SOLUTION
                binFormatter.Binder = new RuleSerializationBinder();

                // Fails inside the try when _conditionState is null or holds bytes the binder
                // cannot map, which leads to the fallback below.
                using (MemoryStream memStream = new MemoryStream(_conditionState))
                {
                    _conditions = (RuleConditionCollection)binFormatter.Deserialize(memStream);
                    // Reattaches this rule as the owner of the deserialized collection.
                    _conditions.Rule = this;
                }
            }
            catch
            {
                //If running 4.6 and 7.5 exists in the database, this will, in fact, be null
                if (_conditions == null)
                {
                    _conditions = new RuleConditionCollection(Replicator, this);
                }
            }
        }

        /// <summary>
        /// Same steps as DeserializeConditionState, applied to _actionState and _actions.
        /// </summary>
        internal void DeserializeActionState()
        {
            try
            {
                IFormatter binFormatter = new BinaryFormatter();
                //MUST SET THIS BINDER TO USE CUSTOM SERIALIZATION BINDER - OTHERWISE IT WILL USE FULLY QUALIFIED ASSEMBLY NAME(AND LOCATION) TO RECREATE OBJECT - THIS WILL FAIL IN BOTH INSTANCES BELOW  LOCAL ASSEMBLY LOAD AND VIA SHAREPOINT DUE TO DIRECTORY SETUP IN SHAREPOINT - BRABEFEN DOES SIGN ASSEMBLY SO LOADING FROM GAC IS NOT A VIABLE SOLUTION
                binFormatter.Binder = new RuleSerializationBinder();

                using (MemoryStream memStream = new MemoryStream(_actionState))
                {
                    _actions = (RuleActionCollection)binFormatter.Deserialize(memStream);
                    _actions.Rule = this;
                }
            }
            catch
            {
                //If running 4.6 and 7.5 exists in the database, this will, in fact, be null
                if (_actions == null)
                {
                    _actions = new RuleActionCollection(Replicator, this);
                }
            }
        }

        /// <summary>
        /// Forwards resetState to both collections; reading Conditions and Actions here may trigger
        /// the lazy load first.
        /// </summary>
        internal void resetState()
        {
            Conditions.resetState();
            Actions.resetState();
        }

        #region Rule Processing

        /// <summary>
        /// Returns whether the event satisfies this rule's conditions; with no conditions the
        /// result is false.
        /// </summary>
        public bool TestRule(Event SharePointEvent, bool CheckPreviousVersion)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("Rules", "Start - Rule::TestRule"); }
            bool match = false;
            //Determine if the Source Container is ALL
            if (ServerFilter != ServerFilterType.All)
            {
                //Determine if the Source Container is is a SELECTED Server
                bool containerFound = false;
                if (SelectedServers != null)
                {
                    foreach (Server s in SelectedServers)
                    {
                    }
                }
                //If the container is not selected, then exit
                if (!containerFound) return false;
            }

            // Source objects stay null unless the rule processes outbound events; for Inbound and
            // Both the conditions receive nulls.
            PublishServer capturedServerPublish = null;
            Site sourceSite = null;
            Web sourceWeb = null;
            ReplicatorListEntity sourceList = null;
            ReplicatorListItemEntity sourceListItem = null;

            capturedServerPublish = SharePointEvent.PublishServer;

            // Each source is read in its own try, so one that cannot be resolved stays null
            // without blocking the others.
            if (RuleProcessLocation == ProcessLocation.Outbound)
            {
                try
                {
                    sourceSite = SharePointEvent.SourceSite;
                }
                catch
                { }

            
                try
                {
                    sourceWeb = SharePointEvent.SourceWeb;
                }
                catch
                { }

                try
                {
                    sourceList = SharePointEvent.SourceList;
                }
                catch
                { }

                try
                {
                    if (SharePointEvent is ListItemEvent)
                    {
                        ListItemEvent ListItemEv = (ListItemEvent)SharePointEvent;
                        sourceListItem = ListItemEv.SourceListItemVersion;
                    }
                }
                catch
                { }
            }

            // The type of the first condition picks the evaluation style for the whole list.
            bool useOldConditionTest = true;

            // Conditions may load from the database here on first access.
            if (Conditions != null && Conditions.Count > 0)
            {
                // IRuleCondition entries are combined as any-match: the loop stops at the first
                // true result. Example: results false, true, false stop at the second and return
                // true.
                if (Conditions[0] is IRuleCondition)
                {
                    foreach (IRuleCondition testCondition in Conditions)
                    {
                        try
                        {
                            // Cleared inside the loop, so once the newer path has run at least
                            // once the older loop below is skipped.
                            useOldConditionTest = false;

                            match = testCondition.Process(capturedServerPublish, (ReplicatorSiteEntity)sourceSite, (ReplicatorWebEntity)sourceWeb, sourceList, sourceListItem, this, SharePointEvent);
                            // A condition that throws leaves match at the previous result and the
                            // loop goes on to the next condition.
                            if (match)
                            {
                                break;
                            }
                        }
                        catch
                        { }
                    }
                }
                // RuleCondition entries are combined as all-match: the loop stops at the first
                // false. Example: results true, false, true stop at the second and return false.
                if (useOldConditionTest)
                {
                    foreach (RuleCondition ruleCondition in Conditions)
                    {
                        try
                        {
                            if (ruleCondition != null)
                            {
                                if (GeneralSettings.TraceInfo)
                                {
                                    GeneralSettings.TraceExecution("Rules", "RuleConditionListMatch::TestRule", "ruleCondition.Name=" + ruleCondition.Name, string.Empty, string.Empty);
                                    GeneralSettings.TraceExecution("Rules", "RuleConditionListMatch::TestRule", "ruleCondition.ConditionType.Type=" + ruleCondition.ConditionType.ToString(), string.Empty, string.Empty);
                                }
                                // A null entry or a thrown exception leaves match unchanged, so
                                // only evaluated conditions decide the result.
                                match = ruleCondition.Condition.Process(capturedServerPublish, (ReplicatorSiteEntity)sourceSite, (ReplicatorWebEntity)sourceWeb, sourceList, sourceListItem, this, SharePointEvent);
                            }

                            if (!match)
                            {
                                break;
                            }
                        }
                        catch
                        { }
                    }
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Rules", "End - Rule::TestRule", "match=" + match.ToString(), string.Empty, string.Empty);
                GeneralSettings.TraceExecution("Rules", "End - Rule::TestRule");
            }
            return match;
        }

        /// <summary>
        /// Runs the actions in list order and returns true when a RuleActionStopRuleProcessing
        /// action is reached; exceptions thrown by an action are not caught here.
        /// </summary>
        internal bool ExecuteRuleActions(PublishServer PublishServer, ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem, Event SharePointEvent)
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("Rules", "Start - Rule::ExecuteRuleActions"); }

            bool stopRuleProcessing = false;

            for (int actionIndex = 0; actionIndex < Actions.Count; actionIndex++)
            {
                IRuleAction action = null;
                // Entries whose Action is null are skipped without being traced.
                action = Actions[actionIndex].Action;
                if (action != null)
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("Rules", "Rule::ExecuteRuleActions", "Action.Name=" + Actions[actionIndex].Name, string.Empty, string.Empty);
                        GeneralSettings.TraceExecution("Rules", "Rule::ExecuteRuleActions", "Action.Type=" + Actions[actionIndex].ActionType.ToString(), string.Empty, string.Empty);
                    }
                    // The stop action is not executed; it ends the loop, so every action after it
                    // is skipped.
                    if (action is RuleActionStopRuleProcessing)
                    {
                        stopRuleProcessing = true;
                        break;
                    }

                    action.Execute(PublishServer, Site, Web, List, ListItem, this, Actions[actionIndex], SharePointEvent);
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Rules", "Rule::ExecuteRuleActions", "stopRuleProcessing=" + stopRuleProcessing.ToString(), string.Empty, string.Empty);
                GeneralSettings.TraceExecution("Rules", "End - Rule::ExecuteRuleActions");
            }
            // Example: actions A, Stop, B run only A and return true.
            return stopRuleProcessing;
        }


        #endregion

        #region Import and Export

        /// <summary>
        /// Imports the base settings first, then the RuleConditions and RuleActions child elements
        /// when they are present; both imports go through the lazy Conditions and Actions getters.
        /// </summary>
        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode ruleNode, Hashtable ImportSettings)
        {
            base.ImportSettings(xmlNS, ruleNode, ImportSettings);

            if (ruleNode["RuleConditions"] != null)
            {
                Conditions.ImportSettings(xmlNS, ruleNode["RuleConditions"], ImportSettings);
            }

            if (ruleNode["RuleActions"] != null)
            {
                Actions.ImportSettings(xmlNS, ruleNode["RuleActions"], ImportSettings);
            }


        }
        #endregion

        #region IRule Members

        #region IEntity
        /// <summary>
        /// The entity ID is always RuleID; setting it throws ArgumentException.
        /// </summary>
        public Guid EntityId
        {
            get { return RuleID; }
            set { throw new ArgumentException(); }
        }

        public string EntityName
        {
            get { return Name; }
            set { Name = value; }
        }

        public string Url
        {
            get; set;
        }

        public LogicalContainerType LogicalContainerType
        {
            get { return LogicalContainerType.Rule; }
        }

        public EntityFillLevel FillLevel
        {
            get;
            set;
        }

        public Enum ContentFillLevel
        {
            get;
            set;
        }

        public string PlatformRelativePath
        {
            get;
            set;
        }

        /// <summary>
        /// A rule reports no parent entity, and assignments are ignored.
        /// </summary>
        public IEntity ParentEntity
        {
            get { return null; }
            set { }
        }

        public IEntity[] ChildContainers
        {
            get { return _childContainers; }
            set { _childContainers = value; }
        }

        public string ParentRepositoryId
        {
            get;
            set;
        }

        /// <summary>
        /// The IEntity members from here to IsAnchorPoint throw NotSupportedException on every get
        /// and set.
        /// </summary>
        public string RepositoryId
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public string Author
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public string Editor
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public DateTime Created
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public DateTime Modified
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public string RootRelativeUrl
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public bool IsContainer
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsAnchorPoint
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public int UILocale { get; set; }

        #endregion

        /// <summary>
        /// Only XmlDoc is used; the element name, namespace, schema version and contents flag are
        /// ignored.
        /// </summary>
        public XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            return ExportSettings(XmlDoc, null);
        }

        /// <summary>
        /// Calls ImportSettings with a null namespace manager and null import settings, so the
        /// given element is read with those defaults.
        /// </summary>
        public void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            ImportSettings(null, Element, null);
        }
        #endregion
        #region Public Enumerations
        /// <summary>
        /// Kind of item a rule targets, from All (0) down to a single list item.
        /// </summary>
        public enum ItemType
        {
            All = 0,
            VirtualServer,
            SiteCollection,
            Site,
            List,
            ListItem
        }

        /// <summary>
        /// Which direction of events a rule processes; only Outbound makes TestRule collect source
        /// objects.
        /// </summary>
        public enum ProcessLocation
        {
            Outbound = 0,
            Inbound,
            Both,
        }

        /// <summary>
        /// Rule mode values, with Both as the zero default.
        /// </summary>
        public enum RuleMode
        {
            Both = 0,
            Capture,
            Queue
        }

        /// <summary>
        /// Scope of a rule, Global (0) or Local.
        /// </summary>
        public enum RuleScope
        {
            Global = 0,
            Local
        }

        /// <summary>
        /// Rule type filter values, where Any is -1 so it sits apart from the real types.
        /// </summary>
        public enum RuleType
        {
            Any = -1,
            System = 0,
            Map
        }

        /// <summary>
        /// All (0) skips the server check in TestRule; Selected makes it consult SelectedServers.
        /// </summary>
        public enum ServerFilterType
        {
            All = 0,
            Selected,
        }
        #endregion
    }
}
