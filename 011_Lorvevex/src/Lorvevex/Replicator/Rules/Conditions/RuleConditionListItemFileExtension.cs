/*
 * Decides whether a list item event concerns a file whose extension is, or is not, among a
 * configured set. Process rejects events that are not a ListItemEvent and items that are folders,
 * then compares IsInList on the item's name with MatchList, so MatchList false turns the test into
 * an exclusion. IsInList parses Extensions afresh on each call and settles files without an
 * extension by IncludeNoExtensionFilesInList alone. Exceptions leave the result false.
 */
namespace Lorvevex.Replicator.Rules.Conditions
{
	#region System References
	using System;
	using System.Collections.Generic;
	using System.IO;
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
    /// Represents a file extension condition on list items. Extensions holds the extensions as
    /// typed, separated by commas, semicolons or spaces, with or without "*." or "." (for example
    /// "docx; .pdf, *.txt"). With MatchList the condition holds for files whose extension is in the
    /// list, otherwise for files whose extension is not; files without an extension count as in the
    /// list when IncludeNoExtensionFilesInList is set. Folders never match.
    /// </summary>
    [Serializable()]
    public class RuleConditionListItemFileExtension : RuleConditionBase
    {
        public RuleConditionListItemFileExtension() { }

        private string _extensions = string.Empty;
        /// <summary>
        /// Defaults to true, so a new condition tests for membership in the list.
        /// </summary>
        private bool _matchList = true;
        /// <summary>
        /// Defaults to false, so a file with no extension counts as outside the list.
        /// </summary>
        private bool _includeNoExtensionFilesInList;

        [ExportSettings()]
        public string Extensions
        {
            set { this._extensions = value; }
            get { return this._extensions; }
        }

        [ExportSettings()]
        public bool MatchList
        {
            set { this._matchList = value; }
            get { return this._matchList; }
        }

        [ExportSettings()]
        public bool IncludeNoExtensionFilesInList
        {
            set { this._includeNoExtensionFilesInList = value; }
            get { return this._includeNoExtensionFilesInList; }
        }

        public override bool Process(PublishServer PublishServer,
            ReplicatorSiteEntity Site, ReplicatorWebEntity Web,
            ReplicatorListEntity List, ReplicatorListItemEntity ListItem,
            Rule Rule, Event SharePointEvent)
        {
            // Stays false for other events, for folders whatever MatchList is, and when anything
            // below throws.
            bool result = false;

            try
            {
                if (SharePointEvent is ListItemEvent && ListItem.GetSPListItem().FileSystemObjectType != Microsoft.SharePoint.SPFileSystemObjectType.Folder)
                {
                    try
                    {
                        #region Trace
                        if (Utilities.GeneralSettings.TraceInfo)
                        {
                            Utilities.GeneralSettings.TraceExecution("Rules", "Start - " + Rule.Name + " RuleConditionListItemFileExtension::Process");
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListItemFileExtension::Process", "Extensions=" + this.Extensions, string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListItemFileExtension::Process", "MatchList=" + this.MatchList.ToString(), string.Empty, string.Empty);
                        }
                        #endregion

                        // Example: with Extensions "docx; .pdf, *.txt", "Report.PDF" is in the
                        // list, so the result is true when MatchList is true and false when it is
                        // false.
                        result = (IsInList(ListItem.GetSPListItem().Name) == this.MatchList);
                    }
                    finally
                    {
                        #region Trace
                        if (Utilities.GeneralSettings.TraceInfo)
                        {
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListItemFileExtension::Process", "Result=" + result.ToString(), string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "End - " + Rule.Name + " RuleConditionListItemFileExtension::Process");
                        }
                        #endregion
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Whether the file name's extension is one of Extensions (case is ignored).
        /// </summary>
        internal bool IsInList(string FileName)
        {
            // Path.GetExtension keeps the dot ("Report.PDF" gives ".PDF"), so it is trimmed here;
            // a null name is treated as empty and so falls under the no-extension rule.
            string extension = Path.GetExtension(FileName ?? string.Empty).TrimStart('.');
            if (extension.Length == 0)
                return this.IncludeNoExtensionFilesInList;

            // RemoveEmptyEntries skips the empty piece between doubled separators such as "docx,
            // pdf", and a null Extensions yields no entries and so no match.
            foreach (string entry in (this.Extensions ?? string.Empty).Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Leading stars are removed before leading dots, so "*.txt" and ".txt" both become
                // "txt"; an entry of just "*" or "." becomes empty and can never equal the
                // non-empty extension.
                if (string.Equals(entry.TrimStart('*').TrimStart('.'), extension, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public override string ToString()
        {
            // Only Extensions is shown, so MatchList and IncludeNoExtensionFilesInList do not
            // appear in the text.
            return ResourceText.GetString("RULE_CONDITION_LIST_ITEM_FILE_EXTENSION", this.Extensions);
        }
    }
}
