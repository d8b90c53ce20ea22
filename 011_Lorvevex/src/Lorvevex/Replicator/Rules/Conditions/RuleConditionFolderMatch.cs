/*
 * Decides whether a list item event's item lies in a given folder of its list. Process acts only
 * on a ListItemEvent. It builds the item's folder path relative to the list's root folder with
 * getFolderPath and strips the end slashes from the configured FolderPath. It then hands both
 * values, with FolderPathOperator, to compareListTitle. Any exception along the way leaves the
 * result false, and when TraceInfo is on the trace calls report the settings and the result.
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
    /// Represents a folder match condition: the path of the folder that holds the list item,
    /// relative to the list's root folder (for example "Reports/2024", empty at the root), is
    /// compared with FolderPath, without leading or trailing slashes.
    /// </summary>
    [Serializable()]
    public class RuleConditionFolderMatch : RuleConditionBase
    {
        /// <summary>
        /// Parameterless, so that RuleProvider's Activator.CreateInstance(type, true) can build it.
        /// </summary>
        public RuleConditionFolderMatch() { }

        private ListTitleOperators _folderPathOperator;
        /// <summary>
        /// Starts empty rather than null, and Process also copes with a null value set later.
        /// </summary>
        private string _folderPath = string.Empty;

        /// <summary>
        /// The folder path operator to match
        /// </summary>
        [ExportSettings()]
        public ListTitleOperators FolderPathOperator
        {
            set { this._folderPathOperator = value; }
            get { return this._folderPathOperator; }
        }

        /// <summary>
        /// The folder path to match
        /// </summary>
        [ExportSettings()]
        public string FolderPath
        {
            set { this._folderPath = value; }
            get { return this._folderPath; }
        }

        public override bool Process(PublishServer PublishServer,
            ReplicatorSiteEntity Site, ReplicatorWebEntity Web,
            ReplicatorListEntity List, ReplicatorListItemEntity ListItem,
            Rule Rule, Event SharePointEvent)
        {
            // Stays false when the event is not a ListItemEvent or when anything below throws.
            bool result = false;

            try
            {
                if (SharePointEvent is ListItemEvent)
                {
                    try
                    {
                        #region Trace
                        if (Utilities.GeneralSettings.TraceInfo)
                        {
                            Utilities.GeneralSettings.TraceExecution("Rules", "Start - " + Rule.Name + " RuleConditionFolderMatch::Process");
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionFolderMatch::Process", "FolderPath=" + this.FolderPath, string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionFolderMatch::Process", "FolderPathOperator=" + this.FolderPathOperator.ToString(), string.Empty, string.Empty);
                        }
                        #endregion

                        // Only slashes at the ends of FolderPath are removed, so "/Reports/2024/"
                        // becomes "Reports/2024" to line up with getFolderPath's output; how the
                        // two are compared is left to compareListTitle.
                        result = compareListTitle(this.FolderPathOperator, getFolderPath(ListItem.GetSPListItem()), (this.FolderPath ?? string.Empty).Trim('/'));
                    }
                    finally
                    {
                        #region Trace
                        // Runs in finally so the result is traced even when the comparison throws,
                        // before the outer catch swallows the exception.
                        if (Utilities.GeneralSettings.TraceInfo)
                        {
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionFolderMatch::Process", "Result=" + result.ToString(), string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "End - " + Rule.Name + " RuleConditionFolderMatch::Process");
                        }
                        #endregion
                    }
                }
            }
            catch { }

            return result;
        }

        // The item's folder relative to the list's root folder: "Shared Documents/A/B/file.docx"
        // gives "A/B".
        private static string getFolderPath(Microsoft.SharePoint.SPListItem Item)
        {
            // Both URLs lose their end slashes so that the prefix test and the cut below line up,
            // and the folder is everything before the last slash of the item URL.
            string itemUrl = Item.Url.Trim('/');
            string rootUrl = Item.ParentList.RootFolder.Url.Trim('/');

            int slash = itemUrl.LastIndexOf('/');
            string folderUrl = slash < 0 ? string.Empty : itemUrl.Substring(0, slash);

            // The root prefix is matched without regard to case, and an item directly in the root
            // yields just the root URL here, which becomes empty. A folder that does not start
            // with the root URL is returned as it stands, minus its end slashes.
            if (folderUrl.StartsWith(rootUrl, StringComparison.OrdinalIgnoreCase))
                folderUrl = folderUrl.Substring(rootUrl.Length);

            return folderUrl.Trim('/');
        }

        public override string ToString()
        {
            // Shows FolderPath as stored, before the slash trimming that Process applies.
            return ResourceText.GetString("RULE_CONDITION_FOLDER_MATCH", Utilities.StringEnum.GetStringValue(this.FolderPathOperator), this.FolderPath);
        }
    }
}
