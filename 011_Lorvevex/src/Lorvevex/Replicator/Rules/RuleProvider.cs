using System;
using System.Reflection;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Rules.Actions;
using Lorvevex.Replicator.Rules.Conditions;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Rules
{
    /// <summary>
    /// A class that rules of a publishing server can use as a condition or an action (a row of the
    /// RuleProviders table): where it is loaded from, where and when it runs, and the user control
    /// that edits it in the rule wizard.
    /// </summary>
    [Serializable]
    [DataBound]
    public class RuleProvider : DatabaseBaseObject
    {
        /// <summary>
        /// Whether the provider's class is a rule condition or a rule action.
        /// </summary>
        public enum RuleProviderType
        {
            Unknown = -1,
            Condition = 0,
            Action = 1
        }

        /// <summary>
        /// Which publications may use the provider: all of them, this server's own, or both kinds.
        /// </summary>
        public enum RuleProviderScope
        {
            AllPublications = 0,
            Local = 1,
            Both = 2
        }

        [DataBound("VirtualServerId")]
        private Guid _virtualServerId;
        [DataBound]
        private Guid _providerId;
        [DataBound]
        private short _providerType;
        [DataBound("UIOrder")]
        private short _uiOrder;
        [DataBound]
        private string _name = string.Empty;
        [DataBound]
        private string _assemblyName = string.Empty;
        [DataBound]
        private string _className = string.Empty;
        [DataBound]
        private short _processLocation;
        [DataBound]
        private short _scope;
        [DataBound]
        private short _mode;
        [DataBound]
        private string _userControlName = string.Empty;

        internal RuleProvider(RuleProviderCollection ParentCollection, RuleProvidersDS.RuleProvidersRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }

        public Guid VirtualServerID
        {
            get { return _virtualServerId; }
        }

        public Guid ProviderId
        {
            get { return _providerId; }
        }

        public RuleProviderType ProviderType
        {
            get { return (RuleProviderType)_providerType; }
        }

        public int UIOrder
        {
            get { return _uiOrder; }
            set
            {
                if (_uiOrder != (short)value)
                {
                    _uiOrder = (short)value;
                    MarkDirty();
                }
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Assembly of the provider's class; empty for a class of this assembly.
        /// </summary>
        public string AssemblyName
        {
            get { return _assemblyName; }
        }

        public string ClassName
        {
            get { return _className; }
        }

        public ReplicationDirection ProcessLocation
        {
            get { return (ReplicationDirection)_processLocation; }
        }

        public RuleProviderScope Scope
        {
            get { return (RuleProviderScope)_scope; }
        }

        public Rule.RuleMode Mode
        {
            get { return (Rule.RuleMode)_mode; }
        }

        public string UserControlName
        {
            get { return _userControlName; }
            set
            {
                if (_userControlName != value)
                {
                    _userControlName = value;
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// A new instance of the provider's condition class.
        /// </summary>
        public IRuleCondition GetIRuleConditionInstance()
        {
            return (IRuleCondition)createInstance();
        }

        /// <summary>
        /// A new instance of the provider's action class.
        /// </summary>
        public IRuleAction GetIRuleActionInstance()
        {
            return (IRuleAction)createInstance();
        }

        private object createInstance()
        {
            Assembly assembly = string.IsNullOrEmpty(this.AssemblyName) ? Assembly.GetExecutingAssembly() : Assembly.Load(this.AssemblyName);
            Type type = assembly.GetType(this.ClassName);
            if (type == null)
                throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_CLASS") + this.AssemblyName + "->" + this.ClassName);
            return Activator.CreateInstance(type, true);
        }
    }
}
