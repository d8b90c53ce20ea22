using System;
using System.Reflection;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Rules.Actions;
using Lorvevex.Replicator.Rules.Conditions;

namespace Lorvevex.Replicator.Rules
{
    /// <summary>
    /// A kind of rule condition or action a web application offers: the class that implements it
    /// (in the named assembly, or this one), where and when it runs, and the user control that
    /// edits it.
    /// </summary>
    [Serializable]
    public class RuleProvider : DatabaseBaseObject
    {
        public enum RuleProviderType
        {
            Unknown = -1,
            Condition = 0,
            Action = 1
        }

        /// <summary>
        /// Where the provider may be used: on this web application only, on all publications, or
        /// both.
        /// </summary>
        public enum RuleProviderScope
        {
            Local = 0,
            AllPublications = 1,
            Both = 2
        }

        internal RuleProvider(BaseCollection ParentCollection, RuleProvidersDS.RuleProvidersRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }

        internal RuleProvidersDS.RuleProvidersRow Row
        {
            get { return (RuleProvidersDS.RuleProvidersRow)row; }
        }

        public Guid ProviderId
        {
            get { return this.Row.ProviderId; }
        }

        public Guid VirtualServerId
        {
            get { return this.Row.VirtualServerId; }
        }

        public RuleProviderType ProviderType
        {
            get { return (RuleProviderType)this.Row.ProviderType; }
        }

        public int UIOrder
        {
            get { return this.Row.UIOrder; }
        }

        public string Name
        {
            get { return this.Row.Name; }
        }

        /// <summary>
        /// The assembly of the implementing class; empty for this assembly.
        /// </summary>
        public string AssemblyName
        {
            get { return this.Row.IsAssemblyNameNull() ? string.Empty : this.Row.AssemblyName; }
        }

        /// <summary>
        /// The full name of the implementing class.
        /// </summary>
        public string ClassName
        {
            get { return this.Row.ClassName; }
        }

        public ReplicationDirection ProcessLocation
        {
            get { return (ReplicationDirection)this.Row.ProcessLocation; }
        }

        public RuleProviderScope Scope
        {
            get { return (RuleProviderScope)this.Row.Scope; }
        }

        public Rule.RuleMode Mode
        {
            get { return (Rule.RuleMode)this.Row.Mode; }
        }

        /// <summary>
        /// The user control that edits a rule step of this provider.
        /// </summary>
        public string UserControlName
        {
            get { return this.Row.IsUserControlNameNull() ? string.Empty : this.Row.UserControlName; }
        }

        /// <summary>
        /// A new condition of the provider's class.
        /// </summary>
        public IRuleCondition GetIRuleConditionInstance()
        {
            return (IRuleCondition)this.createInstance();
        }

        /// <summary>
        /// A new action of the provider's class.
        /// </summary>
        public IRuleAction GetIRuleActionInstance()
        {
            return (IRuleAction)this.createInstance();
        }

        private object createInstance()
        {
            Assembly assembly = string.IsNullOrEmpty(this.AssemblyName) ? Assembly.GetExecutingAssembly() : Assembly.Load(this.AssemblyName);
            Type type = assembly.GetType(this.ClassName, true);
            return Activator.CreateInstance(type, true);
        }
    }
}
