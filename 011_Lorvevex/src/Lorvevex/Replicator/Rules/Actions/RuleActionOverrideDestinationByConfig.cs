using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections;
using Microsoft.SharePoint;
using Brabefen.Connections;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations;
using Brabefen.EntityOperations.SOM;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Rules.Actions {
    /// <summary>
    /// Rule action that picks an event's destinations by looking up rows in a configuration list.
    /// The rows are matched against the source item's column values, and each matching row's
    /// connection and group columns supply the destination names.
    /// </summary>
    [Serializable]
    public class RuleActionOverrideDestinationByConfig : RuleActionBase {
        /// <summary>
        /// The StringValue text on each member is its display label. Only the six comparison
        /// operators can be checked through CAML; the text operators are evaluated in code after
        /// the query returns.
        /// </summary>
        public enum Operators {
            [StringValue("is less than")]
            LessThan,
            [StringValue("is less than or equal to")]
            LessThanEqual,
            [StringValue("is equal to")]
            Equal,
            [StringValue("is greater than")]
            GreaterThan,
            [StringValue("is greater than or equal to")]
            GreaterThanEqual,
            [StringValue("is not equal to")]
            NotEqual,
            [StringValue("contains")]
            Contains,
            [StringValue("does not contain")]
            NotContains,
            [StringValue("begins with")]
            BeginsWith,
            [StringValue("does not begin with")]
            NotBeginsWith,
            [StringValue("ends with")]
            EndsWith,
            [StringValue("does not end with")]
            NotEndsWith,
            [StringValue("is not empty")]
            IsNotEmpty
        }

        private string _listTitle = string.Empty;
        private string _webSiteURL = string.Empty;
        private string _connectionColumnName = string.Empty;
        private string _groupColumnName = string.Empty;
        private ArrayList _configListMappings = new ArrayList();
        /// <summary>
        /// When true and no row matches, the event's original specific server is put back. When
        /// false, an unmatched event is pinned to "-1", which stops it from going to every
        /// destination.
        /// </summary>
        private bool _sendAllWhenNoMatch = true;
        private bool _deleteListItemsAfterMatch = false;

        #region Public Properties
        [ExportSettings]
        public string ListTitle {
            get {
                return _listTitle;
            }
            set {
                _listTitle = value;
            }
        }

        [ExportSettings]
        public string WebSiteURL {
            get {
                return _webSiteURL;
            }
            set {
                _webSiteURL = value;
            }
        }

        [ExportSettings]
        public string ConnectionColumnName {
            get {
                return _connectionColumnName;
            }
            set {
                _connectionColumnName = value;
            }
        }

        [ExportSettings]
        public string GroupColumnName {
            get {
                return _groupColumnName;
            }
            set {
                _groupColumnName = value;
            }
        }

        [ExportSettings]
        public ArrayList ConfigListMappings {
            get {
                return _configListMappings;
            }
            set {
                _configListMappings = value;
            }
        }

        [ExportSettings]
        public bool SendAllWhenNoMatch {
            get {
                return _sendAllWhenNoMatch;
            }
            set {
                _sendAllWhenNoMatch = value;
            }
        }

        [ExportSettings]
        public bool DeleteListItemsAfterMatch {
            get {
                return _deleteListItemsAfterMatch;
            }
            set {
                _deleteListItemsAfterMatch = value;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns null when no URL is set or the server is not an SPPublishServer. The same URL is
        /// used both to locate the site and to locate the web within it. A missing list title also
        /// gives null.
        /// </summary>
        private ReplicatorListEntity getConfigList(PublishServer PublishServer) {
            ReplicatorListEntity configList = null;
            Site site = null;
            Web web = null;

            if (!string.IsNullOrEmpty(_webSiteURL)) {
                if (PublishServer is SPPublishServer) {
                    #region SPPublishServer
                    SPPublishServer sp = (SPPublishServer)PublishServer;
                    site = sp.Sites.GetSiteByURL(_webSiteURL, false);
                    web = site.AllWebs.GetWebByURL(_webSiteURL);

                    if (!string.IsNullOrEmpty(ListTitle)) {
                        configList = web.Lists[ListTitle];
                    }
                    #endregion
                }
            }
            return configList;
        }

        /// <summary>
        /// Returns the configuration rows that satisfy every mapping. Any exception is swallowed
        /// and leaves whatever had been collected so far, so a failure looks the same as having
        /// fewer matches.
        /// </summary>
        private ArrayList findMatches(IConnection Connection, ReplicatorWebEntity Web, ReplicatorListEntity configList, ReplicatorListItemEntity ListItem) {
            ArrayList result = new ArrayList();

            try {
                ArrayList configListEntries;

                SPQuery configListQuery = new SPQuery();
                // The CAML query narrows the rows by the mappings that can be expressed in CAML.
                // The mappings that cannot are returned through configListEntries and checked row
                // by row below.
                configListQuery.Query = prepareQueryForConfigListItems(out configListEntries);

                SPListItemCollection items = null;
                // Only get the items from the Config list that could be a possible match.
                // The rest are in the config.
                if ((Regex.Match(configListQuery.Query, @"<Where>(.+)</Where>").Success)) {
                    items = configList.GetItems(configListQuery);
                }
                else {
                    // If there's no actual query, just get the whole list
                    items = configList.GetAllItems();
                }

                foreach (SPListItem item in items) {
                    // A row with no post-processed mappings, or whose mapped columns are all
                    // empty, counts as a match.
                    bool match = true;
                    foreach (RuleConfigListEntry configListEntry in configListEntries) {
                        #region Raison D'etre
                        // We have just gotten back a list of items from the SPQuery above.
                        // The SPQuery limits itself by the only fields that it can use definitively.
                        // SPQuery can't compare a string v. string (LessThan, LessThanEqual, GreaterThan,
                        // GreaterThanEqual) or if one field contains a subset of another field 
                        // (Contains, NotContains, BeginsWith, NotBeginsWith, EndsWith, NotEndsWith).
                        //
                        // When there's multiple SharePoint field types or when the string is too complex
                        // in nature I opted to do a comparison on the objects instead of strings.  What
                        // this does is allow me to hand the SharePoint Library Items data type back in
                        // and it will extract for me the ID, as in the case of a lookup field type, and
                        // do the comparision against the ID, to be another example, another, if the
                        // SharePoint field is a DateTime, it will extract the date and do a comparison
                        // inspecting for that.
                        //
                        // The reason why I didn't extract the ID and do a compare against the string's
                        // ID from the ConfigList is because this approach is already setup to work, has
                        // already been tested, and will do the job just fine with comparing the object
                        // (SPListItem[columnName]) instead.
                        #endregion
                        // Make sure the Config List has the Column Name who's value we're looking for in Item that was
                        // sent into us.  If not, skip this whole evaluation, as the Source List and Config List must
                        // have the same field name.
                        if (item[configListEntry.ConfigListColumn] != null) {
                            // This way it loads the list columns into a ReplicatorListEntity and we can get the field type
                            // of the column.  Why not just use item.Fields[]?  Because item.Field[] doesn't get you
                            // The exact field type.
                            ReplicatorListItemEntity ListItemConfigList = new ReplicatorListItemEntity();
                            ListItemConfigList.SetSPListItem(configList, item);

                            Field configListField = FieldFactory.Create(Connection, Web, configList.GetFields()[configListEntry.ConfigListColumn], ListItemConfigList, false, null);

                            // This is the info that we'll use to base the comparison on.
                            string listItemValue = (configListField.RuleValue != null) ? configListField.RuleValue.ToString() : string.Empty;

                            // Now, determine the value of the column value we're seeing the match against.
                            string itemValue = (configListEntry.Field.RuleValue != null) ? configListEntry.Field.RuleValue.ToString() : string.Empty;
                            string columnTitle = configListEntry.ColumnTitle;
                            bool processPublishedOnly = true;
                            bool checkPreviousVersion = false;

                            // The comparison looks up columnTitle on the source item's list and
                            // compares that field with the configuration row's value. The two flag
                            // arguments are passed through and not used by compareValues.
                            match = compareValues(columnTitle, listItemValue, configListEntry.Operator, Connection, configList.ParentWeb, ListItem.ParentList,
                                ListItem, processPublishedOnly, checkPreviousVersion);
                            
                            // If any of these statements fail, then there's no point in processing anything else because we want
                            // ALL of these to pass in order to accept as a valid match.
                            if (!match) break;
                        }
                    }
                    if (match) result.Add(item);
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Builds the CAML Where clause. With more than one CAML condition they are wrapped in nested
        /// Ands of two. For example, mappings A and B give &lt;Where&gt;&lt;And&gt;A
        /// B&lt;/And&gt;&lt;/Where&gt;.
        /// </summary>
        private string prepareQueryForConfigListItems(out ArrayList OperatorsToPostProcess) {
            OperatorsToPostProcess = new ArrayList();
            string query = "<Where>";

            // The And wrappers are decided by how many mappings produce CAML, and each And holds
            // exactly two conditions.
            List<string> conditions = new List<string>();
            foreach (RuleConfigListEntry config in ConfigListMappings) {
                string columnType = config.ConfigListField.FieldType.ToString();
                if (!string.IsNullOrEmpty(config.OperatorToSPQueryType)) {
                    string itemValue = (config.Field.RuleValue != null) ? config.Field.RuleValue.ToString() : string.Empty;
                    conditions.Add(config.Field.SPQueryRuleValue(config.OperatorToSPQueryType, config.ConfigListField.Name, columnType));
                }
                else {
                    // Mappings with no CAML operator are sent to post-processing and evaluated in
                    // findMatches.
                    OperatorsToPostProcess.Add(config);
                }
            }
            string combined = string.Empty;
            for (int i = 0; i < conditions.Count; i++) {
                combined = (i == 0) ? conditions[i] : "<And>" + combined + conditions[i] + "</And>";
            }
            query += combined;
            query += "</Where>";
            return query;
        }

        /// <summary>
        /// Compares the field ColumnName on ListItem with ColumnValue using Operator. The numeric
        /// operators use Field.CompareTo, where a negative result means the item's value is
        /// smaller. The text operators do an ordinal, case-sensitive substring search.
        /// </summary>
        private bool compareValues(string ColumnName, string ColumnValue, Operators Operator, IConnection Connection, ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem, bool ProcessPublishedOnly, bool CheckPreviousVersion) {
            bool match = false;
            bool foundInternalCol = false;
            string colValue = string.Empty;
            int intCompareValue = -1;
            SPField column = null;
            Field columnDC = null;

            #region Figure out the proper name in which to get the column value
            // The compare due to assumptions test has you pass in the display name, so we attempt to get the internal name off the display name.
            // This can return null under the following scenarios:
            // 1) The list column is broken
            // 2) The display name is not equal to the internal name, and the column was renamed after Target/Source List was created.
            try {
                // The column is looked up by display name first, then by internal name, and any
                // exception is treated as not found.
                column = List.GetFields()[ColumnName];
            }
            catch { }

            if (column == null) {
                // The above method didn't work.  The ColumnName object we passed in is actually the internal name, and the above method only works with the display
                // name, so we try this method, if that one fails, we flag the fact we couldn't get the column name off the ColumnName string passed in, so that we
                // can skip the actual column checking part of this loop, and move to the next passed in column name. 
                try {
                    column = List.GetFields().GetFieldByInternalName(ColumnName);
                }
                catch { }
            }

            if (column != null) {
                columnDC = FieldFactory.Create(Connection, Web, column, ListItem, false, null);
            }
            #endregion

            #region determine if we found the items internal column name.  If so, get its value
            if (columnDC != null) {
                foundInternalCol = true;
            }

            if (foundInternalCol) {
                // The comparison result is computed once and shared by all six ordering operators.
                intCompareValue = columnDC.CompareTo(ColumnValue);

                try {
                    if ((columnDC.RuleValue != null) && (columnDC.RuleValue.ToString().Length > 0)) {
                        colValue = columnDC.RuleValue.ToString();

                        try {
                            if (column is SPFieldMultiLineText) {
                                SPFieldMultiLineText field = (SPFieldMultiLineText)column;
                                // Multi-line text is replaced by its plain-text form, so the text
                                // operators do not match against markup.
                                colValue = field.GetFieldValueAsText(ListItem.GetFieldValue(ColumnName));
                            }
                        }
                        catch { }

                        // Multi-value fields are compared with their ";#" separators removed, so
                        // for example "a;#b" becomes "ab".
                        if (columnDC.ContainsMultipleValues) { colValue = colValue.Replace(";#", ""); }
                    }
                }
                catch { }
            }
            #endregion 
            
            #region The Meat of the area where the comparisons are being made
            // When the column cannot be found, only the negated operators match. Every positive
            // test fails.
            if (!foundInternalCol) {
                // The column name that was passed in couldn't be found on the item passed in.
                // This can happen when we type the wrong column name into the editor, or when the column is broken, 
                // or when the column exists on the ConfigList but not the target.
                if (Operator == Operators.NotEqual || 
                    Operator == Operators.NotContains || 
                    Operator == Operators.NotBeginsWith || 
                    Operator == Operators.NotEndsWith) {
                    match = true;
                }
            }
            else {
                switch (Operator) {
                    case Operators.LessThan:
                        match = (intCompareValue < 0);
                        break;
                    case Operators.LessThanEqual:
                        match = (intCompareValue <= 0);
                        break;
                    case Operators.Equal:
                        match = (intCompareValue == 0);
                        break;
                    case Operators.NotEqual:
                        match = (intCompareValue != 0);
                        break;
                    case Operators.GreaterThan:
                        match = (intCompareValue > 0);
                        break;
                    case Operators.GreaterThanEqual:
                        match = (intCompareValue >= 0);
                        break;
                    case Operators.Contains:
                        // An empty item value never matches any text operator, including the
                        // negated ones.
                        if ((colValue != null) && (colValue.Length > 0)) {
                            if (colValue.IndexOf(ColumnValue) > -1) {
                                match = true;
                            }
                        }
                        break;
                    case Operators.NotContains:
                        if ((colValue != null) && (colValue.Length > 0)) {
                            if (colValue.IndexOf(ColumnValue) <= -1) {
                                match = true;
                            }
                        }
                        break;
                    case Operators.BeginsWith:
                        if ((colValue != null) && (colValue.Length > 0)) {
                            if (colValue.IndexOf(ColumnValue) == 0) {
                                match = true;
                            }
                        }
                        break;
                    case Operators.NotBeginsWith:
                        if ((colValue != null) && (colValue.Length > 0)) {
                            if (colValue.IndexOf(ColumnValue) != 0) {
                                match = true;
                            }
                        }
                        break;
                    case Operators.EndsWith:
                        if ((colValue != null) && (colValue.Length > 0)) {
                            if ((colValue.Length >= ColumnValue.Length)) {
                                int iIndex = colValue.Length - ColumnValue.Length;
                                if (colValue.LastIndexOf(ColumnValue) == iIndex) {
                                    match = true;
                                }
                            }
                        }
                        break;
                    case Operators.NotEndsWith:
                        if ((colValue != null) && (colValue.Length > 0)) {
                            // A value shorter than ColumnValue cannot end with it, so it matches.
                            if ((colValue.Length >= ColumnValue.Length)) {
                                int iIndex = colValue.Length - ColumnValue.Length;
                                if (colValue.LastIndexOf(ColumnValue) != iIndex) {
                                    match = true;
                                }
                            }
                            else {
                                match = true;
                            }
                        }
                        break;
                    case Operators.IsNotEmpty:
                        match = ((colValue != null) && (colValue.Length > 0));
                        break;
                    default:
                        break;
                }
            }
            #endregion 
            
            return match;
        }

        /// <summary>
        /// Replaces the event's destinations with those named by the matching configuration rows,
        /// then decides where an unmatched event goes according to SendAllWhenNoMatch.
        /// </summary>
        public override void Execute(PublishServer PublishServer, ReplicatorSiteEntity Site, ReplicatorWebEntity Web, ReplicatorListEntity List, ReplicatorListItemEntity ListItem, Rule Rule, RuleAction RuleAction, SharePointEvents.Event SharePointEvent) {
            #region Determine whether we can execute this action
            // Previously when this rule action was used in the "Launching Event" context,
            // it would never find Config List entries from the previous version because
            // that version had no columns populated for that item.  Version returned for
            // a launching event is 0.  We are going to check this here and skip the Execute
            // action on that options if that's the case.
            bool executeAction = true;

            // These three event types skip the whole action. No rule status is recorded and the
            // destinations are left unchanged.
            if (SharePointEvent.EventTypeId == (int)EventTypes.FileCheckIn || 
                SharePointEvent.EventTypeId == (int)EventTypes.FileVersionDeleted || 
                SharePointEvent.EventTypeId == (int)EventTypes.FileRetracted) {
                executeAction = false;
            }
            #endregion

            if (executeAction) {
                bool matched = false;
                string initialSpecificServer = string.Empty;
                base.AddRuleStatus(SharePointEvent, Rule, this, Rule.Name, RuleAction);

                // Let's first check to see if this Rule has a SpecificServer defined
                // when that RuleAction came in.  If so, we prime the ConnectionCache
                // and GroupCache with the ONLY Group and Connection we want added
                // to the SharePointEvent.  End result of which, this event can go
                // to 1 and only 1 destination.
                if (!string.IsNullOrEmpty(SharePointEvent.SpecificServer)) {
                    loadSpecificConnectionsAndGroups(SharePointEvent.SpecificServer);
                    initialSpecificServer = SharePointEvent.SpecificServer;
                    // The specific server is cleared so that the no-match handling below can tell
                    // whether a specific server was set again during this run. It is restored from
                    // initialSpecificServer only when there is no match and SendAllWhenNoMatch is
                    // on.
                    SharePointEvent.SpecificServer = string.Empty;
                }

                // 1. Retrieve the Config List object from the Web Site URL and GUID.
                ReplicatorListEntity configList = getConfigList(PublishServer);

                if (configList != null && ListItem != null) {

                    #region Load up the column type for each option
                    ArrayList configListItems = new ArrayList();
                    // Each mapping is filled with the source item's field and value and with the
                    // configuration column's field before the query is built, because
                    // prepareQueryForConfigListItems and findMatches read those members. A mapping
                    // whose column is not found keeps whatever values it already held.
                    foreach (RuleConfigListEntry configListMapping in ConfigListMappings) {
                        // This way it loads the list columns into a ReplicatorListEntity and we can get the field type
                        // of the column.  SPListItem.Fields[] won't get you the proper field type, because it
                        // automatically translates some fields.
                        // Why do I get the ListItem Column first?  Because if this Column is Managed Metadata, I need the ListItem
                        // (which is the source items the rules are executing against) capability to extract from that SPListItem
                        // the proper string value for the above SPQuery.
                        SPField spFieldSourceList = Field.FindField(List, configListMapping.ColumnTitle);
                        if (spFieldSourceList != null) {

                            // Load field value for item in ListItem.
                            Field fieldSourceList = FieldFactory.Create(PublishServer.Connection, Web, spFieldSourceList, ListItem, false, null);
                            configListMapping.Field = fieldSourceList;
                            configListMapping.ListItemValue = fieldSourceList.RuleValue;
                        }

                        // Load the Config List now
                        SPField spFieldConfigList = Field.FindField(configList, configListMapping.ConfigListColumn);
                        if (spFieldConfigList != null) {
                            Field fieldConfigList = FieldFactory.Create(PublishServer.Connection, Web, spFieldConfigList, false, null);
                            configListMapping.ConfigListField = fieldConfigList;
                        }
                    }
                    #endregion 
                    
                    ArrayList itemMatches = new ArrayList();
                    // An empty configuration list skips matching, and the event then follows the
                    // no-match path.
                    if (configList.GetAllItems().Count > 0) {
                        itemMatches = findMatches(PublishServer.Connection, Web, configList, ListItem);
                    }

                    if (itemMatches != null && itemMatches.Count > 0) {
                        matched = true;
                        #region If we have found a config item match
                        foreach (SPListItem itemMatch in itemMatches) {
                            try {
                                // Each matching row can name several connections and groups. A
                                // failure on one row's column is swallowed, so the other rows are
                                // still applied.
                                if (!string.IsNullOrEmpty(ConnectionColumnName)) {
                                    // How this works is we retrieve exactly what the SPListItem had as the value
                                    // for ConnectionColumnName.
                                    ArrayList lstConnectionValue = getColumnValue(itemMatch, ConnectionColumnName);
                                    if (lstConnectionValue != null && lstConnectionValue.Count > 0) {
                                        foreach (string connectionValue in lstConnectionValue) {
                                            AddConnection(PublishServer, connectionValue);
                                        }
                                    }
                                }
                            }
                            catch { }

                            try {
                                if (!string.IsNullOrEmpty(GroupColumnName)) {
                                    // How this works is we retrieve exactly what the SPListItem had as the value
                                    // for GroupColumnName.
                                    ArrayList lstGroupValue = getColumnValue(itemMatch, GroupColumnName);
                                    if (lstGroupValue != null && lstGroupValue.Count > 0) {
                                        // NOTE: GroupCache already contains the correct Server Type, they would be
                                        // CDS or other options, we do NOT want the Server Type extracted out of the
                                        // formula used to extract the Group Name, so we must disassociate the two
                                        // at this point and just get the Group Name.
                                        foreach (string groupValue in lstGroupValue) {
                                            AddGroup(PublishServer, groupValue);
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                        // Delete the ConfigList connection matches
                        if (this.DeleteListItemsAfterMatch) {
                            // Matching rows are deleted only after every row's destinations have
                            // been added. A failed delete is logged as a warning and does not stop
                            // the remaining deletes.
                            foreach (SPListItem itemMatch in itemMatches) {
                                try {
                                    configList.GetAllItems().DeleteItemById(itemMatch.ID);
                                }
                                catch (Exception e) {
                                    ReplicatorException.LogException(
                                        e,
                                        "RuleActionOverrideDestinationByConfig",
                                        string.Format("RULE_ACTION_OVERRIDE_DEST_BY_CFG_ERR_DELETING_MATCHED_ITEMS", (!string.IsNullOrEmpty(itemMatch.Title)) ? itemMatch.Title : itemMatch.ID.ToString(), configList.Title),
                                        ReplicatorException.Level.Warning);
                                }
                            }
                        }
                        #endregion
                    }
                }

                // Update the Connection and Group identity information on the event.
                UpdateConnectionInformation(SharePointEvent);

                #region No Match Handling
                // If specific server was in the event the chances are we're not going to find
                // more than one match in the config list so I think it's safe to do this:
                if (SendAllWhenNoMatch == true && matched == false) {
                    if (string.IsNullOrEmpty(SharePointEvent.SpecificServer)) {
                        SharePointEvent.SpecificServer = initialSpecificServer;
                    }
                }
                else {
                    if (string.IsNullOrEmpty(SharePointEvent.SpecificServer)) {
                        // We want to force this into a new server in case the default rule has the send all.
                        SharePointEvent.SpecificServer = "-1";
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Splits a configuration cell into destination names. The separator is chosen from the
        /// first one present, in the order ';', ',', then line breaks. For example, "A;B" gives A
        /// and B. Multi-choice cells are split by choice instead. Entries are not trimmed, so "A,
        /// B" gives "A" and " B".
        /// </summary>
        private ArrayList getColumnValue(SPListItem spListItem, string columnName) {
            ArrayList lstConnectionValue = new ArrayList();
            // The issue here is that the SPListItem.Fields[...] will not actually get you the correct field type.
            SPField column = spListItem.Fields[columnName];

            string val = "";
            char delimiter = ' ';

            if (column != null) {
                if (column is SPFieldMultiLineText) {
                    // In this region, the ConnectionCache object may not have a Server Type, because the GetValue() for
                    // this is what provides that value.  Why only for MultiLine region?  Because this is the only region that
                    // this particular process has been reliably reproduced.  See test case testRuleOverrideConnectionByConfigActionByConfigLookupValueMultipleFormulas
                    val = column.GetFieldValueAsText(spListItem[column.Id]);
                }
                else if (column is SPFieldMultiChoice) {
                    if (spListItem[column.Id] != null) {
                        // A multichoice field returns its choices separated by semicolons.
                        string spListItemValues = spListItem[column.Id].ToString();
                        SPFieldMultiChoiceValue choice = new SPFieldMultiChoiceValue(spListItemValues);
                        // Run through each choice to pick out the value of what this choice is.
                        for (int i = 0; i < choice.Count; i++) {
                            lstConnectionValue.Add(choice[i].ToString());
                        }
                    }
                }
                else {
                    // In this region, the ConnectionCache object may not have a Server Type, because the GetValue() for
                    // this is what provides that value.
                    // In the case of lookup fields, this returns the display text, which may not contain the identities
                    // needed to match the connections.  This is a fallback for column types not handled above.
                    if (spListItem[column.Id] != null) {
                        val = spListItem[column.Id].ToString();
                    }
                }
                // Only one delimiter is used, so a value such as "A;B,C" is split on ';' alone and
                // gives A and B,C.
                if (!string.IsNullOrEmpty(val)) {
                    if (val.Contains(";")) {
                        delimiter = ';';
                    }
                    else if (val.Contains(",")) {
                        delimiter = ',';
                    }
                    else if (val.Contains("\r\n")) {
                        delimiter = ';';
                        val = val.Replace("\r\n", ";");
                    }

                    if (delimiter != ' ') {
                        string[] lstValues = val.Split(delimiter);

                        if (lstValues.Length > 1) {
                            foreach (string valueInList in lstValues) {
                                lstConnectionValue.Add(valueInList);
                            }
                        }
                        else {
                            lstConnectionValue.Add(val);
                        }
                    }
                    else {
                        lstConnectionValue.Add(val);
                    }
                }
            }
            return lstConnectionValue;
        }

        /// <summary>
        /// Each child node becomes one mapping, which is appended to the existing list rather than
        /// replacing it.
        /// </summary>
        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings) {
            base.ImportSettings(xmlNS, Node, ImportSettings);

            if (Node != null) {
                XmlNode nodeConfigListMappings = RetrieveChildNodeFromNode(xmlNS, "Rep:ConfigListMappings", Node);

                if (nodeConfigListMappings != null) {
                    foreach (XmlNode child in nodeConfigListMappings.ChildNodes) {
                        RuleConfigListEntry configListEntry = new RuleConfigListEntry();
                        configListEntry.ImportSettings(xmlNS, child, ImportSettings);
                        if (_configListMappings == null) {
                            _configListMappings = new ArrayList();
                        }
                        _configListMappings.Add(configListEntry);
                    }
                }
            }
        }

        public override string ToString() {
            return ResourceText.GetString("RULE_ACTION_OVERRIDE_DESTINATION_BY_CFG");
        }

        public List<string> GetMappings() {
            List<string> mappings = new List<string>();
            foreach (RuleConfigListEntry conEntry in _configListMappings) {
                mappings.Add(conEntry.ToString());
            }
            return mappings;
        }

        /// <summary>
        /// Returns five lines in a fixed order: lookup list path, group column, connection column,
        /// no-match behaviour, and delete-after-match behaviour.
        /// </summary>
        public override string[] SecondaryDescription() {
            string[] description = new string[5];
            description[0] = ResourceText.GetString("RULE_ACTION_OVERRIDE_DEST_BY_CFG_SECDESC_LOOKUP_LIST", WebSiteURL.TrimEnd('/') + "/" + ListTitle);
            description[1] = ResourceText.GetString("RULE_ACTION_OVERRIDE_DEST_BY_CFG_SECDESC_COL_GROUP_NAME", GroupColumnName);
            description[2] = ResourceText.GetString("RULE_ACTION_OVERRIDE_DEST_BY_CFG_SECDESC_COL_CONN_NAME", ConnectionColumnName);
            if (SendAllWhenNoMatch == true) {
                description[3] = ResourceText.GetString("RULE_ACTION_OVERRIDE_DEST_BY_CFG_SECDESC_NO_MATCH_SEND_ALL");
            }
            else {
                description[3] = ResourceText.GetString("RULE_ACTION_OVERRIDE_DEST_BY_CFG_SECDESC_NO_MATCH_NO_REPLICATE");
            }
            if(DeleteListItemsAfterMatch == false){
                description[4] = ResourceText.GetString("RULE_ACTION_OVERRIDE_DEST_BY_CFG_SECDESC_ON_MATCH_DO_NOT_DELETE_ITEMS");
                
            }else{
                description[4] = ResourceText.GetString("RULE_ACTION_OVERRIDE_DEST_BY_CFG_SECDESC_ON_MATCH_DELETE_ITEMS");
            }
            return description;
        }
        #endregion
    }
}
