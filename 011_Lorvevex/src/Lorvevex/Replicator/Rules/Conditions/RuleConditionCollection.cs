/*
 * Keeps a rule's conditions in an ArrayList, in insertion order, and rebuilds them from XML with
 * one RuleCondition for each child node. Lookups by Guid or name scan the list in order and return
 * the first match or null. Add, RemoveCondition, ImportSettings and resetState all mark the
 * collection dirty.
 */
using System;
using System.Collections;
using Lorvevex.Replicator.Utilities;
using System.Security.Cryptography;
using System.Xml;
using Brabefen.Replicator;


namespace Lorvevex.Replicator.Rules.Conditions
{
    /// <summary>
    /// A collection of Rule Conditions
    /// </summary>
    [Serializable]
    [ExportSettings(XMLFriendlyName = "RuleConditions")]
    public class RuleConditionCollection : BaseCollection
    {
        #region Private Fields

        [NonSerialized]
        private Rule _rule;

        /// <summary>
        /// Only GetEnumerator reads this field; while it is false, every enumeration, including the
        /// Guid and name lookups, calls Refresh first.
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
        /// Rule is set only when the parent object is a Rule; any other parent leaves it null.
        /// </summary>
        internal RuleConditionCollection(Replicator Replicator, BaseObject ParentObject)
            : base(Replicator, ParentObject)
        {
            if (ParentObject is Rule)
                _rule = (Rule)ParentObject;
        }        
        #endregion

        #region Internal Collection Constraits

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
        /// Skips a condition that is already in the list and, unlike Add, leaves IsDirty unchanged.
        /// </summary>
        internal override void addObject(BaseObject Object)
        {
            RuleCondition RuleCondition = (RuleCondition)Object;

            ArrayList Collection = (ArrayList)collectionContainer;

            if (!Collection.Contains(RuleCondition))
                Collection.Add(RuleCondition);
        }
        #endregion

        #region Collection Interface Constraits

        public override IEnumerator GetEnumerator()
        {
            if (!_stateLoaded)
                Refresh();

            return collection.GetEnumerator();
        }

        /// <summary>
        /// Reads the list directly without Refresh; an index outside 0 to Count-1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public RuleCondition this[int index]
        {
            get
            {
                return (RuleCondition)collection[index];
            }
        }

        public RuleCondition this[Guid ConditionId]
        {
            get
            {
                RuleCondition result = null;

                foreach (RuleCondition cdn in this)
                {
                    if (cdn.Id == ConditionId)
                    {
                        result = cdn;
                        break;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Matches Name case-sensitively and returns null when nothing matches.
        /// </summary>
        public RuleCondition this[string ConditionName]
        {
            get
            {
                RuleCondition result = null;

                foreach (RuleCondition cdn in this)
                {
                    if (cdn.Name == ConditionName)
                    {
                        result = cdn;
                        break;
                    }
                }
                return result;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Appends without a duplicate check, so the same condition can be added twice.
        /// </summary>
        public void Add(RuleCondition Condition)
        {
            collection.Add(Condition);
            IsDirty = true;
        }

        /// <summary>
        /// The target is cleared and then receives the same RuleCondition instances, not copies.
        /// </summary>
        public void CopyTo(RuleConditionCollection Conditions)
        {
            Conditions.Clear();

            foreach (RuleCondition Item in this)
                Conditions.Add(Item);
        }

        /// <summary>
        /// Clears the list and adds one imported RuleCondition for each child node, whatever its
        /// node type. A null Node leaves the collection empty but dirty.
        /// </summary>
        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            base.ImportSettings(xmlNS, Node, ImportSettings);

            this.Clear();

            if (Node != null)
            {
                foreach (XmlNode conditionNode in Node.ChildNodes)
                {
                    RuleCondition Condition = new RuleCondition();
                    Condition.ImportSettings(xmlNS, conditionNode, ImportSettings);
                    Add(Condition);
                }
            }

            this.IsDirty = true;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Resets every condition's working state, then marks the collection dirty.
        /// </summary>
        internal void resetState()
        {
            foreach (RuleCondition RuleCondition in this)
            {
                RuleCondition.resetState();
            }
            this.IsDirty = true;
        }
        #endregion

        /// <summary>
        /// Removes only the first matching entry. An absent condition is ignored, but the
        /// collection is still marked dirty.
        /// </summary>
        public void RemoveCondition(RuleCondition RuleCondition)
        {
            collection.Remove(RuleCondition);
            IsDirty = true;
        }
    }
}
