/*
 * Holds the actions attached to a rule and the parts each action is built from. A
 * RuleActionCollection keeps RuleAction wrappers in an ArrayList and fills itself from XML by
 * creating one wrapper for each child node. Each wrapper carries an id, a name and the IRuleAction
 * that does the work, and rebuilds that IRuleAction from XML through the rule provider registered
 * for its type name. RuleActionBase is the shared base for those IRuleAction objects: it gathers
 * target server ids and replication group ids into hashtables, then writes them into an event's
 * SpecificServer string. Before a wrapper's ToString or SecondaryDescription reaches the inner
 * action, it calls setContext on that action so the action can read its parent wrapper.
 */
using System;
using System.Collections;
using System.Text;
using Lorvevex.Replicator.Utilities;
using System.Collections.Generic;
using System.Xml;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;

namespace Lorvevex.Replicator.Rules.Actions
{
    /// <summary>
    /// a class representing a collection of Rule Action
    /// </summary>
    [Serializable]
    [ExportSettings(XMLFriendlyName = "RuleActions")]
    public class RuleActionCollection : BaseCollection
    {
        #region Private Fields

        /// <summary>
        /// Not serialized, so after binary deserialization it is null until the Rule property is
        /// set again.
        /// </summary>
        [NonSerialized]
        private Rule _rule;

        /// <summary>
        /// Only GetEnumerator reads this field; while it is false, each enumeration calls Refresh
        /// before walking the list.
        /// </summary>
        private bool _stateLoaded;

        #endregion

        #region Public Properties

        internal Rule Rule
        {
            get
            { return _rule; }
            set
            { _rule = value; }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// The collection is linked to its rule only when the parent object is a Rule. Any other
        /// parent leaves Rule null, and RuleAction.ParentRule then resolves to null as well.
        /// </summary>
        internal RuleActionCollection(Replicator Replicator, BaseObject ParentObject)
            : base(Replicator, ParentObject)
        {
            if (ParentObject is Rule)
                _rule = (Rule)ParentObject;
        }
        #endregion

        #region Internal Collection Constraits

        /// <summary>
        /// The container is an ArrayList, so insertion order is kept and the collection property
        /// can cast it back.
        /// </summary>
        protected override ICollection createCollectionContainer()
        {
            return new ArrayList();
        }

        protected ArrayList collection
        {
            get { return (ArrayList)collectionContainer; }
        }
        #endregion


        #region internal BaseCollection Members

        internal override void saveState()
        {
            base.saveState();
        }

        /// <summary>
        /// Unlike Add, this skips an action that is already in the list (ArrayList.Contains
        /// compares with Equals) and does not mark the collection dirty.
        /// </summary>
        internal override void addObject(BaseObject Object)
        {
            RuleAction RuleAction = (RuleAction)Object;

            ArrayList Collection = (ArrayList)collectionContainer;

            if (!Collection.Contains(RuleAction))
                Collection.Add(RuleAction);
        }
        #endregion

        #region Collection Interface Constraits

        /// <summary>
        /// The enumerator comes straight from the live ArrayList, so adding or removing actions
        /// while enumerating throws InvalidOperationException.
        /// </summary>
        public override IEnumerator GetEnumerator()
        {
            if (!_stateLoaded)
                Refresh();

            return collection.GetEnumerator();
        }

        /// <summary>
        /// Reads the list directly, without the Refresh step in GetEnumerator; an index outside 0
        /// to Count-1 throws ArgumentOutOfRangeException.
        /// </summary>
        public RuleAction this[int index]
        {
            get
            {
                return (RuleAction)collection[index];
            }
        }

        /// <summary>
        /// Scans the list through GetEnumerator and returns the first action whose Id matches, or
        /// null when none does. Duplicate ids are not rejected, so only the first of them can be
        /// found here.
        /// </summary>
        public RuleAction this[Guid ActionId]
        {
            get
            {             
                RuleAction result = null;

                foreach (RuleAction act in this)
                {
                    if (act.Id == ActionId)
                    {
                        result = act;
                        break;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Same scan by name. The == comparison is case-sensitive, so 'Copy' does not find 'copy',
        /// and the result is null when nothing matches.
        /// </summary>
        public RuleAction this[string ActionName]
        {
            get
            {
                RuleAction result = null;

                foreach (RuleAction act in this)
                {                   
                    if (act.Name == ActionName)
                    {
                        result = act;
                        break;
                    }
                }
                return result;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Marks the collection dirty and appends without a duplicate check, so the same action can
        /// be added twice.
        /// </summary>
        public void Add(RuleAction Action)
        {
            IsDirty = true;
            collection.Add(Action);
        }

        /// <summary>
        /// Empties the target and fills it with the same RuleAction instances, so both collections
        /// then share those objects.
        /// </summary>
        public void CopyTo(RuleActionCollection Actions)
        {
            Actions.Clear();

            foreach (RuleAction act in this)
                Actions.Add(act);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Clears each action's working state (for a RuleActionBase this means its connection and
        /// group tables) and marks the collection dirty.
        /// </summary>
        internal void resetState()
        {
            foreach (RuleAction act in this)
            {
                act.Action.ResetState();
            }
            this.IsDirty = true;
        }
        #endregion


        /// <summary>
        /// Replaces the contents. After the base import the list is cleared, and every child node
        /// of Node, whatever its node type, becomes a new RuleAction imported from that node. A
        /// null Node leaves the collection empty but still dirty.
        /// </summary>
        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            base.ImportSettings(xmlNS, Node, ImportSettings);

            this.Clear();

            if (Node != null)
            {
                foreach (XmlNode actionNode in Node.ChildNodes)
                {
                    RuleAction Action = new RuleAction();
                    Action.ImportSettings(xmlNS, actionNode, ImportSettings);
                    Add(Action);
                }
            }

            this.IsDirty = true;
        }

        /// <summary>
        /// ArrayList.Remove drops only the first matching entry and does nothing when the action is
        /// absent; the collection is marked dirty in either case.
        /// </summary>
        public void RemoveItem(RuleAction RuleAction)
        {
            collection.Remove(RuleAction);
            IsDirty = true;
        }
    }

    /// <summary>
    /// a class representing a Rule Action
    /// </summary>
    [Serializable]
    public class RuleAction : BaseObject, IEntity
    {
        #region private members  

        /// <summary>
        /// These three fields are not serialized; ParentRule fills _parentRule lazily.
        /// </summary>
        [NonSerialized]
        private Rule _parentRule;        
        [NonSerialized]
        private string _entityName;
        [NonSerialized]
        private IEntity[] _childContainers;

        private string _actionName = string.Empty;
        private Guid _actionId = Guid.Empty;
        /// <summary>
        /// The object that does the action's work. It is serialized with the wrapper and rebuilt
        /// from XML by ImportSettings.
        /// </summary>
        private IRuleAction _action;

        #endregion

        #region constructors

        public RuleAction(Guid ActionId, string ActionName, IRuleAction Action)
        {
            _actionId = ActionId;
            _actionName = ActionName;
            _action = Action;
        }

        public RuleAction()
        { }

        #endregion

        #region public properities

        [ExportSettings]
        public string Name
        {
            get { return _actionName; }
            set
            {
                // Because the value is trimmed first, a name made only of spaces counts as empty
                // and is rejected. A null value fails at Trim with NullReferenceException.
                value = value.Trim();

                if (value == string.Empty)
                    throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("CFGRULE_ACTION_NAME_NOT_SPECIFIED"));


                _actionName = value;
            }
        }

        [ExportSettings]
        public Guid Id
        {
            get { return _actionId; }
            set { _actionId = value; }
        }

        [ExportSettings]
        public Type ActionType
        {
            // Null when no action object is attached; otherwise the attached object's runtime
            // type.
            get 
            {
                Type type = null;
                if (_action != null)
                {
                    type = _action.GetType();
                }
                return type;
            }
        }

        [ExportSettings]
        public IRuleAction Action
        {
            get
            { return _action; }
            set
            { _action = value; }
        }

        /// <summary>
        /// Resolved from the owning RuleActionCollection on first use and then cached. It stays
        /// null until setContext has given the wrapper a parent collection whose Rule is set.
        /// </summary>
        public Rule ParentRule
        {
            get
            {
                if (_parentRule == null && parentCollection != null)
                    _parentRule = ((RuleActionCollection)parentCollection).Rule;

                return _parentRule;
            }
        }
        #endregion

        #region ExportableObjectBase Methods

        /// <summary>
        /// Rebuilds the inner action from XML. The ActionType setting names the type, and the rule
        /// provider for that type on the first publish server of a new Replicator creates a fresh
        /// IRuleAction. The first child node holds that action's own settings. If the type is
        /// empty, the node has no children or no provider matches, _action keeps its previous
        /// value.
        /// </summary>
        public override void ImportSettings(System.Xml.XmlNamespaceManager xmlNS, System.Xml.XmlNode Node, System.Collections.Hashtable ImportSettings)
        {
            base.ImportSettings(xmlNS, Node, ImportSettings);

            string actionType = this.retrieveSetting<string>("ActionType", Node, false);
            

            if (!String.IsNullOrEmpty(actionType))
            {
                Replicator r = new Replicator();
                PublishServer ps = r.PublishServers[0];

                RuleProvider ruleProvider = ps.RuleProviders.GetRuleProviderByType(actionType);

                // grab the actual Rule Action node in the XML
                if (Node.ChildNodes.Count > 0)
                {
                    XmlNode ruleConditionNode = Node.ChildNodes[0];
                    if (ruleConditionNode != null && ruleProvider != null)
                    {
                        _action = ruleProvider.GetIRuleActionInstance();
                        // An action that does not derive from ExportableObjectBase is kept as a
                        // freshly created instance without imported settings.
                        if (_action is ExportableObjectBase)
                        {
                            ((ExportableObjectBase)_action).ImportSettings(xmlNS, ruleConditionNode, ImportSettings);
                        }
                    }
                }
            }
        }

        #region Internal Methods
        /// <summary>
        /// Attaches the wrapper to a collection so ParentRule can reach the rule. If the collection
        /// has no Replicator, it is given a new one first.
        /// </summary>
        public void setContext(RuleActionCollection parentCollection)
        {
            if (parentCollection.Replicator == null)
                parentCollection.Replicator = new Replicator();

            this.parentCollection = parentCollection;
        }

        /// <summary>
        /// Action must derive from RuleActionBase for the cast to succeed. setContext runs first
        /// because RuleActionBase.ToString reads ParentRuleAction.
        /// </summary>
        public override string ToString()
        {
            ((RuleActionBase)Action).setContext(this);
            return Action.ToString();
        }

        /// <summary>
        /// Uses the same context step as ToString, then asks the action for its extra description
        /// lines, which are null unless the action overrides SecondaryDescription.
        /// </summary>
        public virtual string[] SecondaryDescription()
        {
            ((RuleActionBase)Action).setContext(this);
            return ((RuleActionBase)Action).SecondaryDescription();
        }


        #endregion

        #endregion

        #region IEntity Members

        /// <summary>
        /// EntityId is another view of Id, so setting either one changes both.
        /// </summary>
        public Guid EntityId
        {
            get
            {
                return this.Id;
            }
            set
            {
                this.Id = value;
            }
        }

        /// <summary>
        /// Falls back to the runtime class name whenever the stored name is null or empty, so
        /// assigning an empty value restores that default.
        /// </summary>
        public string EntityName
        {
            get
            {
                if (String.IsNullOrEmpty(_entityName))
                {
                    this._entityName = this.GetType().Name;
                }

                return _entityName;
            }
            set
            {
                this._entityName = value;
            }
        }

        public LogicalContainerType LogicalContainerType
        {
            get { return LogicalContainerType.None; }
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

        /// <summary>
        /// Always reports no parent, and any value assigned is discarded.
        /// </summary>
        public IEntity ParentEntity
        {
            get
            {
                return null;
            }
            set
            {

            }
        }

        public IEntity[] ChildContainers
        {
            get
            {
                return _childContainers;
            }
            set
            {
                _childContainers = value;
            }
        }

        public string ParentRepositoryId
        {
            get;
            set;
        }

        public string RepositoryId
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string Author
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string Editor
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public DateTime Created
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string Url
        {
            get;
            set;
        }

        public DateTime Modified
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string RootRelativeUrl
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsContainer
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool IsAnchorPoint
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public int UILocale
        {
            get;
            set;
        }


        #endregion

        #region IXmlSerializable Members

        /// <summary>
        /// Writes an element named ElementName, or RuleActionEntity when no name is given, with
        /// EntityId and Name attributes. When there is an action, its XML is appended as a child
        /// and given the same element name.
        /// </summary>
        public XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string newElementName = "RuleActionEntity";

            if (!String.IsNullOrEmpty(ElementName))
            {
                newElementName = ElementName;
            }

            XmlElement _XmlElement = XmlDoc.CreateElement(newElementName);

            _XmlElement.Attributes.Append(XmlDoc.CreateAttribute("EntityId")).Value = Id.ToString();
            _XmlElement.Attributes.Append(XmlDoc.CreateAttribute("Name")).Value = Name;

            if (this.Action != null)
            {
                _XmlElement.AppendChild(this.Action.SaveToXML(XmlDoc, XmlNamespace, newElementName, SchemaVersion, SaveContents));
            }

            return _XmlElement;
        }

        /// <summary>
        /// Only the EntityId and Name attributes are read, and the action object is left as it was.
        /// A missing Name attribute reads as an empty string, which the Name setter rejects with a
        /// ReplicatorException.
        /// </summary>
        public void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            EntityId = Brabefen.Replicator.Entities.XMLHelpers.GetAttributeValue<Guid>(Element, "EntityId", true);

            try
            {
                this.Id = EntityId;
            }
            catch { }

            Name = Element.GetAttribute("Name");
        }

        #endregion
    }

    /// <summary>
    /// Base Class for a Rule Action...all Rule Actions must derive from this
    /// </summary>
    [Serializable]
    public abstract class RuleActionBase : BaseObject, IRuleAction, IEntity
    {
        #region private members
        /// <summary>
        /// The owning RuleAction sets this through setContext before calling ToString or
        /// SecondaryDescription.
        /// </summary>
        [NonSerialized]
        private RuleAction _parentRuleAction;
        [NonSerialized]
        private string _entityName;
        [NonSerialized]
        private IEntity[] _childContainers;


        /// <summary>
        /// Each table stores an id as both key and value. The tables are not serialized, so after
        /// binary deserialization they come back null; the add helpers and the
        /// SpecificConnectionList getter recreate them when needed.
        /// </summary>
        [NonSerialized]
        private Hashtable _connectionList = new Hashtable();
        [NonSerialized]
        private Hashtable _specificConnectionList = new Hashtable();
        [NonSerialized]
        private Hashtable _replicationGroupList = new Hashtable();

        /// <summary>
        /// ',' separates ids within a list and ';' separates the server part from the group part,
        /// as in 's1,s2;g1'.
        /// </summary>
        protected const char CONNECTION_SEPERATOR = ',';
        protected const char CONNECTION_GROUP_SEPERATOR = ';';

        #endregion

        /// <summary>
        /// Does nothing when no IRuleAction is passed. Otherwise it finds the provider registered
        /// for this object's runtime type on the event's publish server and records the status on
        /// the event.
        /// </summary>
        public virtual void AddRuleStatus(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, Rule Rule, IRuleAction IRuleAction, string MarkRuleStatusMessage, RuleAction RuleAction)
        {
            if (IRuleAction != null)
            {
                RuleProvider ruleProvider = SharePointEvent.PublishServer.RuleProviders.GetRuleProviderByType(this.GetType());
                SharePointEvent.AddRuleStatus(Rule, ruleProvider, MarkRuleStatusMessage, RuleAction);
            }
        }

        #region Internal Properities
        public Hashtable ConnectionList
        {
            get { return _connectionList; }
            set { _connectionList = value; }
        }

        /// <summary>
        /// Unlike the other two tables, this getter recreates a null table, so
        /// UpdateConnectionInformation can read Count without a null check.
        /// </summary>
        public Hashtable SpecificConnectionList
        {
            get 
            {
                if (_specificConnectionList == null)
                {
                    _specificConnectionList = new Hashtable();
                }
                return _specificConnectionList; 
            }
            set { _specificConnectionList = value; }
        }

        public Hashtable ReplicationGroupList
        {
            get { return _replicationGroupList; }
            set { _replicationGroupList = value; }
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// Empties the three id tables in place and skips any that are null; ResetState relies on
        /// this.
        /// </summary>
        protected void clearCollections()
        {
            if (_connectionList != null)
            {
                _connectionList.Clear();
            }
            if (_replicationGroupList != null)
            {
                _replicationGroupList.Clear();
            }
            if (_specificConnectionList != null)
            {
                _specificConnectionList.Clear();
            }
        }

        /// <summary>
        /// Looks the server up by its trimmed name and stores its ServerID as a string. An empty
        /// name, a lookup that throws or a null result adds nothing.
        /// </summary>
        protected void AddConnection(PublishServer PublishServer, string ConnectionName)
        {
            if (!string.IsNullOrEmpty(ConnectionName))
            {
                Server replicationServer = null;

                try
                {
                    replicationServer = PublishServer.Servers.GetServerByName(ConnectionName.TrimEnd().TrimStart());
                }
                catch
                {
                    // failed to get server
                }

                if (replicationServer != null)
                {
                    addConnection(replicationServer.ServerID.ToString());
                }
            }
        }

        /// <summary>
        /// Looks the group up by its trimmed name and stores its Id as a string; an empty name adds
        /// nothing.
        /// </summary>
        protected void AddGroup(PublishServer PublishServer, string ReplicationGroupName)
        {
            if (!string.IsNullOrEmpty(ReplicationGroupName))
            {
                ReplicationGroup replicationGroup = PublishServer.ReplicationGroups[ReplicationGroupName.TrimEnd().TrimStart()];
                addGroup(replicationGroup.Id.ToString());
            }
       }


        /// <summary>
        /// Parses a stored selection of the form 'serverIds;groupIds'. For 's1,s2;g1', the server
        /// part 's1,s2' adds s1 and s2 to SpecificConnectionList and 'g1' goes to
        /// ReplicationGroupList; with no ';' the whole string is the server part. Only the first
        /// two ';' segments are used, and ids are not trimmed, so 's1, s2' stores ' s2'.
        /// </summary>
        protected void loadSpecificConnectionsAndGroups(string SpecificServers)
        {
            string serverIds = string.Empty;
            string groupIds = string.Empty;

            if (!String.IsNullOrEmpty(SpecificServers))
            {
                string[] connections = SpecificServers.Split(CONNECTION_GROUP_SEPERATOR);
                if (connections.Length > 1)
                {
                    serverIds = connections[0];
                    groupIds = connections[1];
                }
                else
                {
                    serverIds = SpecificServers;
                }

                string[] serverIdCollection = serverIds.Split(CONNECTION_SEPERATOR);
                if (serverIdCollection.Length > 1)
                {
                    foreach (string id in serverIdCollection)
                    {
                        addSpecificConnection(id);
                    }
                }
                else
                {
                    addSpecificConnection(serverIds);
                }

                // When there is no group part, groupIds is empty, and addGroup ignores the empty
                // id.
                string[] groupIdCollection = groupIds.Split(CONNECTION_SEPERATOR);
                if (groupIdCollection.Length > 1)
                {
                    foreach (string id in groupIdCollection)
                    {
                        addGroup(id);
                    }
                }
                else
                {
                    addGroup(groupIds);
                }
            }
        }

        /// <summary>
        /// Adds the id once, as both key and value. Empty ids are ignored and duplicates are
        /// skipped; addSpecificConnection and addConnection below follow the same rule for their
        /// tables.
        /// </summary>
        private void addGroup(string groupId)
        {
            if (!string.IsNullOrEmpty(groupId))
            {

                if (_replicationGroupList == null)
                {
                    _replicationGroupList = new Hashtable();
                }

                if (!_replicationGroupList.ContainsKey(groupId))
                {
                    _replicationGroupList.Add(groupId, groupId);
                }
            }
        }

        private void addSpecificConnection(string connectionId)
        {
            if (!string.IsNullOrEmpty(connectionId))
            {

                if (_specificConnectionList == null)
                {
                    _specificConnectionList = new Hashtable();
                }

                if (!_specificConnectionList.ContainsKey(connectionId))
                {
                    _specificConnectionList.Add(connectionId, connectionId);
                }
            }
        }

        private void addConnection(string connectionId)
        {
            if (!string.IsNullOrEmpty(connectionId))
            {
                if (_connectionList == null)
                {
                    _connectionList = new Hashtable();
                }

                if (!_connectionList.ContainsKey(connectionId))
                {
                    _connectionList.Add(connectionId, connectionId);
                }
            }
        }

        /// <summary>
        /// Builds the event's SpecificServer string from the collected ids. Each connection id is
        /// appended once, and when SpecificConnectionList is not empty only ids also listed there
        /// are kept; group keys go into a second list. With connections s1 and s2, a specific list
        /// of {s2} and group g1, the result is 's2;g1'. Order follows Hashtable enumeration, and
        /// the event is left untouched when both parts are empty.
        /// </summary>
        protected void UpdateConnectionInformation(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent)
        {
            bool specificConnection = (this.SpecificConnectionList.Count > 0);
            string replicationGroupId = String.Empty;
            string connectionID = String.Empty;

            if (ConnectionList != null && ConnectionList.Count > 0)
            {
                foreach (DictionaryEntry replicationServer in this.ConnectionList)
                {
                    // The trailing separator in idTest makes the StartsWith and Contains tests
                    // match whole ids, so 's1,' is not found inside 's10,'.
                    string idTest = replicationServer.Value.ToString() + CONNECTION_SEPERATOR;
                    if (!connectionID.StartsWith(idTest) && !connectionID.Contains(CONNECTION_SEPERATOR + idTest))
                    {
                        if (!specificConnection || this.SpecificConnectionList.ContainsKey(replicationServer.Value.ToString()))
                        {
                            connectionID += idTest;
                        }
                    }
                }
            }

            if (ReplicationGroupList != null && ReplicationGroupList.Count > 0)
            {
                foreach (DictionaryEntry replicationGroupName in ReplicationGroupList)
                {
                    String tempString = replicationGroupName.Key.ToString() + CONNECTION_SEPERATOR;
                    if (!connectionID.StartsWith(tempString) && !connectionID.Contains(CONNECTION_SEPERATOR + tempString))
                        replicationGroupId += tempString;
                }
            }

            if (!String.IsNullOrEmpty(connectionID) || !String.IsNullOrEmpty(replicationGroupId))
            {
                // Removes the single trailing ',' left by the loops, so 's1,s2,' becomes 's1,s2'.
                if (connectionID.EndsWith(CONNECTION_SEPERATOR.ToString()))
                {
                    connectionID = connectionID.Substring(0, connectionID.Length - 1);
                }

                if (replicationGroupId.EndsWith(CONNECTION_SEPERATOR.ToString()))
                {
                    replicationGroupId = replicationGroupId.Substring(0, replicationGroupId.Length - 1);
                }

                // When only groups were found, the result starts with ';', as in ';g1'.
                SharePointEvent.SpecificServer = connectionID + CONNECTION_GROUP_SEPERATOR + replicationGroupId;
            }
        }
        #endregion

        #region protected properties

        protected RuleAction ParentRuleAction
        {
            get { return _parentRuleAction; }
        }

        #endregion

        /// <summary>
        /// A null argument is ignored and the previous parent is kept.
        /// </summary>
        public void setContext(RuleAction parentRuleAction)
        {
            if (parentRuleAction != null)
            {
                this._parentRuleAction = parentRuleAction;
            }
        }

        #region Abstract Virtual Methods

        /// <summary>
        /// Needs ParentRuleAction, set by setContext, with an attached action. 'RuleAction' is
        /// removed from the runtime class name, so 'CopyRuleAction' gives 'Copy', and the result is
        /// then padded.
        /// </summary>
        public override string ToString()
        {    
            return getFormattedActionType(ParentRuleAction.ActionType.Name.Replace("RuleAction", ""));
        }

        public virtual string[] SecondaryDescription()
        {
           return null;
        }

        /// <summary>
        /// Pads names shorter than 30 characters. Names under 22 characters are padded to 45 (30 *
        /// 1.5), names of 22 to 29 characters are padded to 30, and longer names are returned
        /// unchanged. For example, 'Copy' (4 characters) becomes 45 characters wide.
        /// </summary>
        protected string getFormattedActionType(string actionType)
        {
            String result = actionType;
            if (actionType.Length < 30)
            {
                int padWidth = 30;
                if ((30 - actionType.Length) > 8)
                {
                    padWidth = (int)(padWidth * 1.5);
                }
                result = result.PadRight(padWidth);
            }
            return result;
        }

        /// <summary>
        /// Derived actions override this to do their work; the base version throws.
        /// </summary>
        public virtual void Execute(PublishServer PublishServer, ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem, Rule Rule, RuleAction RuleAction, Lorvevex.Replicator.SharePointEvents.Event SharePointEvent)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Clears the collected ids so the next run starts from empty tables.
        /// </summary>
        public virtual void ResetState()
        {
            clearCollections();
        }
        #endregion

        #region IEntity Members

        public Guid EntityId
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string EntityName
        {
            get
            {
                if (String.IsNullOrEmpty(_entityName))
                {
                    this._entityName = this.GetType().Name;
                }

                return _entityName;
            }
            set
            {
                this._entityName = value;
            }
        }

        public string Url
        {
            get;
            set;
        }

        public LogicalContainerType LogicalContainerType
        {
            get { return LogicalContainerType.None; }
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

        public IEntity ParentEntity
        {
            get
            {
                return null;
            }
            set
            {

            }
        }

        public IEntity[] ChildContainers
        {
            get
            {
                return _childContainers;
            }
            set
            {
                _childContainers = value;
            }
        }

        public string ParentRepositoryId
        {
            get;
            set;
        }

        public string RepositoryId
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string Author
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string Editor
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public DateTime Created
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public DateTime Modified
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string RootRelativeUrl
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsContainer
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool IsAnchorPoint
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public int UILocale
        {
            get;
            set;
        }


        /// <summary>
        /// Ignores its arguments and returns ExportSettings for this object; RuleAction.SaveToXML
        /// appends the result as a child element.
        /// </summary>
        public virtual XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            return this.ExportSettings(XmlDoc, null);
        }

        public virtual void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {

        }
        #endregion
    }
}
