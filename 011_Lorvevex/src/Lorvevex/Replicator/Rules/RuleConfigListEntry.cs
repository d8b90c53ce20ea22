/*
 * Describes one condition of a rule that reads a configuration list: a config list column, a
 * comparison operator and a column title. It also carries Field objects and a looked-up value that
 * are filled in at run time. The three settings carry the export attribute and are set through the
 * constructor or the properties. OperatorToSPQueryType turns the operator into a query element
 * name, and ToString prints the condition.
 */
using Lorvevex.Replicator.Rules.Actions;
using Lorvevex.Replicator.Utilities;
using Brabefen.EntityOperations.SOM.FieldTypes;
using System;

namespace Lorvevex.Replicator.Rules
{
    [Serializable]
    public class RuleConfigListEntry : BaseObject
    {
        private string _configListColumn = string.Empty;
        private RuleActionOverrideDestinationByConfig.Operators _operator = RuleActionOverrideDestinationByConfig.Operators.Equal;
        private string _columnTitle = string.Empty;
        private Field _field;
        private Field _configListField;
        /// <summary>
        /// Unlike the other fields, the looked-up value is dropped on serialization and comes back
        /// null.
        /// </summary>
        [NonSerialized]
        private object _listItemValue;

        public RuleConfigListEntry(string ConfigListColumn, RuleActionOverrideDestinationByConfig.Operators Operators, string ColumnTitle)
        {
            _configListColumn = ConfigListColumn;
            _operator = Operators;
            _columnTitle = ColumnTitle;
        }

        /// <summary>
        /// Parameterless construction keeps the field defaults: empty column names and the Equal
        /// operator.
        /// </summary>
        public RuleConfigListEntry() { }

        [ExportSettings]
        public string ConfigListColumn
        {
            get { return _configListColumn; }
            set { _configListColumn = value; }
        }

        [ExportSettings]
        public RuleActionOverrideDestinationByConfig.Operators Operator
        {
            get { return _operator; }
            set { _operator = value; }
        }

        /// <summary>
        /// Maps the operator to the matching CAML comparison element name, e.g. GreaterThanEqual
        /// gives "Geq"; any operator not listed in the switch yields an empty string, so callers
        /// building a query get no element name for it.
        /// </summary>
        internal string OperatorToSPQueryType
        {
            get
            {
                switch (Operator)
                {
                    case RuleActionOverrideDestinationByConfig.Operators.Equal:
                        return "Eq";
                    case RuleActionOverrideDestinationByConfig.Operators.NotEqual:
                        return "Neq";
                    case RuleActionOverrideDestinationByConfig.Operators.GreaterThan:
                        return "Gt";
                    case RuleActionOverrideDestinationByConfig.Operators.GreaterThanEqual:
                        return "Geq";
                    case RuleActionOverrideDestinationByConfig.Operators.LessThan:
                        return "Lt";
                    case RuleActionOverrideDestinationByConfig.Operators.LessThanEqual:
                        return "Leq";
                    case RuleActionOverrideDestinationByConfig.Operators.BeginsWith:
                        return "BeginsWith";
                    case RuleActionOverrideDestinationByConfig.Operators.Contains:
                        return "Contains";
                    default: return string.Empty;
                }
            }
        }

        [ExportSettings]
        public string ColumnTitle
        {
            get { return _columnTitle; }
            set { _columnTitle = value; }
        }

        public Field Field
        {
            get { return _field; }
            set { _field = value; }
        }

        public Field ConfigListField
        {
            get { return _configListField; }
            set { _configListField = value; }
        }

        public object ListItemValue
        {
            get { return _listItemValue; }
            set { _listItemValue = value; }
        }

        /// <summary>
        /// Joins the config column, the operator's StringEnum value and the title with single
        /// spaces; a null column or title just leaves that part blank, since string concatenation
        /// treats null as empty.
        /// </summary>
        public override string ToString()
        {
            return ConfigListColumn + " " + Utilities.StringEnum.GetStringValue(this.Operator) + " " + ColumnTitle;
        }
    }
}
