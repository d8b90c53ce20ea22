/*
 * Carries a list item date-time value with three flags that steer time-zone handling: whether the
 * held value is UTC, whether it must be written as UTC, and whether it is an all-day event.
 * SetWSSField blanks out dates before 1900 and converts between UTC and the web's regional time
 * zone before handing off to the base. CompareTo and GetRuleValueToCompare serve rule evaluation,
 * choosing date-only or minute-level comparison from the rule text and the column's display
 * format. SaveToXML and LoadXML keep the value and both UTC flags in XML, reading either a Value
 * child or the older direct-text form.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using System.Xml;
using Brabefen.Entities;
using Lorvevex.Replicator.Utilities;

using Brabefen.Replicator;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using System.Data.SqlTypes;



namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    [Serializable]
    public   class DateTimeField : Field
    {
        #region Private Variables
        private bool _AllDayEvent = false;
        private bool _IsValueUTC = false;
        /// <summary>
        /// Persisted as the ApplyValueasUTC attribute; when true, SetWSSField converts a local
        /// value to UTC.
        /// </summary>
        private bool _Apply_as_UTC = false;
        #endregion

        #region Public Methods
        internal DateTimeField() { }

        internal DateTimeField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema) : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            // Values read from a list item version are flagged as UTC; the flag is set before
            // SetValue and is what SetWSSField later checks.
            IsValueUTC = true;
            if (ItemVersion != null && ItemVersion[SPField.InternalName] != null)
            {
                if (ItemVersion[SPField.InternalName] != null)
                {
                    SetValue(Convert.ToDateTime(ItemVersion[SPField.InternalName]));
                }
            }
        }

        /// <summary>
        /// Consulted only on the UTC-to-local path of SetWSSField, where true keeps the value
        /// unconverted; SaveToXML does not write it.
        /// </summary>
        public bool AllDayEvent
        {
            get { return _AllDayEvent; }
            set { _AllDayEvent = value; }
        }

        public bool IsValueUTC
        {
            get { return _IsValueUTC; }
            set { _IsValueUTC = value; }
        }

        public bool ApplyAsUTC
        {
            get { return _Apply_as_UTC; }
            set { _Apply_as_UTC = value; }
        }
        public override void SetWSSField()
        {
            // Null is tested first so the casts after it never unbox null. The 1900 bound also
            // covers DateTime.MinValue and SqlDateTime.MinValue (1753); any such value is written
            // as null.
            if (Value == null || DateTime.MinValue == (DateTime)this || (DateTime)this == (DateTime)SqlDateTime.MinValue || (DateTime)this.Value < new DateTime(1900, 1, 1))
            {
                SetValue(null);
            }
            else
            {
                // Three cases: ApplyAsUTC with a local value converts local to UTC; no ApplyAsUTC
                // with a UTC value that is not an all-day event converts UTC to local; every other
                // combination keeps the value as it is. The time zone is the web's regional
                // setting.
                if (ApplyAsUTC)
                { 
                    if (!IsValueUTC)
                    { 
                        SPTimeZone tz = Web.GetSPWeb().RegionalSettings.TimeZone;
                        SetValue(tz.LocalTimeToUTC((DateTime)this));
                    }
                }
                else
                {
                    if (IsValueUTC && !AllDayEvent)
                    {
                        SPTimeZone tz = Web.GetSPWeb().RegionalSettings.TimeZone;
                        SetValue(tz.UTCToLocalTime((DateTime)this));
                    }
                }
            }
            // Runs after the conversion so the base sees the adjusted or null value.
            base.SetWSSField();
        }

        public static implicit operator DateTime(DateTimeField Field)
        {
            return ((DateTime)Field.Value);
        }
        /// <summary>
        /// Returns a fixed DateOnly field definition whose DisplayName, ID, StaticName and Name
        /// attributes are empty.
        /// </summary>
        public override string XMLSchemaTemplate()
        {
            return "<Field Type=\"DateTime\" DisplayName=\"\" Required=\"FALSE\" EnforceUniqueValues=\"FALSE\" Indexed=\"FALSE\" Format=\"DateOnly\" ID=\"\" SourceID=\"{c0e1800d-6087-4604-81ac-10e4110540b5}\" StaticName=\"\" Name=\"\" ColName=\"datetime1\" RowOrdinal=\"0\"/>";
        }

        #endregion

        /// <summary>
        /// Returns the field value relative to obj, so a later field value gives a positive result.
        /// Parsing and format checks run inside a catch-all, and when Value is null none of them
        /// run, leaving isDate false and forcing a string comparison against an empty string: Value
        /// null with obj "5/1/2020" gives "".CompareTo("5/1/2020") = -1.
        /// </summary>
        public override int CompareTo(object obj)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Rules", "Start - DateTimeField::CompareTo");
                if (obj != null)
                {
                    GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "obj=" + obj.ToString());
                }
            }

            int returnVal= -1;
            bool isDate = false;

            bool dateOnly = false;

            DateTime objAsDateTime = DateTime.MinValue;
            DateTime valueToCompareAsDateTime = DateTime.MinValue;
            string valueToCompareAsString = string.Empty;

            try
            {
                if (Value != null)
                {
                    // A non-DateTime Value is left as DateTime.MinValue, and that value also keeps
                    // valueToCompareAsString empty.
                    if (Value is DateTime)
                    {
                        valueToCompareAsDateTime = (DateTime)Value;
                    }

                    if (valueToCompareAsDateTime != DateTime.MinValue)
                    {
                        valueToCompareAsString = valueToCompareAsDateTime.ToString();
                    }

                    if (obj != null)
                    {
                        // Parsed with the current culture; a rule text with no colon carries no
                        // time, so only dates are compared.
                        isDate = DateTime.TryParse(obj.ToString(), out objAsDateTime);
                        if (isDate)
                        {
                            if (!obj.ToString().Contains(":"))
                            {
                                dateOnly = true;
                            }
                        }
                    }

                    // A rule text with a time still compares dates only when the SharePoint column
                    // is set to show dates only.
                    if (!dateOnly)
                    {
                        try
                        {
                            //Check DateTimeFieldFormat
                            if (_spField != null)
                            {
                                if (_spField is SPFieldDateTime)
                                {
                                    SPFieldDateTime dtField = (SPFieldDateTime)_spField;

                                    if (GeneralSettings.TraceInfo)
                                    {
                                        GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "_spField.InternalName=" + _spField.InternalName);
                                        GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "_spField.Title=" + _spField.Title);
                                        GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "dtField.DisplayFormat=" + dtField.DisplayFormat);
                                    }


                                    if (dtField.DisplayFormat == SPDateTimeFieldFormatType.DateOnly)
                                    {
                                        dateOnly = true;
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "isDate=" + isDate.ToString());
                GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "dateOnly=" + dateOnly.ToString());

            }



            if (isDate)
            {
                #region Compare Datetime
                if (dateOnly)
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "Date Only Comparison");
                        GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "valueToCompareAsDateTime.Date=" + valueToCompareAsDateTime.Date.ToString());
                        GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "objAsDateTime.Date=" + objAsDateTime.Date.ToString());
                    }

                    // Both sides are truncated to their date, so a rule time is ignored.
                    returnVal = valueToCompareAsDateTime.Date.CompareTo(objAsDateTime.Date);
                }
                else
                {
                    // One colon means the rule gave hours and minutes, so seconds and milliseconds
                    // are cleared on both sides: rule "5/1/2020 10:30" against a timed column
                    // holding 10:30:45 on that day compares 10:30:00 with 10:30:00 and returns 0.
                    // With "10:30:15" there are two colons and the full times are compared.
                    if (obj.ToString().Split(':').Length - 1 <= 1)
                    {
                        //Enter here when only hours and min is selected
                        objAsDateTime = objAsDateTime.AddSeconds((objAsDateTime.Second * -1));
                        objAsDateTime = objAsDateTime.AddMilliseconds((objAsDateTime.Millisecond * -1));

                        valueToCompareAsDateTime = valueToCompareAsDateTime.AddSeconds((valueToCompareAsDateTime.Second * -1));
                        valueToCompareAsDateTime = valueToCompareAsDateTime.AddMilliseconds((valueToCompareAsDateTime.Millisecond * -1));
                    }

                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "Date and Time Comparison");
                        GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "valueToCompareAsDateTime=" + valueToCompareAsDateTime.ToString());
                        GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "objAsDateTime=" + objAsDateTime.ToString());
                    }

                    returnVal = valueToCompareAsDateTime.CompareTo(objAsDateTime);
                }
                #endregion
            }
            else
            {
                #region Compare String
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "Compare as string");
                    GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "valueToCompareAsString=" + valueToCompareAsString.ToString());
                    GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "obj=" + obj);
                }

                // Used when the rule value is not a date. The comparison is culture-sensitive, on
                // the field's default ToString text. A null obj compares as a null string.
                returnVal = valueToCompareAsString.CompareTo(obj == null ? null : obj.ToString());
                
                #endregion
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Rules", "DateTimeField::CompareTo", "returnVal=" + returnVal.ToString());
                GeneralSettings.TraceExecution("Rules", "End - DateTimeField::CompareTo");
            }

            return returnVal;
        }

        /// <summary>
        /// Renders the value as rule text, or null for DateTime.MinValue. Value must hold a
        /// DateTime and the column must be an SPFieldDateTime, or the casts throw.
        /// </summary>
        public override string GetRuleValueToCompare(ReplicatorListItemEntity ListItem)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Rules", "Start - DateTimeField::GetRuleValueToCompare");
            }

            string valueToCompare = string.Empty;
            DateTime valueToCompareAsDateTime = (DateTime)Value;


            if (valueToCompareAsDateTime == DateTime.MinValue)
            {
                valueToCompare = null;
            }
            else
            {
                SPFieldDateTime dtField = (SPFieldDateTime)_spField;

                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Rules", "DateTimeField::GetRuleValueToCompare", "dtField.DisplayFormat=" + dtField.DisplayFormat.ToString());

                }


                // The slash is the current culture's date separator and HH is 24-hour: 5 March
                // 2020 14:07 gives "3/05/2020 14:07" in en-US, or "3/05/2020" for a date-only
                // column. The single colon in the timed form matches the minute-level path in
                // CompareTo.
                string dateFormatMask = "M/dd/yyyy";
                if (dtField.DisplayFormat != SPDateTimeFieldFormatType.DateOnly)
                {
                    dateFormatMask = "M/dd/yyyy HH:mm";
                }

                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Rules", "DateTimeField::GetRuleValueToCompare", "dateFormatMask=" + dateFormatMask);
                }

                valueToCompare = valueToCompareAsDateTime.ToString(dateFormatMask);
            }


            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Rules", "DateTimeField::GetRuleValueToCompare", "valueToCompare=" + valueToCompare);
                GeneralSettings.TraceExecution("Rules", "End - DateTimeField::GetRuleValueToCompare");
            }

            return valueToCompare;
        }

        /// <summary>
        /// The element is built by the base under the fixed name DatetimeMetadata, and both UTC
        /// flags are written as XML booleans whatever SaveContents says.
        /// </summary>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            XmlElement ParentElement = base.SaveToXML(XmlDoc, XmlNamespace, "DatetimeMetadata", SchemaVersion, SaveContents);
            ParentElement.Attributes.Append(XmlDoc.CreateAttribute("IsValueUTC")).Value = System.Xml.XmlConvert.ToString(this._IsValueUTC);
            ParentElement.Attributes.Append(XmlDoc.CreateAttribute("ApplyValueasUTC")).Value = System.Xml.XmlConvert.ToString(this._Apply_as_UTC);
            // The value is written only when contents are requested and a value exists.
            if (SaveContents & this._value != null)
            {
                // Schema versions above 2 put the date in a namespaced Value child, reusing one if
                // the base already wrote it, so the parent's other children stay.
                if (SchemaVersion > 2)
                {
                    System.Xml.XmlElement ValueElement = null;
                    if (ParentElement["Value"] == null)
                    {
                        ValueElement = XmlDoc.CreateElement("Value", "urn:Brabefen-Entities/1");
                        ParentElement.AppendChild(ValueElement);
                    }
                    else
                    {
                        ValueElement = ParentElement["Value"];
                    }
                    // Millisecond precision with no zone suffix: 5 March 2020 14:07:09.25 becomes
                    // "2020-03-05T14:07:09.250"; whether it is UTC is carried only by the
                    // IsValueUTC attribute.
                    ValueElement.InnerText = System.Xml.XmlConvert.ToString((System.DateTime)this._value, "yyyy-MM-ddTHH:mm:ss.fff");
                }
                else
                {
                    // Setting InnerText replaces every child node of the element with this one
                    // text node.
                    ParentElement.InnerText = System.Xml.XmlConvert.ToString((System.DateTime)this._value, "yyyy-MM-ddTHH:mm:ss.fff");
                }
            }
            return ParentElement;
        }

        /// <summary>
        /// The base loader is called with contents off so it does not parse the date itself. Both
        /// UTC attributes must be present, because an empty attribute makes XmlConvert.ToBoolean
        /// throw. A child Value element is read; otherwise a value saved with schema version 2 or
        /// lower as direct element text is read.
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, false, EntityFactory);
            this._IsValueUTC = System.Xml.XmlConvert.ToBoolean(Element.GetAttribute("IsValueUTC"));
            this._Apply_as_UTC = System.Xml.XmlConvert.ToBoolean(Element.GetAttribute("ApplyValueasUTC"));
            // InnerText joins the text of all descendants, so a Value child's text counts here
            // too.
            if (LoadContents && (!string.IsNullOrEmpty(Element.InnerText)))
            {
                if (Element["Value"] != null)
                {
                    // XmlConvert.ToDateTime accepts the yyyy-MM-ddTHH:mm:ss.fff text SaveToXML
                    // writes, so saved values load back.
                    this._value = System.Xml.XmlConvert.ToDateTime(Element["Value"].InnerText);
                }
                else if (Element.ChildNodes.Count == 1 && Element.FirstChild.NodeType == XmlNodeType.Text)
                {
                    this._value = System.Xml.XmlConvert.ToDateTime(Element.InnerText);
                }
            }
        }
    }

}
