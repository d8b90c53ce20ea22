/*
 * Carries a list item's content approval status through capture, XML save and load, and
 * write-back. The constructor reads the status, the value is held as an SPModerationStatusType,
 * and SetWSSField writes it onto the target item's moderation information.
 */
namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    using Brabefen.Connections;
    using Brabefen.Entities;
    using Brabefen.Replicator;
    using Brabefen.Replicator.Entities;
    using Microsoft.SharePoint;
    using System;
    using System.Xml;
    using System.Text; using System.Collections; using System.Collections.Generic; using System.Linq;

    [Serializable]
    public class ModStatField : Field
    {
        internal ModStatField()
        {
        }

        internal ModStatField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema) : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            if (ItemVersion != null)
            {
                // The status is read from ItemVersion.ListItem, so it is the item's current
                // moderation information and not a value stored with this version.
                base.SetValue(ItemVersion.ListItem.ModerationInformation.Status);
            }
        }

        public override int CompareTo(object obj)
        {
            SPModerationStatusType currentStatus = (SPModerationStatusType)this.Value;
            // obj's text is parsed case-insensitively as an enum name or number. The result is 0
            // when both statuses match and 1 otherwise, so it reports equality, not order. For
            // example, Approved against "approved" gives 0.
            SPModerationStatusType otherStatus = (SPModerationStatusType)Enum.Parse(typeof(SPModerationStatusType), obj.ToString(), true);
            if (currentStatus == otherStatus)
            {
                return 0;
            }
            return 1;
        }

        public static implicit operator SPModerationStatusType(ModStatField Field)
        {
            return (SPModerationStatusType)Field.Value;
        }

        public override void SetWSSField()
        {
            this.Item.ModerationInformation.Status = (SPModerationStatusType)this.Value;
        }

        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
        {
            return base.SaveToXML(XmlDoc, XmlNamespace, "ModerationStatusMetadata", SchemaVersion, SaveContents);
        }

        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
        {
            base.LoadXML(Element, false, EntityFactory);

            if ((LoadContents && !string.IsNullOrEmpty(Element.InnerText)) && (Element["Value"] != null))
            {
                // The Value child's text is parsed case-sensitively, and a name that matches no
                // member throws.
                this._value = Enum.Parse(typeof(SPModerationStatusType), Element["Value"].InnerText);
            }
        }
    }
}
