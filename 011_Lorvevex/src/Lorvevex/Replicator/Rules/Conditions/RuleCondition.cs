/*
 * Wraps one rule condition: an id, a name and the IRuleCondition object that performs the check.
 * The wrapper moves to and from XML in two ways. ImportSettings rebuilds the inner condition
 * through the rule provider named by the ConditionType setting, while SaveToXML and LoadXML write
 * and read the id and name attributes, and SaveToXML also nests the condition's own XML. ToString
 * and SecondaryDescription pass the wrapper to the inner condition through setContext before
 * delegating to it.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections;
using Lorvevex.Replicator.Utilities;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Rules.Conditions
{
    /// <summary>
    /// a class representing a Rule Condition
    /// </summary>
    [Serializable]
    public class RuleCondition : BaseObject, IEntity
    {      
        #region private members      

        [NonSerialized]
        private string _entityName;
        [NonSerialized]
        private IEntity[] _childContainers;

        /// <summary>
        /// These three fields are serialized with the wrapper, unlike _entityName and
        /// _childContainers.
        /// </summary>
        private string _condtionName = String.Empty;
        private Guid _condtionId = Guid.Empty;
        private IRuleCondition _condtion;

        #endregion

        #region Constructors

        public RuleCondition(Guid CondtionId, string ConditionName, IRuleCondition Condtion)
        {
            _condtionId = CondtionId;
            _condtionName = ConditionName;
            _condtion = Condtion;
        }

        public RuleCondition()
        { }

        #endregion

        #region public properties

        [ExportSettings]
        public string Name
        {
            get { return _condtionName; }
            set
            {
                // After trimming, a name made only of spaces is rejected; a null value fails at
                // Trim with NullReferenceException.
                value = value.Trim();

                if (value == string.Empty)
                    throw new ReplicatorException(ResourceText.GetString("CFGRULE_CONDITION_NAME_NOT_SPECIFIED"));


                _condtionName = value;
            }
        }

        [ExportSettings]
        public Guid Id
        {
            get { return _condtionId; }
            set { _condtionId = value; }
        }

        [ExportSettings]
        public Type ConditionType
        {
            get
            {
                Type type = null;
                if (_condtion != null)
                {
                    type = _condtion.GetType();
                }
                return type;
            }
        }

        [ExportSettings]
        public IRuleCondition Condition
        {
            get
            { return _condtion; }
            set
            { _condtion = value; }
        }

        #endregion

        #region ExportableObjectBase Methods

        /// <summary>
        /// Follows the same steps as RuleAction.ImportSettings. The ConditionType setting selects a
        /// provider on the first publish server of a new Replicator, the provider creates a fresh
        /// IRuleCondition, and the first child node supplies its settings. With no type, no
        /// children or no provider, _condtion is left unchanged.
        /// </summary>
        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            base.ImportSettings(xmlNS, Node, ImportSettings);

            string conditionType = this.retrieveSetting<string>("ConditionType", Node, false);

            if(!String.IsNullOrEmpty(conditionType))
            {
                Replicator r = new Replicator();
                PublishServer ps = r.PublishServers[0];

                RuleProvider ruleProvider = ps.RuleProviders.GetRuleProviderByType(conditionType);
                // grab the actual Rule Condition node in the XML
                if (Node.ChildNodes.Count > 0)
                {
                    XmlNode ruleConditionNode = Node.ChildNodes[0];
                    if (ruleConditionNode != null && ruleProvider != null)
                    {
                        _condtion = ruleProvider.GetIRuleConditionInstance();
                        // A condition that does not derive from ExportableObjectBase is kept
                        // without imported settings.
                        if (_condtion is ExportableObjectBase)
                        {
                            ((ExportableObjectBase)_condtion).ImportSettings(xmlNS, ruleConditionNode, ImportSettings);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Condition must derive from RuleConditionBase for the cast to succeed. The context is set
        /// first so the condition can reach this wrapper while formatting.
        /// </summary>
        public override string ToString()
        {
            ((RuleConditionBase)Condition).setContext(this);
            return Condition.ToString();
        }

        public virtual string[] SecondaryDescription()
        {
            ((RuleConditionBase)Condition).setContext(this);
            return ((RuleConditionBase)Condition).SecondaryDescription();
        }

        #endregion ExportableObjectBase Methods



        #region IEntity Members

        /// <summary>
        /// An alias for Id, so setting either one changes both.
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
        /// Defaults to the runtime class name whenever the stored value is null or empty.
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
        /// The element is named ElementName, or RuleConditionEntity when no name is given. When
        /// there is a condition, its XML is nested as a child with the same element name.
        /// </summary>
        public XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            string newElementName = "RuleConditionEntity";

            if (!String.IsNullOrEmpty(ElementName))
            {
                newElementName = ElementName;
            }

            XmlElement _XmlElement = XmlDoc.CreateElement(newElementName);

            _XmlElement.Attributes.Append(XmlDoc.CreateAttribute("EntityId")).Value = Id.ToString();
            _XmlElement.Attributes.Append(XmlDoc.CreateAttribute("Name")).Value = Name;

            if (this.Condition != null)
            {
                _XmlElement.AppendChild(this.Condition.SaveToXML(XmlDoc, XmlNamespace, newElementName, SchemaVersion, SaveContents));
            }

            return _XmlElement;
        }

        /// <summary>
        /// Restores only EntityId and Name. A missing Name attribute reads as an empty string, and
        /// the Name setter then throws a ReplicatorException.
        /// </summary>
        public void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            EntityId = XMLHelpers.GetAttributeValue<Guid>(Element, "EntityId", true);

            try
            {
                this.Id = EntityId;
            }
            catch { }

            Name = Element.GetAttribute("Name");
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Resets the inner condition's working state; a wrapper with no condition is skipped.
        /// </summary>
        internal void resetState()
        {
            if (this.Condition != null)
                this.Condition.ResetState();
        }
        #endregion
    }
}
