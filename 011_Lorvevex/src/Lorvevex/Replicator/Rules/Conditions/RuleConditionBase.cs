/*
 * Serves as the shared base for replicator rule conditions: a subclass overrides Process to decide
 * whether a rule applies to a SharePoint site, web, list, item and event, and calls the static
 * comparers defined here. CompareValues finds a list column by display or internal name and wraps
 * it with FieldFactory. It can skip items whose value matches the previous published version, then
 * hands the test to the Field wrapper, or, when the column is missing, to ProcessRuleCompareValue
 * through ProcessRuleOperationColumnDoesNotExist. Text tests upper-case both sides first, numeric
 * tests go through CompareNumericValue, and list-title tests through compareListTitle. The parent
 * RuleCondition comes from setContext and is not serialized, so it must be set again after
 * deserialization before ToString is called.
 */
using System;
using System.Reflection;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;

using Brabefen.Entities;
using Brabefen.Utilities;

using Brabefen.Replicator;
using Brabefen.Replicator.Entities;

using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Rules.Actions;

using Microsoft.SharePoint;
using PublishServer = Lorvevex.Replicator.PublishServer;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Brabefen.EntityOperations;
using Brabefen.EntityOperations.SOM;
using Brabefen.Connections;


namespace Lorvevex.Replicator.Rules.Conditions
{
    /// <summary>
    /// Every field not tagged NonSerialized travels with a serialized condition, including the
    /// hidden backing fields of the auto-properties in the IEntity region.
    /// </summary>
    [Serializable]
    public abstract class RuleConditionBase : BaseObject, IRuleCondition, IEntity
    {

        #region "Constructors"

        /// <summary>
        /// The constructor sets no state; the parent link is attached afterwards through
        /// setContext.
        /// </summary>
        protected RuleConditionBase()
        {
        }

        #endregion

        #region "Properties"

        /// <summary>
        /// Dropped on serialization, so a deserialized condition has no parent until setContext
        /// runs again; ToString dereferences it without a check.
        /// </summary>
        [NonSerialized]
        RuleCondition _parentRuleCondition = null;
        protected RuleCondition ParentRuleCondition
        {
            get { return _parentRuleCondition; }
        }

        #endregion

        #region "Public Methods"

        /// <summary>
        /// A null argument is ignored and keeps any earlier parent, so this method can replace the
        /// link but never clear it.
        /// </summary>
        public void setContext(RuleCondition parentRuleCondition)
        {
            if (parentRuleCondition != null)
            {
                _parentRuleCondition = parentRuleCondition;
            }
        }

        /// <summary>
        /// The default answer is false, so a subclass that does not override Process never lets its
        /// rule match.
        /// </summary>
        public virtual bool Process(PublishServer PublishServer,
                                    ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List,
                                    ReplicatorListItemEntity ListItem, Rule Rule, Event SharePointEvent)
        {
            return false;
        }

        /// <summary>
        /// Does nothing here; a subclass that keeps state between evaluations overrides it to clear
        /// that state.
        /// </summary>
        public virtual void ResetState()
        {

        }

        #endregion

        #region "Utility Methods"

        #region "CompareNumericValue"
        /// <summary>
        /// The six single-value operators use only fixedValue, and the four range operators use
        /// only minValue and maxValue. An operator value outside the enum falls through the switch
        /// and returns false.
        /// </summary>
        public static bool CompareNumericValue(long valueToCompare, RuleConditionBase.NumericOperators numericOperator, long fixedValue, long minValue, long maxValue)
        {
            bool result = false;

            switch (numericOperator)
            {
                case RuleConditionBase.NumericOperators.LessThan:
                    result = valueToCompare < fixedValue;
                    break;

                case RuleConditionBase.NumericOperators.LessThanEqual:
                    result = valueToCompare <= fixedValue;
                    break;

                case RuleConditionBase.NumericOperators.Equal:
                    result = valueToCompare == fixedValue;
                    break;

                case RuleConditionBase.NumericOperators.GreaterThan:
                    result = valueToCompare > fixedValue;
                    break;

                case RuleConditionBase.NumericOperators.GreaterThanEqual:
                    result = valueToCompare >= fixedValue;
                    break;

                case RuleConditionBase.NumericOperators.NotEqual:
                    result = valueToCompare != fixedValue;
                    break;

                // Both limits are excluded. With minValue 1 and maxValue 5, values 2 to 4 give
                // true, and 1 and 5 give false.
                case RuleConditionBase.NumericOperators.Between:
                    result = valueToCompare > minValue && valueToCompare < maxValue;
                    break;

                // Both limits are included. With 1 and 5, every value from 1 to 5 gives true.
                case RuleConditionBase.NumericOperators.BetweenLimits:
                    result = valueToCompare >= minValue && valueToCompare <= maxValue;
                    break;

                // This is the exact opposite of BetweenLimits. With 1 and 5, the values 0 and 6
                // give true, while 1 and 5 give false because they sit on the limits.
                case RuleConditionBase.NumericOperators.NotBetween:
                    result = valueToCompare < minValue || valueToCompare > maxValue;
                    break;

                // This is the exact opposite of Between, so the limits count as outside. With 1
                // and 5, the values 1 and 5 give true and 2 to 4 give false.
                case RuleConditionBase.NumericOperators.NotBetweenLimits:
                    result = valueToCompare <= minValue || valueToCompare >= maxValue;
                    break;

            }

            return(result);
        }
        #endregion

        #region "CompareListTitle"
        /// <summary>
        /// Both arguments must be non-null, because ToUpper runs on them before any test. The
        /// upper-casing makes every comparison below case-insensitive, so "Tasks" equals "TASKS".
        /// </summary>
        protected bool compareListTitle(RuleConditionBase.ListTitleOperators listOperator, string ListTitle, string Value)
        {
            bool result = false;

            ListTitle = ListTitle.ToUpper();
            Value = Value.ToUpper();

            // A rule value of "(ALL)" in any casing matches every title, whatever the operator.
            if (Value.ToUpper() == "(ALL)")
            {
                return true;
            }

            switch (listOperator)
            {
                case RuleConditionBase.ListTitleOperators.Equal:
                    result = ListTitle == Value;
                    break;

                case RuleConditionBase.ListTitleOperators.NotEqual:
                    result = ListTitle != Value;
                    break;

                // The Contains family and the begins/ends tests require a non-empty title. An
                // empty title gives false even for the negative operators such as NotContains.
                case RuleConditionBase.ListTitleOperators.Contains:
                    if (ListTitle != null && ListTitle.Length > 0)
                    {
                        if (ListTitle.IndexOf(Value) > -1)
                        {
                            result = true;
                        }
                    }
                    break;

                case RuleConditionBase.ListTitleOperators.NotContains:
                    if (ListTitle != null && ListTitle.Length > 0)
                    {
                        if (ListTitle.IndexOf(Value) == -1)
                        {
                            result = true;
                        }
                    }
                    break;

                case RuleConditionBase.ListTitleOperators.BeginsWith:
                    if (ListTitle != null && ListTitle.Length > 0)
                    {
                        // IndexOf returns 0 only when the value sits at the start. For "PROJECTS"
                        // and "PRO" it returns 0, so the result is true.
                        if (ListTitle.IndexOf(Value) == 0)
                        {
                            result = true;
                        }
                    }
                    break;

                case RuleConditionBase.ListTitleOperators.NotBeginsWith:
                    if (ListTitle != null && ListTitle.Length > 0)
                    {
                        // For "MYPROJECTS" and "PRO", IndexOf gives 2, so the title does not begin
                        // with the value and the result is true.
                        if (ListTitle.IndexOf(Value) != 0)
                        {
                            result = true;
                        }
                    }
                    break;

                // EndsWith takes the last occurrence, so a title that also holds the value earlier
                // still passes this test. For "AB-AB" and "AB" LastIndexOf gives the end index 3.
                case RuleConditionBase.ListTitleOperators.EndsWith:
                    if (ListTitle != null && ListTitle.Length > 0)
                    {
                        if (ListTitle.Length >= Value.Length)
                        {
                            // The end index is where the value must start to finish the title. For
                            // "TASKLIST" (8 characters) and "LIST" (4), it is 4, and LastIndexOf
                            // returns 4, so the result is true.
                            int endIndex = ListTitle.Length - Value.Length;
                            if (ListTitle.LastIndexOf(Value) == endIndex)
                            {
                                result = true;
                            }
                        }
                    }
                    break;

                case RuleConditionBase.ListTitleOperators.NotEndsWith:
                    if (ListTitle != null && ListTitle.Length > 0)
                    {
                        // A title shorter than the value cannot end with it, so it matches.
                        if (ListTitle.Length >= Value.Length)
                        {
                            int endIndex = ListTitle.Length - Value.Length;
                            // For "LISTTASK" and "LIST", LastIndexOf gives 0 and the end index is
                            // 4, so they differ and the title counts as not ending with the value.
                            if (ListTitle.LastIndexOf(Value) != endIndex)
                            {
                                result = true;
                            }
                        }
                        else
                        {
                            result = true;
                        }
                    }
                    break;
            }
            return result;
        }
        #endregion

        #region "CompareValues"
        /// <summary>
        /// List is used without a null check, and so is PublishServer once a field is found. The
        /// result stays false whenever the column exists but the version gate below stops the
        /// check. The Web, List and ListItem null tests only guard the trace output.
        /// </summary>
        public static bool CompareValues(string ColumnName, string RuleColumnValue, Operators Operator,
            PublishServer PublishServer,
			ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem,
            bool ProcessPublishedOnly, bool CheckPreviousVersion)
        {
			if (GeneralSettings.TraceInfo == true)
			{
                GeneralSettings.TraceExecution("Rules", "Start - RuleConditionBase::CompareValues");

                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "ColumnName=" + ColumnName, String.Empty, String.Empty);
                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "RuleColumnValue=" + RuleColumnValue, String.Empty, String.Empty);
                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "Operator=" + Operator.ToString(), String.Empty, String.Empty);
                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "PublishServer=" + PublishServer.Url, String.Empty, String.Empty);

                if (Web != null)
                {
                    GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "Web=" + Web.Url, String.Empty, String.Empty);
                }
                if (List != null)
                {
                    if (List.GetSPList() != null)
                    {
                        GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "List=" + List.Title, String.Empty, String.Empty);
                    }
                }
                if (ListItem != null)
                {
                    GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "ListItem=" + ListItem.Title, String.Empty, String.Empty);
                    GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "ListItemID=" + ListItem.Id, String.Empty, String.Empty);
                }
                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "ProcessPublishedOnly=" + ProcessPublishedOnly.ToString(), String.Empty, String.Empty);
                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "CheckPreviousVersion=" + CheckPreviousVersion.ToString(), String.Empty, String.Empty);
            }

            bool result = false;
            bool columnExists = false;

            SPField spField = null;
            Field field = null;
            // The display-name indexer is tried first, and any exception it throws for an unknown
            // name is swallowed. The lookup then falls back to the internal name, so a column
            // shown as "Due Date" with internal name "DueDate" is found under either name.
            try
            {
                spField = List.GetFields()[ColumnName];
            }
            catch { }
            if (spField == null)
            {
                try
                {
                    spField = List.GetFields().GetFieldByInternalName(ColumnName);
                }
                catch { }
            }

            // FieldFactory builds the typed Field wrapper for the column. If it returns null, the
            // column is treated as missing, just as when no SPField was found.
            if (spField != null)
            {
                field = FieldFactory.Create(PublishServer.Connection, Web, spField, ListItem, false, null);
            }

            if (field != null)
            {
                columnExists = true;
            }

            if (GeneralSettings.TraceInfo == true)
			{
                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "columnExists=" + columnExists.ToString(), String.Empty, String.Empty);
			}

			if (columnExists == true)
            {
				// This is cleared only when the item's value matches the previous published
				// version. In that case the rule does not fire on an edit that left this column
				// untouched, and the result stays false.
				bool checkColumnValue = true;

				/*
				 * If CheckPreviousVersion=true and versions are enabled and the column gets updated on the first version then
				 * this has been raised on the second version for versioned lists and not for non-versioned lists or folder items
				 */
				if (List.GetSPList().EnableVersioning == true && CheckPreviousVersion == true)
				{
					// The version check runs only when the current version is published or drafts
					// are processed too. It also needs more than one version, since otherwise
					// there is nothing earlier to compare against.
					if (ListItem.GetSPListItemVersion().Level == SPFileLevel.Published || ProcessPublishedOnly == false)
					{
						if (ListItem.GetSPListItem().Versions.Count > 1)
						{
							// Any exception in the version comparison is swallowed and leaves
							// checkColumnValue true, so the column is then tested normally.
							try
							{
                                SPListItemVersion firstPublishedVersion = null;
								object columnValue;

								// A previous version is searched for only when the current one is
								// published. For a draft, firstPublishedVersion stays null and the
								// value is always checked.
								if (ListItem.GetSPListItemVersion().Level == SPFileLevel.Published)
								{
									// The counter skips the first published entry in Versions and
									// takes the second. For entries published, draft, published,
									// the third entry is chosen. If only one entry is published,
									// nothing is chosen.
									int count = 0;
                                    foreach (SPListItemVersion versionEntry in ListItem.GetSPListItem().Versions)
									{
										if (versionEntry.Level == SPFileLevel.Published)
										{
											if (count > 0)
											{
												firstPublishedVersion = versionEntry;
												break;
											}
											count++;
										}
									}
								}

								columnValue = ListItem.GetFieldValue(field.Name);
                                if (firstPublishedVersion != null)
								{
                                    object prevColumnValue = firstPublishedVersion[field.Name];
                                    // Two null values count as unchanged. Otherwise the previous
                                    // value's text is compared with the current object by
                                    // String.CompareTo. A null current value gives a nonzero
                                    // result, and a non-string current value makes CompareTo
                                    // throw, which the empty catch turns into a normal check.
                                    if (columnValue == null & prevColumnValue == null)
                                    {
                                        checkColumnValue = false;
                                    }
                                    else
                                    if (prevColumnValue != null && prevColumnValue.ToString().CompareTo(columnValue) == 0)
									{
										checkColumnValue = false;
									}
								}
							}
							catch {}
						}
					}
				}

				// A draft item is skipped only when ProcessPublishedOnly and CheckPreviousVersion
				// are both true. A published item, or a draft with either flag false, goes on to
				// the operator test.
				if (checkColumnValue == true && (ListItem.GetSPListItemVersion().Level == SPFileLevel.Published || ProcessPublishedOnly == false || CheckPreviousVersion == false))
                {
                    if (GeneralSettings.TraceInfo == true)
                    {
                        GeneralSettings.TraceExecution("Rules", "RuleConditionBase::CompareValues", "CompareTo", ("ColumnValue=" + RuleColumnValue), String.Empty);
                    }
					// The Field wrapper applies the operator to this item's value of the column
					// against the rule's text value.
					result = field.ProcessRuleOperation(ListItem, field, Operator, RuleColumnValue);
                }
            }
            else
            {
				// A column that cannot be found or wrapped still yields a result, so negative
				// operators such as DoesNotExist or NotEqual can match.
				result = ProcessRuleOperationColumnDoesNotExist(ListItem, Operator, RuleColumnValue);
            }

			if (GeneralSettings.TraceInfo == true)
			{
                GeneralSettings.TraceExecution("Rules", "End - RuleConditionBase::CompareValues");
			}

            return result;
        }

		/// <summary>
		/// CompareResult is a precomputed comparison sign: negative satisfies LessThan, zero
		/// satisfies Equal, and positive satisfies GreaterThan. ValueToCompare and RuleColumnValue
		/// must be non-null, since the trace and ToUpper use them before any null test.
		/// </summary>
		public static bool ProcessRuleCompareValue(ReplicatorListItemEntity ListItem, bool ColumnExists,
            Operators Operator, int CompareResult, string ValueToCompare, string RuleColumnValue)
		{
			if (GeneralSettings.TraceInfo == true)
			{
                GeneralSettings.TraceExecution("Rules", "Start - RuleConditionBase::ProcessRuleCompareValue");

                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue", "ColumnExists=" + ColumnExists.ToString(), String.Empty, String.Empty);
                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue", "Operator=" + Operator.ToString(), String.Empty, String.Empty);
                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue", "ValueToCompare=" + ValueToCompare.ToString(), String.Empty, String.Empty);
                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue", "RuleColumnValue=" + RuleColumnValue.ToString(), String.Empty, String.Empty);
			}

			bool result = false;

            // Upper-casing both sides makes every text operator case-insensitive, so "Report-A"
            // contains "rep".
            ValueToCompare = ValueToCompare.ToUpper();
            RuleColumnValue = RuleColumnValue.ToUpper();

			// With no column, only the negative operators and DoesNotExist give true. LessThan is
			// true only for a negative CompareResult, which the -1 passed by
			// ProcessRuleOperationColumnDoesNotExist supplies. Equal, Exists and the positive text
			// operators give false.
			if (ColumnExists == false)
			{
				if (Operator == Operators.NotEqual ||
					Operator == Operators.NotContainsData ||
					Operator == Operators.NotContains ||
					Operator == Operators.NotBeginsWith ||
					Operator == Operators.NotEndsWith ||
					(Operator == Operators.LessThan && CompareResult < 0) ||
					(Operator == Operators.DoesNotExist))
				{
					result = true;
				}
			}
			else
			{
				switch (Operator)
				{
					case Operators.LessThan:
                        if (GeneralSettings.TraceInfo == true)
                        {
                            GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.LessThan", "CompareResult=", CompareResult.ToString(), String.Empty);
                        }
						result = CompareResult < 0;
						break;

					case Operators.LessThanEqual:
                        if (GeneralSettings.TraceInfo == true)
                        {
                            GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.LessThanEqual", "CompareResult=", CompareResult.ToString(), String.Empty);
                        }
						result = CompareResult <= 0;
						break;

					case Operators.Equal:
                        if (GeneralSettings.TraceInfo == true)
                        {
                            GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.Equal", "CompareResult=", CompareResult.ToString(), String.Empty);
                        }
						result = CompareResult == 0;
						break;

					case Operators.NotEqual:
                        if (GeneralSettings.TraceInfo == true)
                        {
                            GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.NotEqual", "CompareResult=", CompareResult.ToString(), String.Empty);
                        }
						result = CompareResult != 0;
						break;

					case Operators.GreaterThan:
                        if (GeneralSettings.TraceInfo == true)
                        {
                            GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.GreaterThan", "CompareResult=", CompareResult.ToString(), String.Empty);
                        }
						result = CompareResult > 0;
						break;

					case Operators.GreaterThanEqual:
                        if (GeneralSettings.TraceInfo == true)
                        {
                            GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.GreaterThanEqual", "CompareResult=", CompareResult.ToString(), String.Empty);
                        }
						result = CompareResult >= 0;
						break;

					// Any non-empty item text counts as data, whatever the rule value is.
					case Operators.ContainsData:
						if (ValueToCompare != null && ValueToCompare.Length > 0)
						{
                            if (GeneralSettings.TraceInfo == true)
                            {
                                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.ContainsData", "ContainsData=TRUE", String.Empty, String.Empty);
                            }
							result = true;
						}
						break;

					case Operators.NotContainsData:
						if (ValueToCompare == null || ValueToCompare.Length == 0)
						{
                            if (GeneralSettings.TraceInfo == true)
                            {
                                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.NotContainsData", "NotContainsData=TRUE", String.Empty, String.Empty);
                            }
							result = true;
						}
						break;

					// An empty rule value matches any non-empty item text, because IndexOf of an
					// empty string returns 0. An empty item value gives false.
					case Operators.Contains:
						if (ValueToCompare != null && ValueToCompare.Length > 0)
						{
                            if (GeneralSettings.TraceInfo == true)
                            {
                                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.Contains", "valueToCompare=" + ValueToCompare, ("ColumnValue=" + RuleColumnValue), String.Empty);
                            }
							if (ValueToCompare.IndexOf(RuleColumnValue) > -1)
							{
                                if (GeneralSettings.TraceInfo == true)
                                {
                                    GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.Contains", "CONDITION=TRUE", String.Empty, String.Empty);
                                }
								result = true;
							}
						}
						break;

					// An empty item value gives false here as well, so a blank column never
					// satisfies "does not contain".
					case Operators.NotContains:
						if (ValueToCompare != null && ValueToCompare.Length > 0)
						{
                            if (GeneralSettings.TraceInfo == true)
                            {
                                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.NotContains", "valueToCompare=" + ValueToCompare, ("ColumnValue=" + RuleColumnValue), String.Empty);
                            }
							if (ValueToCompare.IndexOf(RuleColumnValue) == -1)
							{
                                if (GeneralSettings.TraceInfo == true)
                                {
                                    GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.NotContains", "CONDITION=TRUE", String.Empty, String.Empty);
                                }
								result = true;
							}
						}
						break;

					case Operators.BeginsWith:
						if (ValueToCompare != null && ValueToCompare.Length > 0)
						{
                            if (GeneralSettings.TraceInfo == true)
                            {
                                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.BeginsWith", "valueToCompare=" + ValueToCompare, ("ColumnValue=" + RuleColumnValue), String.Empty);
                            }
							// IndexOf equal to 0 means the rule value starts the text: "INVOICE-7"
							// begins with "INV", but "MY-INVOICE" does not.
							if (ValueToCompare.IndexOf(RuleColumnValue) == 0)
							{
                                if (GeneralSettings.TraceInfo == true)
                                {
                                    GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.BeginsWith", "CONDITION=TRUE", String.Empty, String.Empty);
                                }
								result = true;
							}
						}
						break;

					case Operators.NotBeginsWith:
						if (ValueToCompare != null && ValueToCompare.Length > 0)
						{
                            if (GeneralSettings.TraceInfo == true)
                            {
                                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.NotBeginsWith", "valueToCompare=" + ValueToCompare, ("ColumnValue=" + RuleColumnValue), String.Empty);
                            }
							if (ValueToCompare.IndexOf(RuleColumnValue) != 0)
							{
                                if (GeneralSettings.TraceInfo == true)
                                {
                                    GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.NotBeginsWith", "CONDITION=TRUE", String.Empty, String.Empty);
                                }
								result = true;
							}
						}
						break;

					case Operators.EndsWith:
						if (ValueToCompare != null && ValueToCompare.Length > 0)
						{
							// A rule value longer than the item text makes EndsWith impossible, so
							// the result stays false.
							if (ValueToCompare.Length >= RuleColumnValue.Length)
							{
                                if (GeneralSettings.TraceInfo == true)
                                {
                                    GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.EndsWith", "valueToCompare=" + ValueToCompare, ("ColumnValue=" + RuleColumnValue), String.Empty);
                                }
								result = ValueToCompare.EndsWith(RuleColumnValue);
                                if (GeneralSettings.TraceInfo == true)
                                {
                                    GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.EndsWith", "result=" + result.ToString(), String.Empty, String.Empty);
                                }
							}
						}
						break;

					// There is no length guard here, because EndsWith is simply false for a longer
					// rule value. "AB" with the rule value "XAB" therefore gives true, unless the
					// item text is empty.
					case Operators.NotEndsWith:
						if (ValueToCompare != null && ValueToCompare.Length > 0)
						{
                            if (GeneralSettings.TraceInfo == true)
                            {
                                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.NotEndsWith", "valueToCompare=" + ValueToCompare, ("ColumnValue=" + RuleColumnValue), String.Empty);
                            }
							result = (ValueToCompare.EndsWith(RuleColumnValue) == false);
                            if (GeneralSettings.TraceInfo == true)
                            {
                                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.NotEndsWith", "result=" + result.ToString(), String.Empty, String.Empty);
                            }
						}
						break;

					// In this branch ColumnExists is always true, so Exists gives true.
					// DoesNotExist has no case and gives false when the column exists.
					case Operators.Exists:
                        if (GeneralSettings.TraceInfo == true)
                        {
                            GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue - Operators.Exists", "columnExists=" + ColumnExists.ToString(), String.Empty, String.Empty);
                        }
						result = ColumnExists;
						break;
				}
			}

			if (GeneralSettings.TraceInfo == true)
			{
                GeneralSettings.TraceExecution("Rules", "RuleConditionBase::ProcessRuleCompareValue", "result=" + result.ToString(), String.Empty, String.Empty);
                GeneralSettings.TraceExecution("Rules", "End - RuleConditionBase::ProcessRuleCompareValue");
			}

			return result;
		}
        #endregion

        #region "ProcessRuleOperationColumnDoesNotExist"

		/// <summary>
		/// Passes ColumnExists false, a CompareResult of -1 and empty item text. NotEqual,
		/// NotContainsData, NotContains, NotBeginsWith, NotEndsWith, LessThan and DoesNotExist then
		/// give true, and every other operator gives false.
		/// </summary>
		public static bool ProcessRuleOperationColumnDoesNotExist(ReplicatorListItemEntity ListItem, Operators Operator, string RuleColumnValue)
		{
			bool result = false;

			result = RuleConditionBase.ProcessRuleCompareValue(ListItem, false, Operator, -1, String.Empty, RuleColumnValue);

			return result;
		}

        #endregion

        #endregion

        #region "Operators and ListTitleOperators"

		/// <summary>
		/// Each StringValue attribute holds the phrase shown for the operator. The numbers are
		/// explicit, so reordering the members keeps their values. ContainsData is labelled "is not
		/// blank" and NotContainsData "is blank".
		/// </summary>
		public enum Operators
		{
            [StringValue("is less than")]
			LessThan = 0,
            [StringValue("is less than or equal to")]
			LessThanEqual = 1,
            [StringValue("is equal to")]
			Equal = 2,
            [StringValue("is greater than")]
			GreaterThan = 3,
            [StringValue("is greater than or equal to")]
			GreaterThanEqual = 4,
            [StringValue("is not equal to")]
			NotEqual = 5,
            [StringValue("is not blank")]
			ContainsData = 6,
            [StringValue("is blank")]
			NotContainsData = 7,
            [StringValue("contains")]
			Contains = 8,
            [StringValue("does not contain")]
			NotContains = 9,
            [StringValue("begins with")]
			BeginsWith = 10,
            [StringValue("does not begin with")]
            NotBeginsWith = 11,
            [StringValue("ends with")]
			EndsWith = 12,
            [StringValue("does not end with")]
			NotEndsWith = 13,
            [StringValue("exists")]
			Exists = 14,
            [StringValue("does not exist")]
			DoesNotExist = 15
		}

        /// <summary>
        /// Numbering restarts at 0 here, so equal names differ in value from Operators: NotEqual is
        /// 1 here but 5 there. A cast by number between the two enums does not keep the meaning.
        /// </summary>
        public enum ListTitleOperators
        {
            [StringValue("is equal to")]
            Equal = 0,
            [StringValue("is not equal to")]
            NotEqual = 1,
            [StringValue("contains")]
            Contains = 2,
            [StringValue("does not contain")]
            NotContains = 3,
            [StringValue("begins with")]
            BeginsWith = 4,
            [StringValue("does not begin with")]
            NotBeginsWith = 5,
            [StringValue("ends with")]
            EndsWith = 6,
            [StringValue("does not end with")]
            NotEndsWith = 7
        }

        /// <summary>
        /// The first six members share names and numbers with Operators. The four range members
        /// feed CompareNumericValue, which reads minValue and maxValue for them.
        /// </summary>
        public enum NumericOperators
        {
            [StringValue("is less than")]
            LessThan = 0,
            [StringValue("is less than or equal to")]
            LessThanEqual = 1,
            [StringValue("is equal to")]
            Equal = 2,
            [StringValue("is greater than")]
            GreaterThan = 3,
            [StringValue("is greater than or equal to")]
            GreaterThanEqual = 4,
            [StringValue("is not equal to")]
            NotEqual = 5,
            [StringValue("is between")]
            Between = 6,
            [StringValue("is between (Limits included)")]
            BetweenLimits = 7,
            [StringValue("is not between")]
            NotBetween = 8,
            [StringValue("is not between (Limits included)")]
            NotBetweenLimits = 9
        }

        #endregion

        #region "ToString"
        /// <summary>
        /// Needs a parent set through setContext. Replace removes every occurrence of
        /// "RuleCondition" from the type name, not only a suffix. The rest is padded, then
        /// tab-separated from the parent condition's name and ended with CR LF.
        /// </summary>
        public override string ToString()
        {
            string condition = this.ParentRuleCondition.ConditionType.Name;
            if (condition.Contains("RuleCondition"))
            {
                condition = condition.Replace("RuleCondition", "");
            }
            return string.Format("\tCondition: {0} \t Name: {1}\r\n", this.formattedConditionType(condition), this.ParentRuleCondition.Name);
        }
        #endregion

		/// <summary>
		/// Returns null by default; a subclass can override it to supply extra description lines.
		/// </summary>
		public virtual string[] SecondaryDescription()
		{
			return null;
		}

        /// <summary>
        /// Names of 30 or more characters are returned as they are. Names shorter than 17 are
        /// padded to 45, because 30 times 1.5 is 45. Names of 17 to 29 are padded to 30: "Column"
        /// becomes 45 wide and a 20-character name becomes 30 wide.
        /// </summary>
        protected string formattedConditionType(string conditionType)
        {
            string condition = conditionType;
            if (conditionType.Length < 30)
            {
                int extraPad = 30;
                if ((extraPad - conditionType.Length) > 13)
                    extraPad = (int)Math.Round(extraPad * 1.5);
                condition = condition.PadRight(extraPad);
            }

            return condition;
        }

        #region "IEntity Members"

        /// <summary>
        /// This and the other auto-properties in this region have backing fields that are
        /// serialized with the condition.
        /// </summary>
        public Guid EntityId { get; set; }

        [NonSerialized]
        string _entityName;
        /// <summary>
        /// Not serialized, and computed lazily: when null or empty it becomes the runtime type
        /// name. Assigning an empty string therefore falls back to the type name on the next read.
        /// </summary>
        public string EntityName
        {
            get 
            {
                if (string.IsNullOrEmpty(this._entityName))
                    this._entityName = this.GetType().Name;
                return _entityName; 
            }
            set { _entityName = value; }
        }

        public string Url { get; set; }

        /// <summary>
        /// Always reports Selectable, whichever subclass this is.
        /// </summary>
        public LogicalContainerType LogicalContainerType
        {
            get { return LogicalContainerType.Selectable; }
        }

        public EntityFillLevel FillLevel { get; set; }

        public Enum ContentFillLevel { get; set; }

        /// <summary>
        /// Always returns null, and any assigned value is discarded.
        /// </summary>
        public IEntity ParentEntity
        { get { return null; } set { } }

        /// <summary>
        /// Not serialized, so the child list is null after deserialization until it is assigned
        /// again.
        /// </summary>
        [NonSerialized]
        IEntity[] _childContainers;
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
       
        public string ParentRepositoryId { get; set; }

        public string RepositoryId { get; set; }

        public string Author { get; set; }

        public string Editor { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public string RootRelativeUrl { get; set; }

        /// <summary>
        /// This get-only auto-property is never assigned here, so it stays false.
        /// </summary>
        public bool IsContainer { get; }

        public bool IsAnchorPoint { get; set; }

        public int UILocale { get; set; }

        #endregion

        #region Xml Handling

        /// <summary>
        /// Delegates to ExportSettings with only the document. The namespace, element name, schema
        /// version and content flag are not used here.
        /// </summary>
        public virtual System.Xml.XmlElement SaveToXML(System.Xml.XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            return this.ExportSettings(XmlDoc, null);
        }

        /// <summary>
        /// Delegates to ImportSettings with only the element. The content flag and the entity
        /// factory are not used here.
        /// </summary>
        public virtual void LoadXML(System.Xml.XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            this.ImportSettings(null, Element, null);
        }

        #endregion
    }
}
