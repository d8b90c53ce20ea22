/*
 * Decides whether a list item event's item has a content type whose name matches ContentTypeName
 * under the chosen operator. Process only looks at list item events, reads the content type from
 * the item's SharePoint list item and delegates the comparison to compareListTitle. It reports a
 * failure of any kind as no match. The operator and name are exported settings, and ToString
 * renders them through a resource text for display.
 */
namespace Lorvevex.Replicator.Rules.Conditions
{
	#region System References
	using System;
	#endregion

	#region Brabefen References
	using Brabefen;
	using Brabefen.Replicator;
	using Brabefen.Replicator.Entities;
	using Brabefen.EntityOperations.SOM;

	using Lorvevex.Replicator;
	using Lorvevex.Replicator.Utilities;
	using Lorvevex.Replicator.SharePointEvents;
	#endregion

    /// <summary>
    /// Represents a content type match condition: the name of the list item's content type is
    /// compared with ContentTypeName.
    /// </summary>
    [Serializable()]
    public class RuleConditionContentTypeMatch : RuleConditionBase
    {
        public RuleConditionContentTypeMatch() { }

        private ListTitleOperators _contentTypeNameOperator;
        /// <summary>
        /// Starts empty rather than null, so tracing and ToString have text to show before a name
        /// is set.
        /// </summary>
        private string _contentTypeName = string.Empty;

        /// <summary>
        /// The content type name operator to match
        /// </summary>
        [ExportSettings()]
        public ListTitleOperators ContentTypeNameOperator
        {
            set { this._contentTypeNameOperator = value; }
            get { return this._contentTypeNameOperator; }
        }

        /// <summary>
        /// The content type name to match
        /// </summary>
        [ExportSettings()]
        public string ContentTypeName
        {
            set { this._contentTypeName = value; }
            get { return this._contentTypeName; }
        }

        public override bool Process(PublishServer PublishServer,
            ReplicatorSiteEntity Site, ReplicatorWebEntity Web,
            ReplicatorListEntity List, ReplicatorListItemEntity ListItem,
            Rule Rule, Event SharePointEvent)
        {
            // Stays false for events other than list item events, for items without a content
            // type, and for any exception.
            bool result = false;

            // The empty catch below swallows every failure, including a failed item lookup, so
            // rule evaluation sees a non-match instead of an error.
            try
            {
                if (SharePointEvent is ListItemEvent)
                {
                    try
                    {
                        #region Trace
                        if (Utilities.GeneralSettings.TraceInfo)
                        {
                            Utilities.GeneralSettings.TraceExecution("Rules", "Start - " + Rule.Name + " RuleConditionContentTypeMatch::Process");
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionContentTypeMatch::Process", "ContentTypeName=" + this.ContentTypeName, string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionContentTypeMatch::Process", "ContentTypeNameOperator=" + this.ContentTypeNameOperator.ToString(), string.Empty, string.Empty);
                        }
                        #endregion

                        // ListItem is only dereferenced here, after the event type check, so other
                        // events never touch it.
                        Microsoft.SharePoint.SPContentType contentType = ListItem.GetSPListItem().ContentType;
                        if (contentType != null)
                        {
                            result = compareListTitle(this.ContentTypeNameOperator, contentType.Name, this.ContentTypeName);
                        }
                    }
                    finally
                    {
                        #region Trace
                        // The trace runs in a finally block, so a thrown lookup is still logged,
                        // as Result=False, before the outer catch discards the exception.
                        if (Utilities.GeneralSettings.TraceInfo)
                        {
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionContentTypeMatch::Process", "Result=" + result.ToString(), string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "End - " + Rule.Name + " RuleConditionContentTypeMatch::Process");
                        }
                        #endregion
                    }
                }
            }
            catch { }

            return result;
        }

        public override string ToString()
        {
            // The operator is shown through its string value rather than its enum name.
            return ResourceText.GetString("RULE_CONDITION_CONTENT_TYPE_MATCH", Utilities.StringEnum.GetStringValue(this.ContentTypeNameOperator), this.ContentTypeName);
        }
    }
}
