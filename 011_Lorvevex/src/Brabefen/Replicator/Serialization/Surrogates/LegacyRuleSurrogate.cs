/*
 * Converts a rule to and from one typed DataSet row plus two separately stored collections.
 * GetObjectData copies each scalar property into a new LegacyRulesDS row, narrowing enums to
 * short. It stores that dataset together with the condition and action collections. SetObjectData
 * reads the same three values back and copies the row's columns onto the rule it was given. Both
 * methods must agree on the keys "tempDS", "Conditions" and "Actions" and on which column feeds
 * which property.
 */
using System;
using System.Runtime.Serialization;

using Lorvevex.Replicator;
using Lorvevex.Replicator.BusinessEntities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    /// <summary>
    /// Maps a Lorvevex Rule to and from the legacy form: a one-row LegacyRulesDS under "tempDS"
    /// plus the condition and action collections stored beside it.
    /// </summary>
    internal class LegacyRuleSurrogate : ISerializationSurrogate
    {
        #region ISerializationSurrogate Members

        public void GetObjectData(object obj, SerializationInfo si, StreamingContext context)
        {
            Lorvevex.Replicator.Rule rule = (Lorvevex.Replicator.Rule)obj;
            LegacyRulesDS dataset = new LegacyRulesDS();
            // Written in the binary form: Mono reads a DataSet written with its XML schema back into two tables of one name.
            dataset.RemotingFormat = System.Data.SerializationFormat.Binary;
            LegacyRulesDS.RulesRow row = dataset.Rules.NewRulesRow();
            row.VirtualServerId = rule.VirtualServerId;
            row.RuleID = rule.RuleID;
            // The local family id is not carried over: every written row holds Guid.Empty, so a
            // rule read back from this form gets Guid.Empty as its LocalFamilyId.
            row.LocalFamilyId = Guid.Empty;
            row.OwnerID = rule.OwnerID;
            // Enum properties are stored as short columns and cast back to their enum types on
            // read.
            row.ServerFilter = (short)rule.ServerFilter;
            row.SelectedServers = rule.selectedServersString;
            row.Name = rule.Name;
            row.Description = rule.Description;
            row.ItemType = (short)rule.RuleItemType;
            row.ProcessLocation = (short)rule.RuleProcessLocation;
            row.Enabled = rule.Enabled;
            row.ConditionState = rule.conditionState;
            row.ActionState = rule.actionState;
            row.CheckPreviousVersion = rule.CheckPreviousVersion;
            row.Action = (short)rule.Action;
            row.Scope = (short)rule.Scope;
            row.Mode = (short)rule.Mode;
            row.RuleOrder = rule.RuleOrder;
            dataset.Rules.AddRulesRow(row);
            si.AddValue("tempDS", dataset);
            si.AddValue("Conditions", rule.Conditions);
            si.AddValue("Actions", rule.Actions);
        }

        public object SetObjectData(object obj, SerializationInfo si, StreamingContext context, ISurrogateSelector selector)
        {
            Lorvevex.Replicator.Rule rule = (Lorvevex.Replicator.Rule)obj;
            LegacyRulesDS dataset = null;
            dataset = (LegacyRulesDS)si.GetValue("tempDS", typeof(LegacyRulesDS));
            // Only the first row is read; GetObjectData writes exactly one, and an empty Rules
            // table would make this indexer throw.
            LegacyRulesDS.RulesRow row = dataset.Rules[0];
            rule.VirtualServerId = row.VirtualServerId;
            rule.RuleID = row.RuleID;
            rule.LocalFamilyId = row.LocalFamilyId;
            rule.OwnerID = row.OwnerID;
            rule.ServerFilter = (Lorvevex.Replicator.Rule.ServerFilterType)row.ServerFilter;
            rule.selectedServersString = row.SelectedServers;
            rule.Name = row.Name;
            rule.Description = row.Description;
            rule.RuleItemType = (Lorvevex.Replicator.Rule.ItemType)row.ItemType;
            rule.RuleProcessLocation = (Lorvevex.Replicator.Rule.ProcessLocation)row.ProcessLocation;
            rule.Enabled = row.Enabled;
            // The typed row throws StrongTypingException when these columns hold DBNull; catching
            // it leaves the rule's existing condition and action state in place instead of failing
            // the whole read.
            try { rule.conditionState = row.ConditionState; } catch (System.Data.StrongTypingException) { }
            try { rule.actionState = row.ActionState; } catch (System.Data.StrongTypingException) { }
            rule.CheckPreviousVersion = row.CheckPreviousVersion;
            rule.Action = (Lorvevex.Replicator.Rules.Actions.RuleActions)row.Action;
            rule.Scope = (Lorvevex.Replicator.Rule.RuleScope)row.Scope;
            rule.Mode = (Lorvevex.Replicator.Rule.RuleMode)row.Mode;
            rule.RuleOrder = row.RuleOrder;
            rule.Conditions = (Lorvevex.Replicator.Rules.Conditions.RuleConditionCollection)si.GetValue("Conditions", typeof(Lorvevex.Replicator.Rules.Conditions.RuleConditionCollection));
            rule.Actions = (Lorvevex.Replicator.Rules.Actions.RuleActionCollection)si.GetValue("Actions", typeof(Lorvevex.Replicator.Rules.Actions.RuleActionCollection));
            // The rule passed in is filled in place and returned, so the formatter keeps the same
            // instance.
            return obj;
        }

        #endregion
    }
}
