namespace Lorvevex.Replicator.Rules.Conditions
{
	#region System References
	using System;
	using System.Collections.Generic;
	#endregion

	#region Brabefen References
    using Brabefen;
	using Brabefen.Replicator;
	using Brabefen.Replicator.Entities;
	using Brabefen.Entities;

	#if WSS
		using Brabefen.Connections.SOM;
		using Microsoft.SharePoint.WebPartPages;
		using Microsoft.SharePoint.Publishing.Fields;
		using Microsoft.SharePoint.Publishing;
		using Microsoft.SharePoint.Publishing.WebControls;
		using ExcelServer = Microsoft.Office.Excel.WebUI;
	#else
		using Microsoft.SharePoint;
		using Microsoft.SharePoint.Utilities;
		using Microsoft.SharePoint.WebControls;
	#endif

	using Lorvevex.Replicator;
	using Lorvevex.Replicator.Utilities;
	using Lorvevex.Replicator.SharePointEvents;
	#endregion

    /// <summary>
    /// Represents a list item metadata match condition
    /// </summary>
    [Serializable()]
    public class RuleConditionListItemMetadataMatch : RuleConditionBase
    {
        public RuleConditionListItemMetadataMatch(){}

        private string _columnName = string.Empty;
        private Operators _operator = Operators.Equal;        
        private string _columnValue = string.Empty;        
        private  bool _metadataCompareEnabled = true;
        private bool _checkPreviousVersion  = false; //True if 'check previous version' is selected

        /// <summary>
        /// The column name to match
        /// </summary>
        [ExportSettings()]
        public string ColumnName
        {
            set
            {
                value = value.Trim();

                if (value == string.Empty)
                {
                    throw (new ReplicatorException(ResourceText.GetString("CFGRULE_CONDITION_COLUMN_NAME_CANNOT_BE_EMPTY")));
                }

                this._columnName = value;                
            }
            get
            {
                return this._columnName;
            }
        }

        /// <summary>
        /// The column operator to match
        /// </summary>
        [ExportSettings()]
        public Operators Operator
        {
            set
            {
                this._operator = value;
            }
            get
            {
                return this._operator;
            }
        }

        /// <summary>
        /// The column value to match
        /// </summary>
        [ExportSettings()]
        public string ColumnValue
        {
            set
            {
                value = value.Trim();

                if (value == string.Empty && this._operator != Operators.ContainsData && this._operator != Operators.NotContainsData && this._operator != Operators.Exists && this._operator != Operators.DoesNotExist)
                {
                    throw (new ReplicatorException(ResourceText.GetString("CFGRULE_CONDITION_COLUMN_VALUE_CANNOT_BE_EMPTY")));
                }
                
                this._columnValue = value;                
            }
            get
            {
                return this._columnValue;
            }
        }

        [ExportSettings]
        public bool MetadataCompareEnabled
        {
            get { return this._metadataCompareEnabled; }
            set { this._metadataCompareEnabled = value; }
        }

        [ExportSettings]
        public bool CheckPreviousVersion
        {
            get { return this._checkPreviousVersion; }
            set { this._checkPreviousVersion = value; }
        }

        public override bool Process(PublishServer PublishServer,
            ReplicatorSiteEntity Site, ReplicatorWebEntity Web,
            ReplicatorListEntity List, ReplicatorListItemEntity ListItem,
            Rule Rule, Event SharePointEvent)
        {
            bool result = false;
            bool previousVersion = true;

            try
            {
                if (SharePointEvent is ListItemEvent)
                {
                    try
                    {
                        #region Trace
                        if (Utilities.GeneralSettings.TraceInfo)
                        {
                            Utilities.GeneralSettings.TraceExecution("Rules", "Start - " + Rule.Name + " RuleConditionListItemMetadataMatch::Process");
                            if (!String.IsNullOrEmpty(this.ColumnName)) { Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListItemMetadataMatch::Process", "ColumnName=" + this.ColumnName, string.Empty, string.Empty); }
                            if (!String.IsNullOrEmpty(this.ColumnValue)) { Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListItemMetadataMatch::Process", "ColumnValue=" + this.ColumnValue, string.Empty, string.Empty); }
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListItemMetadataMatch::Process", "Operator=" + this.Operator, string.Empty, string.Empty);
                        }
                        #endregion

                        ListItemEvent Event = null;
                        Event = (ListItemEvent)SharePointEvent;

                        Web VirtualWeb = Event.SourceWeb;
                        result = !this.MetadataCompareEnabled || CompareValues(this.ColumnName, this.ColumnValue, this._operator, PublishServer, Web, List, ListItem, previousVersion, this.CheckPreviousVersion);
                    }
                    finally
                    {
                        #region Trace
                        if (Utilities.GeneralSettings.TraceInfo)
                        {
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListItemMetadataMatch::Process", "Result=" + result.ToString(), string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "End - " + Rule.Name + " RuleConditionListItemMetadataMatch::Process");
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
            return ResourceText.GetString("RULE_CONDITION_LIST_ITEM_METADATA_MATCH", this.ColumnName, Utilities.StringEnum.GetStringValue(this.Operator), this.ColumnValue);
        }

        public override string[] SecondaryDescription()
        {
            if(this.CheckPreviousVersion)
            {
                string[] strSecondaryDescription = new string[] { ResourceText.GetString("RULE_CONDITION_LIST_ITEM_METADATA_MATCH_SECDESC_VERSIONING_ENABLED") };
                return strSecondaryDescription;
            }

            string[] strSecondaryDescriptionAnyUpdate = new string[] { ResourceText.GetString("RULE_CONDITION_LIST_ITEM_METADATA_MATCH_SECDESC_ANY_UPDATE") };
            return strSecondaryDescriptionAnyUpdate;
        }

    }
}
