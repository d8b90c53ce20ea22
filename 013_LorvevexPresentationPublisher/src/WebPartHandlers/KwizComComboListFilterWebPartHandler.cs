/*
 * Carries a ComboListFilter web part's site URL, site list, target list and field XML from a
 * source web to a destination web through a custom property bag. PersistPartProperties runs on the
 * source: it resolves the part's site URL to a web, reduces both lists to titles, parses the field
 * XML into a plus-fields object, and adds each result to the bag under fixed keys.
 * ApplyWebPartProperties reads the same keys on the destination, re-binds the stored URL entity,
 * finds the lists again by title and writes the results back onto the part. A key renamed in one
 * method must be renamed in the other.
 */
using System;
using System.Text;
using System.Web.UI.WebControls.WebParts;
using System.Collections;

using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Connections;
using KWizCom.SharePoint.WebParts.ComboListFilter;
using Microsoft.SharePoint;
using Brabefen.EntityOperations.SOM;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    internal class KwizComComboListFilterWebPartHandler : IWebPartHandler
    {
        #region IWebPartHandler Members

        /// <summary>
        /// Only Web and WebPart are read here; the other parameters are unused. The cast below
        /// throws InvalidCastException for any part that is not a ComboListFilter. Each entry goes
        /// in with Hashtable.Add, which throws ArgumentException for a key already present, so the
        /// bag must arrive without these keys.
        /// </summary>
        public void PersistPartProperties(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, ReplicatorWebEntity Web,
            IEntityOperationHost OperationHost, SPFile spContainerFile, System.Collections.Hashtable WebPartPropertyBag,
            ref System.Collections.Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                //cast the sharepoint webpart as a ComboListFilter webpart
                KWizCom.SharePoint.WebParts.ComboListFilter.ComboListFilter FilterWebPart = (KWizCom.SharePoint.WebParts.ComboListFilter.ComboListFilter)WebPart;

                SPUrlEntity SiteUrlField = null;
                ReplicatorWebEntity replicatorTargetSite = null;
                //get the source site - where's this site list from!!
                string SiteUrl = FilterWebPart.SiteURL;
                //figure out the site entity path for the selected target site?
                SiteUrlField = new SPUrlEntity();
                // The URL entity is created and bound to the source web even when SiteUrl is
                // empty, so the "ppSiteUrlField" entry is written for every part.
                SiteUrlField.SetContext(Web, SiteUrl);

                //if the site url is set, resolve the target site
                if (!String.IsNullOrEmpty(SiteUrl))
                {
                    string tokenUsed = string.Empty;
                    // ResolveURL returns the full URL of the site the part points at and fills
                    // tokenUsed through the ref parameter. The token goes into the bag so the
                    // apply side can hand it back to the same call.
                    string targetURL = Lorvevex.PresentationPublisher.KWizComHandlers.KwizComComboListFilterHelper.ResolveURL(Web, SiteUrl, ref tokenUsed);
                    // When SiteUrl is empty this stays null, and then neither list below is looked
                    // up and both stored titles are empty strings.
                    replicatorTargetSite = PresentationPublisherHelpers.GetWebByFullUrl(Web, targetURL);
                    CustomWebPartPropertyBag.Add("tokenUsed", tokenUsed);
                }


                string SiteList = FilterWebPart.SiteList;
                ReplicatorListEntity lstSiteList = null;
                string lstSiteListTitle = string.Empty;
                if (!String.IsNullOrEmpty(SiteList))
                {
                    // The site list is looked up by name on the resolved site, not on Web.
                    if (replicatorTargetSite != null)
                    {
                        try
                        {
                            lstSiteList = new ReplicatorListEntity();
                            lstSiteList.SetSPList(replicatorTargetSite, replicatorTargetSite.GetSPWeb().Lists[SiteList]);
                        }
                        catch
                        {
                            // Any failure of the lookup, including a missing list, becomes a
                            // ReplicatorException carrying the list name and Web's URL.
                            throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", new String[] { SiteList, Web.Url }));
                        }
                        if (lstSiteList != null)
                        {
                            // Only the title is kept, because ApplyWebPartProperties finds the
                            // list again by this title on the destination site.
                            lstSiteListTitle = lstSiteList.Title;
                        }
                    }

                }

                // TargetList holds the list id as a GUID string.
                string lstTargetListGuid = FilterWebPart.TargetList;
                Guid lstTargetListGuidValue = Guid.Empty;
                string lstTargetListTitle = string.Empty;

                ReplicatorListEntity lstTargetList = null;
                if (!String.IsNullOrEmpty(lstTargetListGuid))
                {
                    if (replicatorTargetSite != null)
                    {
                        // new Guid throws FormatException for text that is not a GUID. This call
                        // sits outside the inner try, so that error is not turned into a
                        // ReplicatorException.
                        lstTargetListGuidValue = new Guid(lstTargetListGuid);
                        try
                        {
                            lstTargetList = new ReplicatorListEntity();
                            // The target list is looked up by id on Web. The block still requires
                            // a resolved target site, so an empty SiteURL leaves the target list
                            // unresolved and its stored title empty.
                            lstTargetList.SetSPList(Web, Web.GetSPWeb().Lists[lstTargetListGuidValue]);
                        }
                        catch
                        {
                            throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", new String[] { lstTargetListGuidValue.ToString(), Web.Url }));
                        }
                        if (lstTargetList != null)
                        {
                            // The title is stored instead of the GUID. On the destination the list
                            // is found by this title, and that list's EntityId is written back as
                            // TargetList.
                            lstTargetListTitle = lstTargetList.Title;
                        }
                    }
                }

                //HANDLE THE PLUS FIELDS
                string strFieldXml = FilterWebPart.FieldXML;
                if (!String.IsNullOrEmpty(strFieldXml))
                {
                    Lorvevex.PresentationPublisher.KWizComHandlers.Helpers.KwizComComboListFilterPlusFields plusFields = new PresentationPublisher.KWizComHandlers.Helpers.KwizComComboListFilterPlusFields();

                    // LoadData parses the XML against the target list, which is null when
                    // TargetList was empty or no site was resolved. The parsed object is stored
                    // whole so that SaveData can rebuild the XML on the destination.
                    plusFields.LoadData(Web, lstTargetList, strFieldXml);
                    CustomWebPartPropertyBag.Add("KwizComComboListFilterPlusFields", plusFields);
                }
                // The raw XML is stored even when it is null or empty. The apply side reads the
                // part's own FieldXML and not this entry.
                CustomWebPartPropertyBag.Add("FieldXML", strFieldXml);
                if (SiteUrlField != null)
                {
                    CustomWebPartPropertyBag.Add("ppSiteUrlField", SiteUrlField);
                }
                CustomWebPartPropertyBag.Add("targetListTitle", lstTargetListTitle);
                CustomWebPartPropertyBag.Add("siteListTitle", lstSiteListTitle);
            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// Runs on the destination with the bag filled by PersistPartProperties. The order of steps
        /// matters: both list lookups need the site resolved first, and the target list must be
        /// resolved before the field XML is rewritten against it.
        /// </summary>
        public void ApplyWebPartProperties(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web,
                IEntityOperationHost OperationHost, SPFile spContainerFile, 
                System.Collections.Hashtable WebPartPropertyBag, System.Collections.Hashtable CustomWebPartPropertyBag, 
                ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                //cast the sharepoint webpart as a ComboListFilter webpart
                KWizCom.SharePoint.WebParts.ComboListFilter.ComboListFilter FilterWebPart = (KWizCom.SharePoint.WebParts.ComboListFilter.ComboListFilter)WebPart;

                ReplicatorWebEntity replicatorTargetSite = null;
                string fieldTokenUsed = string.Empty;
                //GET THE TARGET SITE
                string siteUrl = string.Empty;
                if (CustomWebPartPropertyBag.ContainsKey("tokenUsed"))
                {
                    fieldTokenUsed = CustomWebPartPropertyBag["tokenUsed"].ToString();
                }
                if (CustomWebPartPropertyBag.ContainsKey("ppSiteUrlField"))
                {
                    SPUrlEntity SiteUrlField = (SPUrlEntity)CustomWebPartPropertyBag["ppSiteUrlField"];
                    // SetContext re-binds the URL captured on the source to the destination web.
                    // Its Url is then the address this part should use there.
                    SiteUrlField.SetContext(Web);
                    siteUrl = SiteUrlField.Url;
                }

                // With no URL, SiteURL keeps its current value and replicatorTargetSite stays
                // null. The SiteList and TargetList blocks below are then skipped as well.
                if (!String.IsNullOrEmpty(siteUrl))
                {
                    
                    FilterWebPart.SiteURL = siteUrl;
                    // fieldTokenUsed passes the token stored at persist time into ResolveURL,
                    // which may change it through the ref parameter.
                    string targetURL = Lorvevex.PresentationPublisher.KWizComHandlers.KwizComComboListFilterHelper.ResolveURL(Web, siteUrl, ref fieldTokenUsed);
                    replicatorTargetSite = PresentationPublisherHelpers.GetWebByFullUrl(Web, targetURL);
                }
                //SET THE TARGET SITE LIST
                string listName = string.Empty;
                ReplicatorListEntity replicatorTargetSiteList = null;
                if (CustomWebPartPropertyBag.ContainsKey("siteListTitle"))
                {
                    listName = CustomWebPartPropertyBag["siteListTitle"].ToString();
                }
                if (!string.IsNullOrEmpty(listName))
                {
                    if (replicatorTargetSite != null)
                    {
                        try
                        {
                        replicatorTargetSiteList = new ReplicatorListEntity();
                        // The list is looked up by the stored title on the resolved destination
                        // site. A missing list raises a ReplicatorException that carries that
                        // site's URL.
                        replicatorTargetSiteList.SetSPList(replicatorTargetSite, replicatorTargetSite.GetSPWeb().Lists[listName]);
                        }
                        catch
                        {
                            throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", new String[] { listName, replicatorTargetSite.Url }));
                        }
                        if (replicatorTargetSiteList != null)
                        {
                            // The part keeps the title as its SiteList value.
                            FilterWebPart.SiteList = listName;
                        }
                    }
                }
                //SET THE TARGET LIST
                string targetListName = string.Empty;
                ReplicatorListEntity replicatorTargetList = null;
                if (CustomWebPartPropertyBag.ContainsKey("targetListTitle"))
                {
                    targetListName = CustomWebPartPropertyBag["targetListTitle"].ToString();
                }
                if (!string.IsNullOrEmpty(targetListName))
                {
                    if (replicatorTargetSite != null)
                    {
                        try
                        {
                        replicatorTargetList = new ReplicatorListEntity();
                        // The list is found by title on Web, and the part's TargetList becomes
                        // that list's EntityId as a string.
                        replicatorTargetList.SetSPList(Web, Web.GetSPWeb().Lists[targetListName]);
                        }
                        catch
                        {
                            throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", new String[] { targetListName, Web.Url }));
                        }
                        if (replicatorTargetList != null)
                        {
                            FilterWebPart.TargetList = replicatorTargetList.EntityId.ToString();
                        }
                    }

                }

                //SET THE FIELDS IN THE FIELD XMLS
                string strFieldXml = FilterWebPart.FieldXML;
                // The input is the part's current FieldXML and not the "FieldXML" bag entry. When
                // that XML is empty, or no plus-fields object was stored, the XML is left
                // unchanged.
                if (!string.IsNullOrEmpty(strFieldXml))
                {
                    if (CustomWebPartPropertyBag.ContainsKey("KwizComComboListFilterPlusFields"))
                    {
                        Lorvevex.PresentationPublisher.KWizComHandlers.Helpers.KwizComComboListFilterPlusFields plusFields = (PresentationPublisher.KWizComHandlers.Helpers.KwizComComboListFilterPlusFields)CustomWebPartPropertyBag["KwizComComboListFilterPlusFields"];
                        // SaveData rewrites the XML through the ref parameter against the
                        // destination target list. That list is null when it could not be resolved
                        // above.
                        plusFields.SaveData(Web, replicatorTargetList, ref strFieldXml);
                        FilterWebPart.FieldXML = strFieldXml;
                    }
        

                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns false and does no post-save work for this part type.
        /// </summary>
        public bool PostSaveWebPart(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, Microsoft.SharePoint.SPFile spContainerFile, System.Collections.Hashtable WebPartPropertyBag, System.Collections.Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            return false;
        }

        #endregion
    }
}
