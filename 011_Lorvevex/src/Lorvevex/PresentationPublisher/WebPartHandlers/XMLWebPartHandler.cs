/*
 * Copies an XML web part's inline XML, inline XSL and their two link strings into the custom
 * property bag under "XML", "XmlLink", "XSL" and "XslLink", then writes them back onto the part on
 * the target side. Nothing is done after save.
 */
using System;
using System.Text;
using Brabefen.Connections;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;
using System.Collections;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class XMLWebPartHandler : IWebPartHandler
    {
        #region IWebPartHandler Members

        public void PersistPartProperties(
            Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost,
            SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag,
            System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // The catch only rethrows. Any failure, such as a null Xml or Xsl element or a key
            // already in the bag, reaches the caller unchanged.
            try
            {
                XmlWebPart xwp = (XmlWebPart)WebPart;
                {
                    // InnerXml keeps only the element's content, not the element itself; Apply
                    // writes it into the target part's own element.
                    string strXML = xwp.Xml.InnerXml;
                    string strXmlLink = xwp.XmlLink;
                    string strXSL = xwp.Xsl.InnerXml;
                    string strXslLink = xwp.XslLink;
                    CustomWebPartPropertyBag.Add("XML", strXML);
                    CustomWebPartPropertyBag.Add("XmlLink", strXmlLink);
                    CustomWebPartPropertyBag.Add("XSL", strXSL);
                    CustomWebPartPropertyBag.Add("XslLink", strXslLink);
                }

            }
            catch
            {
                throw;
            }
        }

        public void ApplyWebPartProperties(
            ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web,
            IEntityOperationHost OperationHost, SPFile spContainerFile,
            Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag,
            ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            string ErrorMessage = string.Empty;
            try
            {
                XmlWebPart xwp = (XmlWebPart)WebPart;
                {
                    string strXML = string.Empty;
                    string strXSL = string.Empty;
                    // The target part's existing elements are reused: their inner XML is replaced
                    // and they are assigned back to the part.
                    System.Xml.XmlElement xmlXML = xwp.Xml;
                    string strXmlLink = string.Empty;
                    System.Xml.XmlElement xmlXSL = xwp.Xsl;
                    string strXslLink = string.Empty;
                    // All four keys must be present with non-null values. Otherwise ToString
                    // throws, and the catch turns that into a ReplicatorException.
                    strXML = CustomWebPartPropertyBag["XML"].ToString();
                    strXmlLink = CustomWebPartPropertyBag["XmlLink"].ToString();
                    strXSL = CustomWebPartPropertyBag["XSL"].ToString();
                    strXslLink = CustomWebPartPropertyBag["XslLink"].ToString();
                    xmlXML.InnerXml = strXML;
                    xmlXSL.InnerXml = strXSL;
                    xwp.Xml = xmlXML;
                    xwp.XmlLink = strXmlLink;
                    xwp.Xsl = xmlXSL;
                    xwp.XslLink = strXslLink;
                }
            }
            catch (Exception ex)
            {
                // Every failure is wrapped with the web's URL, and the original exception is kept
                // as the inner one.
                throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", ErrorMessage, Web.Url), ex);
            }
        }

        public bool PostSaveWebPart(
            ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web,
            IEntityOperationHost OperationHost, SPFile spContainerFile,
            Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag,
            ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // Returns false: nothing is changed after saving.
            bool IsWebUpdated = false;

            return IsWebUpdated;
        }

        #endregion
    }
}
