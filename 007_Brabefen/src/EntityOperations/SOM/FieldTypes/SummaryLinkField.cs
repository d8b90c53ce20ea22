/*
 * Carries a publishing summary-links field in its string form. The constructor keeps a value only
 * when the item version holds a SummaryLinkFieldValue, and Value builds a new
 * SummaryLinkFieldValue from the stored string on each read.
 */
namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    using Brabefen.Connections;
    using Brabefen.Replicator.Entities;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Publishing.Fields;
    using System;
    using System.Text; using System.Collections; using System.Collections.Generic; using System.Linq;

    [Serializable]
    public class SummaryLinkField : Field
    {
        internal SummaryLinkField()
        {
        }

        internal SummaryLinkField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema) : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            if (ItemVersion != null)
            {
                SummaryLinkFieldValue linkValue = ItemVersion[SPField.InternalName] as SummaryLinkFieldValue;
                if (linkValue != null)
                {
                    base.SetValue(linkValue.ToString());
                }
            }
        }

        public static implicit operator SummaryLinkFieldValue(SummaryLinkField Field)
        {
            return (SummaryLinkFieldValue)Field.Value;
        }

        /// <summary>
        /// A fresh object is built each time, so changes made to a returned value, including one
        /// obtained through the implicit operator, are not stored back.
        /// </summary>
        public override object Value => new SummaryLinkFieldValue((string)base.Value);
    }
}
