namespace Lorvevex.Replicator.Rules.Conditions
{
	#region System References
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Security.Cryptography;
    using System.Text;
	#endregion

	#region Brabefen References
	using Brabefen;
	using Brabefen.Replicator;
	using Brabefen.Replicator.Entities;
	using Brabefen.Entities;
    using Brabefen.EntityOperations.SOM;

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

    [Serializable()]
    public class RuleConditionListItemFileSize : RuleConditionBase
    {
        public RuleConditionListItemFileSize() { }

        private long _fileSize;
        private long _minFileSize;
        private long _maxFileSize;
        private NumericOperators _operator = NumericOperators.Equal;

        [ExportSettings()]
        public long FileSize
        {
            set
            {
                if (value >= 0 && value <= long.MaxValue)
                {
                    this._fileSize = value;
                }
                else
                {
                    throw (new ReplicatorException(ResourceText.GetString("CFGRULE_CONDITION_LISTITEM_FILESIZE_INVALIDFILESIZE")));
                }
            }
            get
            {
                return this._fileSize;
            }
        }

        [ExportSettings()]
        public long MinFileSize
        {
            set
            {
                if (value >= 0 && value <= long.MaxValue)
                {
                    this._minFileSize = value;
                }
                else
                {
                    throw (new ReplicatorException(ResourceText.GetString("CFGRULE_CONDITION_LISTITEM_FILESIZE_INVALIDFILESIZE")));
                }
            }
            get
            {
                return this._minFileSize;
            }
        }

        [ExportSettings()]
        public long MaxFileSize
        {
            set
            {
                if (value >= 0 && value <= long.MaxValue)
                {
                    this._maxFileSize = value;
                }
                else
                {
                    throw (new ReplicatorException(ResourceText.GetString("CFGRULE_CONDITION_LISTITEM_FILESIZE_INVALIDFILESIZE")));
                }
            }
            get
            {
                return this._maxFileSize;
            }
        }

        [ExportSettings()]
        public NumericOperators Operator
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

        public override bool Process(PublishServer PublishServer,
            ReplicatorSiteEntity Site, ReplicatorWebEntity Web,
            ReplicatorListEntity List, ReplicatorListItemEntity ListItem,
            Rule Rule, Event SharePointEvent)
        {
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
                            Utilities.GeneralSettings.TraceExecution("Rules", "Start - " + Rule.Name + " RuleConditionListItemFileSize::Process");
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListItemFileSize::Process", "FileSize=" + this.FileSize, string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListItemFileSize::Process", "MinFileSize=" + this.MinFileSize, string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListItemFileSize::Process", "MaxFileSize=" + this.MaxFileSize, string.Empty, string.Empty);
                        }
                        #endregion

                        ListItemEvent Event = null;
                        Event = (ListItemEvent)SharePointEvent;

                        Web VirtualWeb = Event.SourceWeb;
                        long itemFileSize = GetTotalFileSize(ListItem.GetSPListItem());
                        result = CompareNumericValue(itemFileSize, this.Operator, this.FileSize, this.MinFileSize, this.MaxFileSize);
                    }
                    finally
                    {
                        #region Trace
                        if (Utilities.GeneralSettings.TraceInfo)
                        {
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListItemFileSize::Process", "Result=" + result.ToString(), string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "End - " + Rule.Name + " RuleConditionListItemFileSize::Process");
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
            string filesize;
            switch (Operator)
            {
                case NumericOperators.Between:
                case NumericOperators.BetweenLimits:
                case NumericOperators.NotBetween:
                case NumericOperators.NotBetweenLimits:
                    filesize = (this.MinFileSize) + " and " + this.MaxFileSize;
                    break;
                default:
                    filesize = this.FileSize.ToString();
                    break;
            }

            return ResourceText.GetString("RULE_CONDITION_LIST_ITEM_FILE_SIZE", Utilities.StringEnum.GetStringValue(this.Operator), filesize);
        }
        
        public override string[] SecondaryDescription()
        {

                string[] strSecondaryDescription = new string[] { ResourceText.GetString("RULE_CONDITION_LIST_ITEM_FILE_SIZE_SECDESC") };

            return strSecondaryDescription;
        }


        private long GetTotalFileSize(Microsoft.SharePoint.SPListItem item)
        {
            long fileSize = 0; 
                try
                {
                    if (item.File != null)
                    {
                        fileSize = item.File.Length;
                    }
                    if (item.Attachments != null && item.Attachments.Count > 0)
                    {
                        foreach (string attachmentname in item.Attachments)
                        {
                            fileSize += item.ParentList.RootFolder.SubFolders["Attachments"].SubFolders[item.ID.ToString()].Files[attachmentname].Length;
                        }
                    }
                }
                catch
                {

                }
            return fileSize;
        }
    }
}
