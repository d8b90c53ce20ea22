/*
 * Holds a list item's content type ID as text and, on read, resolves it against the content types
 * of the item's parent list. The constructor records the content type name beside the ID, and the
 * Value getter uses that name as a second lookup when the ID does not resolve, returning the ID of
 * whatever content type it finds.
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

namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    [Serializable]
    public  class ContentTypeIdField : Field
    {
        #region Public Methods
        /// <summary>
        /// Stays empty when the constructor gets no value or the ID is not found among the source
        /// list's content types.
        /// </summary>
        public string contentTypeName = string.Empty;


        internal ContentTypeIdField() { }

        internal ContentTypeIdField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema) : base(Connection, Web, SPField, ItemVersion, CaptureSchema)
        {
            if (ItemVersion != null && ItemVersion[SPField.InternalName] != null)
            {
                SPContentTypeId ctid = new SPContentTypeId(ItemVersion[SPField.InternalName].ToString());                
                SPContentType ct = ItemVersion.ListItem.ParentList.ContentTypes[ctid];
                if (ct != null)
                {
                    this.contentTypeName = ct.Name;
                }

                // Stores the parsed ID's own string form, not the raw column text.
                SetValue(ctid.ToString());
            }
        }
        public static implicit operator string(ContentTypeIdField Field)
        {
            object value = Field.Value;
            return value == null ? null : value.ToString();
        }
        #endregion

        public override object Value
        {
            get
            {
                if (base.Value == null)
                    return null;

                SPContentTypeId ctid = new SPContentTypeId(base.Value.ToString());

                SPContentType ct = null;
                try
                {
                    ct = Item.ParentList.ContentTypes[ctid];
                }
                catch
                {
                }

                // Falls back to the recorded name; lookup failures of either kind are swallowed,
                // so the getter yields null instead of throwing.
                if (ct == null)
                {
                    try
                    {
                        ct = Item.ParentList.ContentTypes[this.contentTypeName];
                    }
                    catch
                    {
                    }
                }

                if (ct != null)
                {
                    // The ID returned is the one found in the item's list, which can differ from
                    // the stored ID when the match came by name.
                    return ct.Id.ToString();
                }
                else
                {
                    return null;
                }
            }
        }

    }
}
