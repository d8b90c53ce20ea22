/*
 * Replicates a ContentEditorWebPart's inline content and its content link. Persist stores the
 * content element's name, inner text and inner XML, the link, and the source web's server-relative
 * URL. When the text is non-empty, it also stores a PageUrlFieldsEntity holding that text. Apply
 * rebuilds an element of the same name from the inner text after that entity rewrites URLs in it,
 * then maps the link to the destination web with ppUrlField.FixSiteUrl.
 */
using Brabefen.Connections;
using Lorvevex.Replicator.EventHandlers;
using System.Collections;
using Lorvevex.Replicator;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    internal class ContentEditorWebPartHandler : IWebPartHandler
    {
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            ContentEditorWebPart contentEditorWebPart = (ContentEditorWebPart)WebPart;
            {
                System.Xml.XmlElement content = contentEditorWebPart.Content;
                string contentLink = contentEditorWebPart.ContentLink;
                string sourceWebUrl = Web.GetSPWeb().ServerRelativeUrl;
                // Empty text stores no URL entity, and apply then writes the text back unchanged.
                if (!string.IsNullOrEmpty(content.InnerText))
                {
                    PageUrlFieldsEntity pageUrlFieldsEntity = new PageUrlFieldsEntity();
                    pageUrlFieldsEntity.ParentEntity = Web;
                    pageUrlFieldsEntity.SetHtmlString(content.InnerText);
                    CustomWebPartPropertyBag.Add("ppPageUrlFields", pageUrlFieldsEntity);
                }
                CustomWebPartPropertyBag.Add("ContentLink", contentLink);
                // The source web's server-relative URL is stored here so apply can rebase
                // ContentLink from it.
                CustomWebPartPropertyBag.Add("SourceServerSiteRelativeUrl", sourceWebUrl);
                CustomWebPartPropertyBag.Add("InnerText", content.InnerText);
                CustomWebPartPropertyBag.Add("InnerXml", content.InnerXml);
                CustomWebPartPropertyBag.Add("ElementName", content.Name);
            }
        }

        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            ContentEditorWebPart contentEditorWebPart = (ContentEditorWebPart)WebPart;
            {
                System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
                // ElementName and InnerText are read without Contains checks, so persist must have
                // written them; the element belongs to a new, empty document.
                System.Xml.XmlElement xmlElement = xmlDocument.CreateElement(CustomWebPartPropertyBag["ElementName"].ToString());
                string innerText = CustomWebPartPropertyBag["InnerText"].ToString();
                string contentLink = string.Empty;
                string sourceWebUrl = string.Empty;
                // The type check also guards against a null value or a value of another type
                // stored under the key.
                if (CustomWebPartPropertyBag.Contains("ppPageUrlFields") && CustomWebPartPropertyBag["ppPageUrlFields"] != null && CustomWebPartPropertyBag["ppPageUrlFields"] is PageUrlFieldsEntity)
                {
                    PageUrlFieldsEntity pageUrlFieldsEntity = (PageUrlFieldsEntity)CustomWebPartPropertyBag["ppPageUrlFields"];
                    pageUrlFieldsEntity.ParentEntity = Web;
                    // The entity is re-parented to the destination web first, then rewrites
                    // innerText in place through the ref parameter.
                    pageUrlFieldsEntity.UpdateUrls(ref innerText);
                }
                    
                // Setting InnerText replaces the element's children with a single text node, so
                // any markup in the text is escaped rather than parsed.
                xmlElement.InnerText = innerText;
                contentEditorWebPart.Content = xmlElement;
                // A failure while reading or mapping the link is swallowed, leaving ContentLink as
                // it was; the content set above is kept.
                try
                {
                    if (CustomWebPartPropertyBag.Contains("ContentLink"))
                    {
                        contentLink = CustomWebPartPropertyBag["ContentLink"].ToString();
                        sourceWebUrl = CustomWebPartPropertyBag["SourceServerSiteRelativeUrl"].ToString();
                        // No root URL is passed, so FixSiteUrl skips its query-string step and
                        // only rebases the path.
                        contentLink = ppUrlField.FixSiteUrl(Web, contentLink, sourceWebUrl, string.Empty);
                        contentEditorWebPart.ContentLink = contentLink;
                    }
                }
                catch
                {
                }
            }
        }

        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            return false;
        }
    }
}
