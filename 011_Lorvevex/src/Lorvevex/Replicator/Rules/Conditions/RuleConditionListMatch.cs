namespace Lorvevex.Replicator.Rules.Conditions
{
	#region System References
	using System;
	using System.Collections.Generic;
	using System.Xml;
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

    /// <summary>
    /// Represents a list match condition
    /// </summary>
    [Serializable()]
    public class RuleConditionListMatch : RuleConditionBase
    {
        public RuleConditionListMatch() { }
        private ListTitleOperators _listTitleOperator;

        /// <summary>
        /// The list title operator to match
        /// </summary>
        [ExportSettings()]
        public ListTitleOperators ListTitleOperator
        {
            set
            {
                this._listTitleOperator = value;
            }
            get
            {
                return this._listTitleOperator;
            }
        }    

        //Title of SharePoint List we're matching against
        private string _listTitle = string.Empty;
        private bool _listTitleCompareEnabled = true;

        /// <summary>
        /// The list title to match
        /// </summary>
        [ExportSettings]
        public string ListTitle
        {
            get {return this._listTitle;}
            set
            {
                value = value.Trim();

                if (value == string.Empty)
                {
                    throw (new ReplicatorException(ResourceText.GetString("CFGRULE_CONDITION_LIST_NAME_NOT_SPECIFIED")));
                }

                this._listTitle = value;
            }
        }

        ///<summary>
        ///Do we care (or are we checking against) the title? Used for Migration Rule-Like functioning
        ///</summary>
        [ExportSettings]
        public bool ListTitleCompareEnabled
        {
            get { return this._listTitleCompareEnabled; }
            set { this._listTitleCompareEnabled = value; }
        }

        public override bool Process(PublishServer PublishServer,
            ReplicatorSiteEntity Site, ReplicatorWebEntity Web,
            ReplicatorListEntity List, ReplicatorListItemEntity ListItem,
            Rule Rule, Event SharePointEvent)
        {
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
                            Utilities.GeneralSettings.TraceExecution("Rules", "Start - " + Rule.Name + " RuleConditionListMatch::Process");
                            if (!String.IsNullOrEmpty(this.ListTitle)) { Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListMatch::Process", "ListTitle=" + this.ListTitle, string.Empty, string.Empty); }
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListMatch::Process", "ListTitleOperator=" + this.ListTitleOperator.ToString(), string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListMatch::Process", "ListTitleCompareEnabled=" + this.ListTitleCompareEnabled.ToString(), string.Empty, string.Empty);
                        }
                        #endregion

                        result = checkList(List);
                    }
                    finally
                    {
                        #region Trace
                        if (Utilities.GeneralSettings.TraceInfo)
                        {
                            Utilities.GeneralSettings.TraceExecution("Rules", "RuleConditionListMatch::Process", "Result=" + result.ToString(), string.Empty, string.Empty);
                            Utilities.GeneralSettings.TraceExecution("Rules", "End - " + Rule.Name + " RuleConditionListMatch::Process");
                        }
                        #endregion
                    }
                }
            }
            catch { }

            return result;
        }

        // Check if the lists match
        //   List - ReplicatorListEntity object (the list we're checking against)
        protected bool checkList(ReplicatorListEntity List)
        {
            bool result = false;

            //If we don't check the List Title then anything goes
            if (!this._listTitleCompareEnabled)
                result = true;

            //if List isn't null
            if (List != null && List.GetSPList() != null && !result)
            {
                result = compareListTitle(this._listTitleOperator, List.Title, this._listTitle);
            }

            return result;
        }

        public override string ToString()
        {
            return ResourceText.GetString("RULE_CONDITION_LIST_MATCH", Utilities.StringEnum.GetStringValue(this.ListTitleOperator), this.ListTitle);
        }

        //Methods to save and load values from XML, used to store rules
        public override System.Xml.XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement Element;

            ElementName = "RuleConditionListMatchEntity";

            Element = base.SaveToXML(XmlDoc, XmlNamespace, ElementName, SchemaVersion, SaveContents);

            Element.Attributes.Append(XmlDoc.CreateAttribute("Name")).Value = this.ListTitle;
            Element.Attributes.Append(XmlDoc.CreateAttribute("ListTitleOperator")).Value = XmlConvert.ToString((short)this.ListTitleOperator);
            Element.Attributes.Append(XmlDoc.CreateAttribute("ListTitleCompareEnabled")).Value = XmlConvert.ToString(this.ListTitleCompareEnabled);

            return Element;
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            string name = Element.GetAttribute("Name");
            if (name.Trim() == string.Empty && !XmlConvert.ToBoolean(Element.GetAttribute("ListTitleCompareEnabled")))
                this._listTitle = string.Empty;
            else
                this.ListTitle = name;
            this.ListTitleOperator = (RuleConditionBase.ListTitleOperators)XmlConvert.ToInt16(Element.GetAttribute("ListTitleOperator"));
            this.ListTitleCompareEnabled = XmlConvert.ToBoolean(Element.GetAttribute("ListTitleCompareEnabled"));
        }

    }
}
