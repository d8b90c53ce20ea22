using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Drawing.Design;

using Brabefen.EntityOperations.SOM;

using Lorvevex.Replicator.Rules.Conditions;
using Lorvevex.Replicator.Utilities;

using Lorvevex.Replicator;


namespace Lorvevex.Replicator.RuleConditions
{
    [Serializable()]
    public class ColumnMatch : RuleConditionBase
    {
        #region " ENUMERATIONS "

        /// <summary>
        /// XmlSerializer stores Operator by member name, not by number, so renaming a member stops
        /// saved rules from loading, while reordering does not.
        /// </summary>
        [TypeConverter(typeof(StringEnumConverter))]
        public enum Operators
        {
            [StringValue("<")]
            LessThan = 0,

            [StringValue("<=")]
            LessThanEqual = 1,

            [StringValue("=")]
            Equal = 2,

            [StringValue(">")]
            GreaterThan = 3,

            [StringValue(">=")]
            GreaterThanEqual = 4,

            [StringValue("<>")]
            NotEqual = 5,

            [StringValue("Contains Data")]
            ContainsData = 6,

            [StringValue("Does Not Contain Data")]
            NotContainsData = 7,

            [StringValue("Contains")]
            Contains = 8,

            [StringValue("Does Not Contain")]
            NotContains = 9,

            [StringValue("Begins With")]
            BeginsWith = 10,

            [StringValue("Does Not Begin With")]
            NotBeginsWith = 11,

            [StringValue("Ends With")]
            EndsWith = 12,

            [StringValue("Does Not End With")]
            NotEndsWith = 13
        }

        #endregion " ENUMERATIONS "


        #region " PROPERTIES "

        #region " List Title "

        private ListTitleOperators _listTitleOperator;

        /// <summary>
        /// Tests whether the List Name as "Equal To", "Not Equal To", "Begins With", 
        /// "Does Not Begin With", "Ends With", "Does Not End With", "Contains",ize or 
        /// "Does Not Contain" that provided Name.
        /// </summary>
        [Category("Column Match")]
        [DefaultValue(ListTitleOperators.Equal)]
        [EditorAttribute(typeof(StringEnumConverter), typeof(UITypeEditor))]
        [XmlAttribute()]
        public ListTitleOperators ListTitleOperator
        {
            get { return _listTitleOperator; }
            set { _listTitleOperator = value; }
        }

        #endregion

        #region " ListName "

        /// <summary>
        /// XmlSerializer leaves out a value equal to DefaultValue(""), so an empty ListTitle is not
        /// written, and on reading it back the field keeps its "(ALL)" initializer.
        /// </summary>
        private string _listTitle = "(ALL)";
        /// <summary>
        /// Tests whether the List Name as "Equal To", "Not Equal To", "Begins With", 
        /// "Does Not Begin With", "Ends With", "Does Not End With", "Contains",ize or 
        /// "Does Not Contain" that provided Name.
        /// </summary>
        [Category("List Title")]
        [DefaultValue("")]
        [Localizable(true)]
        [XmlAttribute()]
        public string ListTitle
        {
            get { return _listTitle; }
            set { _listTitle = value; }
        }

        #endregion

        #region " ContentTypeName Title"

        private ListTitleOperators _contentTypeNameOperator;
        /// <summary>
        /// Tests whether the Content Type Names as "Equal To", "Not Equal To", "Begins With", 
        /// "Does Not Begin With", "Ends With", "Does Not End With", "Contains",ize or 
        /// "Does Not Contain" that provided Name.
        /// </summary>
        [Category("Column Match")]
        [DefaultValue(ListTitleOperators.Equal)]
        [EditorAttribute(typeof(StringEnumConverter), typeof(UITypeEditor))]
        [XmlAttribute()]
        public ListTitleOperators ContentTypeNameOperator
        {
            get { return _contentTypeNameOperator; }
            set { _contentTypeNameOperator = value; }
        }

        /// <summary>
        /// Same as ListTitle: an empty ContentTypeName is not serialized and comes back as "(ALL)".
        /// </summary>
        private string _contentTypeName = "(ALL)";
        /// <summary>
        /// Tests whether the List Name as "Equal To", "Not Equal To", "Begins With", 
        /// "Does Not Begin With", "Ends With", "Does Not End With", "Contains",ize or 
        /// "Does Not Contain" that provided Name.
        /// </summary>
        [Category("Content Type Name")]
        [DefaultValue("")]
        [Localizable(true)]
        [XmlAttribute()]
        public string ContentTypeName
        {
            get { return _contentTypeName; }
            set { _contentTypeName = value; }
        }

        #endregion

        #region " ColumnName "

        private string _columnName = string.Empty;
        /// <summary>
        /// Tests whether the Column Name as "Equal To", "Not Equal To", "Begins With", 
        /// "Does Not Begin With", "Ends With", "Does Not End With", "Contains",ize or 
        /// "Does Not Contain" that provided Name.
        /// </summary>
        [Category("Column Match")]
        [DefaultValue("")]
        [Localizable(true)]
        [XmlAttribute()]
        public string ColumnName
        {
            get { return _columnName; }
            set { _columnName = value; }
        }

        #endregion

        #region " Operator "

        /// <summary>
        /// Starts at Equal, matching DefaultValue, so Equal is omitted from the serialized rule.
        /// </summary>
        private Operators _operator = Operators.Equal;
        /// <summary>
        /// Condition expression :
        /// LessThan = Contains Data And ColumnValue less than "xxxx"
        /// LessThanEqual = Contains Data And ColumnValue =< "xxxx"
        /// Equal = Contains Data And ColumnValue = "xxxx"
        /// GreaterThan = Contains Data And ColumnValue > "xxxx"
        /// GreaterThanEqual = Contains Data And ColumnValue => "xxxx"
        /// NotEqual = Contains Data And ColumnValue <> "xxxx"
        /// ContainsData = Contains Data And ColumnValue Is Not Null
        /// NotContainsData = Contains Data And ColumnValue Is Not Null
        /// Contains = Contains Data And ColumnValue Like "%xxxx%"
        /// NotContains = Contains Data And ColumnValue Not Like "%xxxx%"
        /// BeginsWith = Contains Data And ColumnValue Like "xxxx%"
        /// NotBeginsWith = Contains Data And ColumnValue Not Like "xxxx%"
        /// EndsWith = Contains Data And ColumnValue Like "%xxxx"
        /// NotEndsWith = Contains Data And ColumnValue Not Like "%xxxx"
        /// </summary>
        [Category("Column Match")]
        [DefaultValue(Operators.Equal)]
        [EditorAttribute(typeof(StringEnumConverter), typeof(UITypeEditor))]
        [XmlAttribute()]
        public Operators Operator
        {
            get { return _operator; }
            set { _operator = value; }
        }

        #endregion

        #region " ColumnValue "

        private string _columnValue = string.Empty;
        /// <summary>
        /// Value to be matched using the Column condition operator.
        /// </summary>
        [Category("Column Match")]
        [DefaultValue("")]
        [Localizable(true)]
        [XmlAttribute()]
        public string ColumnValue
        {
            get { return _columnValue; }
            set { _columnValue = value; }
        }

        #endregion

        #region " " "

        /// <summary>
        /// Defaults to true with DefaultValue(true), so only a false value is written out.
        /// </summary>
        private bool _contentTypeCompareEnabled = true;
        /// <summary>
        /// Value to determine whether the Content Type comparison is
        /// enabled in the comparison rule.
        /// </summary>
        [Category("Column Match")]
        [DefaultValue(true)]
        [XmlAttribute()]
        public bool ContentTypeCompareEnabled
        {
            get { return _contentTypeCompareEnabled; }
            set { _contentTypeCompareEnabled = value; }
        }

        private bool _metadataCompareEnabled = true;
        /// <summary>
        /// Value to determine whether the Metadata comparison is
        /// enabled in the comparison rule.
        /// </summary>
        [Category("Column Match")]
        [DefaultValue(true)]
        [XmlAttribute()]
        public bool MetadataCompareEnabled
        {
            get { return _metadataCompareEnabled; }
            set { _metadataCompareEnabled = value; }
        }



        private bool _listTitleCompareEnabled = true;
        /// <summary>
        /// Value to determine whether the List Title comparison is
        /// enabled in the comparison rule.
        /// </summary>
        [Category("List Title")]
        [DefaultValue(true)]
        [XmlAttribute()]
        public bool ListTitleCompareEnabled
        {
            get { return _listTitleCompareEnabled; }
            set { _listTitleCompareEnabled = value; }
        }
        #endregion


        #endregion " PROPERTIES "


        public override bool Process(PublishServer PublishServer, Brabefen.Replicator.Entities.ReplicatorSiteEntity Site,
            Brabefen.Replicator.Entities.ReplicatorWebEntity Web, Brabefen.Replicator.Entities.ReplicatorListEntity List, Brabefen.Replicator.Entities.ReplicatorListItemEntity ListItem,
            Rule Rule, Lorvevex.Replicator.SharePointEvents.Event SharePointEvent)
        {

            bool IsMatch = false;
            // Never changed in this method; it always reaches CompareValues as true.
            bool bContentTypeMatch = true;

            try
            {
                // Only list item events can match; every other event type returns false.
                if (SharePointEvent is Lorvevex.Replicator.SharePointEvents.ListItemEvent)
                {
                    // Check for a match with this list item's parent list name must match the provided ListName (if one was provided)
                    // AND the content type must match (if one is provided)
                    IsMatch = checkListAndContentType(List);

                    if (IsMatch == true)
                    {
                        Lorvevex.Replicator.SharePointEvents.ListItemEvent listItemEvent = null;
                        // The cast cannot fail because the type was tested above.
                        listItemEvent = (Lorvevex.Replicator.SharePointEvents.ListItemEvent)SharePointEvent;

                        // Compare the column value of the list item using the selected operator
                        var SourceWeb = listItemEvent.SourceWeb;

                        // The operator is handed over as its member-name text from ToString, so
                        // renaming a member here changes what StringEnum.Parse receives.
                        IsMatch = !_metadataCompareEnabled || CompareValues(ColumnName, ColumnValue,
                            (RuleConditionBase.Operators)StringEnum.Parse(typeof(RuleConditionBase.Operators), _operator.ToString()),
                            PublishServer, Web, List, ListItem, bContentTypeMatch, Rule.CheckPreviousVersion);

                    }
                }

            }

            catch
            {
            }

            // Any exception inside the try is swallowed, and IsMatch keeps the value it held when
            // the exception was thrown.
            return IsMatch;

        }

        #region " METHODS "


        protected bool checkListAndContentType(Brabefen.Replicator.Entities.ReplicatorListEntity List)
        {
            bool IsMatch = false;
            // Both start false so each enabled check has to succeed on its own before IsMatch is
            // set.
            bool bContentTypeMatch = false;
            bool bListTitleMatch = false;

            // If List Title compare is not defined, default to a match
            if (_listTitleCompareEnabled == false)
                bListTitleMatch = true;

            // If ContentType compare is not defined, default to a match
            if (_contentTypeCompareEnabled == false)
                bContentTypeMatch = true;

            // Return true if the list is not null OR we are not supposed to check the content type or title
            if ((List != null && List.GetSPList() != null) || (!bListTitleMatch && !bContentTypeMatch))
            {
                // Match the list name, skip content type matching if no match
                if(!bListTitleMatch)  // Don't recalculate the result if it has been defined
                    bListTitleMatch = compareListTitle(_listTitleOperator, List.Title, _listTitle);

                // If List Title doesn't match, there is no point checking content type
                if(!bContentTypeMatch)  // Don't rematch 
                {
                    // Content types are scanned only after the title matched, using the title
                    // comparer with the content type operator. The first matching content type
                    // ends the scan.
                    if(bListTitleMatch == true)
                    {
                        // Loop through all content types on the Source list
                        foreach (Microsoft.SharePoint.SPContentType sourceSPct in List.GetSPList().ContentTypes)
                        {
                            // Match the content type name
                            if (compareListTitle(_contentTypeNameOperator, sourceSPct.Name, _contentTypeName) == true)
                            {
                                bContentTypeMatch = true;
                                break;
                            }
                        }
                    }
                }
            }


            // Set the return value based on whether both the list title and content type match ... whichever is required
            if (bListTitleMatch & bContentTypeMatch)
            {
                // True only when both checks pass, with a disabled check counting as passed. With
                // both disabled this holds even for a null List.
                IsMatch = true;
            }

            return IsMatch;
        }

        #endregion METHODS
    }
}
