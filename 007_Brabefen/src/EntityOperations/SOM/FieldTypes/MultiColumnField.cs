/*
 * Carries a multi-column field value in its string form. The constructor stores the item version's
 * value through ToString, and the Value getter rebuilds an SPFieldMultiColumnValue from that
 * string on every read.
 */
namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    using Brabefen.Connections;
    using Brabefen.Replicator.Entities;
    using Microsoft.SharePoint;
    using System;
    using System.Text; using System.Collections; using System.Collections.Generic; using System.Linq;

    [Serializable]
    public class MultiColumnField : Field
    {
        internal MultiColumnField()
        {
        }

        internal MultiColumnField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema) : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            if ((ItemVersion != null) && (ItemVersion[SPField.InternalName] != null))
            {
                SPFieldMultiColumnValue multiColumnValue = (SPFieldMultiColumnValue)ItemVersion[SPField.InternalName];
                base.SetValue(multiColumnValue.ToString());
            }
        }

        public static implicit operator SPFieldMultiColumnValue(MultiColumnField Field)
        {
            return (SPFieldMultiColumnValue)Field.Value;
        }

        public override object Value
        {
            get
            {
                string value = null;
                try
                {
                    value = base.Value.ToString();
                }
                catch
                {
                }
                // A new object is built on each read, so edits made to a returned value are not
                // kept. If nothing is stored, ToString throws, the catch leaves value null, and
                // the object is built from null.
                return new SPFieldMultiColumnValue(value);
            }
        }
    }
}
