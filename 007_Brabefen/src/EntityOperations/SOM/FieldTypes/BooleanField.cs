/*
 * Wraps a yes/no list item value as a Field: the internal constructor copies the value from a list
 * item version, CompareTo tests a rule value against it, and GetRuleValueToCompare renders it as
 * the text YES or NO. CompareTo accepts YES, NO, 1 and 0 in any letter case, plus anything
 * Convert.ToBoolean accepts, so it can read back the text GetRuleValueToCompare produces.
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

using Brabefen.Replicator;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities;



namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    [Serializable]
    public   class BooleanField : Field
    {
        #region Public Methods
        public BooleanField() { }

        /// <summary>
        /// A missing or null column value leaves the field value unset; otherwise it goes through
        /// Convert.ToBoolean, so a string column value must read true or false.
        /// </summary>
        internal BooleanField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema) : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            if (ItemVersion != null && ItemVersion[SPField.InternalName] != null)
            {
                SetValue(Convert.ToBoolean(ItemVersion[SPField.InternalName]));
            }
        }
        /// <summary>
        /// Unboxes Value, so Value must hold a bool; a null Value throws.
        /// </summary>
        public static implicit operator bool(BooleanField Field)
        {
            return ((bool)Field.Value);
        }
        #endregion
        public override int CompareTo(object obj)
        {
            int returnVal= -1;
            bool isBoolean = false;

            bool valueAsBoolean = false;

            try
            {
                if (obj != null)
                {
                    // Maps the rule's words and digits to bool before conversion, since
                    // Convert.ToBoolean rejects the strings YES and 1. A null obj skips this and
                    // counts as false.
                    if (obj.ToString().Equals("YES", StringComparison.OrdinalIgnoreCase) || obj.ToString().Equals("1", StringComparison.OrdinalIgnoreCase))
                    {
                        obj = true;
                    }
                    else if (obj.ToString().Equals("NO", StringComparison.OrdinalIgnoreCase) || obj.ToString().Equals("0", StringComparison.OrdinalIgnoreCase))
                    {
                        obj = false;
                    }

                    isBoolean = Convert.ToBoolean(obj);
                }

                valueAsBoolean = Convert.ToBoolean(Value);
                // The rule value is compared against the field value: obj "1" with Value false
                // gives true.CompareTo(false) = 1, and equal values give 0.
                returnVal = isBoolean.CompareTo(valueAsBoolean);
            }
            catch (FormatException)
            {
            }

            // Text other than YES, NO, 1, 0, true or false makes Convert.ToBoolean throw
            // FormatException, which leaves the initial -1. Other exception types are not caught
            // here.
            return returnVal;
        }

        public override string GetRuleValueToCompare(ReplicatorListItemEntity ListItem)
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Rules", "Start - BooleanField::GetRuleValueToCompare");
            }

            // A null Value falls through with the default of false, so an unset field is written as
            // "NO". A string that does not parse also yields "NO", because TryParse sets its
            // output to false.
            string valueToCompare = string.Empty;
            bool valueAsBoolean = false;


            if (Value != null)
            {
                bool.TryParse(Value.ToString(), out valueAsBoolean);
            }


            try
            {
                if (valueAsBoolean)
                {
                    valueToCompare = "YES";
                }
                else
                {
                    valueToCompare = "NO";
                }
            }
            catch
            {
            }


            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Rules", "End - BooleanField::GetRuleValueToCompare");
            }

            return valueToCompare;
        }

    }
}
