/*
 * Carries SharePoint list filter web parts through replication. On the source side,
 * PersistPartProperties works out which web holds the filter's list from its ListUrl and opens
 * that web. It then records the list title, the description and value fields by internal name and
 * title, the view title and URL, and a URL entity for the web. On the target side,
 * ApplyWebPartProperties re-resolves that URL entity against the target web and finds the list by
 * title and the fields and view by name. It writes the new list URL and GUIDs back to the part.
 * PostSaveWebPart does nothing and returns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Portal.WebControls;
using System.Web.UI;
using Brabefen.Connections;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using System.Web.UI.WebControls.WebParts;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Utilities;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Microsoft.SharePoint.WebPartPages;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;


namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class SpListFilterWebPartHandler : IWebPartHandler
    {

        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {

            SpListFilterWebPart spfw = (SpListFilterWebPart)WebPart;
            {
                Guid viewGuid = spfw.ViewGuid;
                Guid descriptionFieldGuid = spfw.DescriptionFieldGuid;
                Guid valueFieldGuid = spfw.ValueFieldGuid;
                string lstUrl = spfw.ListUrl;
                string lUrl = spfw.ListUrl;

                string lstTitle = string.Empty;
                string descriptionFieldInternalName = string.Empty;
                string descriptionFieldTitle = string.Empty;
                string valueFieldInternalName= string.Empty;
                string valueFieldTitle = string.Empty;
                string webUrl = string.Empty;
                SPUrlEntity urlEntity = null;
                string viewTitle = string.Empty;
                string viewUrl = string.Empty;
                string baseUrl = string.Empty;

                // get the web relative url from the list url stored by sharepoint.
                if (lstUrl != null && lstUrl.Length > 0)
                {
                    int idx = -1;
                    lUrl = lstUrl;
                    // The base web URL is the text before the first case-sensitive /Lists; for
                    // example, /sites/a/Lists/Cities gives /sites/a.
                    idx  = lstUrl.IndexOf("/Lists");
                    if (idx >= 0)
                    {
                        baseUrl = lstUrl.Substring(0, idx);
                    }
                    else if (idx < 0)
                    {
                        // For a library, the text before /Forms is the library, and the web is
                        // whatever precedes its last slash. So /sites/a/Docs/Forms/AllItems.aspx
                        // gives /sites/a/Docs, then /sites/a. If /Forms is absent or at position
                        // 0, baseUrl stays empty.
                        idx = lstUrl.IndexOf("/Forms");
                        if (idx > 0)
                        {
                            lUrl = lUrl.Substring(0, idx);
                            idx = -1;
                            idx = lUrl.LastIndexOf("/");
                            if (idx > -1)
                            {
                                baseUrl = lUrl.Substring(0, idx);
                            }
                        }
                    }



                    urlEntity = new SPUrlEntity();
                    urlEntity.ParentEntity = Web;

                    // The current web's URL minus its site collection URL gives its path below the
                    // site. A web at /sites/a/sub in site /sites/a gives /sub, then sub once the
                    // leading slash is dropped; the root web gives an empty string.
                    string webRelativeUrl = Web.GetSPWeb().Url.Substring(Web.GetSPWeb().Site.Url.Length);
                    if (webRelativeUrl.StartsWith("/"))
                        webRelativeUrl = webRelativeUrl.Substring(1);

                    // Only when neither marker was found is the current web used as the base, here
                    // /sub. For the root web, baseUrl stays empty.
                    if (string.IsNullOrEmpty(baseUrl) && !string.IsNullOrEmpty(webRelativeUrl))
                    {
                        baseUrl = "/" + webRelativeUrl.TrimStart('/').TrimEnd('/');
                    }
                    urlEntity.SetUrl(baseUrl);

                    // A null ContextUrl becomes an empty string before the web is opened, and the
                    // opened web is disposed by the using block.
                    string lvwUrl = urlEntity.ContextUrl == null ? string.Empty : urlEntity.ContextUrl;

                    using (SPWeb lvw = Web.GetSPWeb().Site.OpenWeb(lvwUrl))
                    {
                        SPList lst = lvw.GetList(lstUrl);

                        SPField descField = null;
                        // The description field is optional and is read only for a non-empty GUID;
                        // the value field is always looked up.
                        if (descriptionFieldGuid != Guid.Empty)
                        {
                            descField = lst.Fields[descriptionFieldGuid];
                            descriptionFieldInternalName = descField.InternalName;
                            descriptionFieldTitle = descField.Title;

                        }
                        SPField valField = lst.Fields[valueFieldGuid];
                        valueFieldInternalName = valField.InternalName;
                        valueFieldTitle = valField.Title;


                        lstTitle = lst.Title;

                        // A view GUID unknown to the list makes GetView throw ArgumentException.
                        // That is caught, so viewTitle and viewUrl stay empty; other exceptions
                        // propagate.
                        if (viewGuid != Guid.Empty)
                        {
                            SPView lstView = null;
                            try
                            {
                                lstView = lst.GetView(viewGuid);
                            }
                            catch (ArgumentException)
                            {
                                // Do nothing;
                            }
                            if (lstView != null)
                            {
                                viewTitle = lstView.Title;
                                viewUrl = lstView.Url;
                            }
                        }
                    }

                }

                // All nine keys are added even when ListUrl is empty, in which case the bag holds
                // empty strings and a null ppWebUrl. Hashtable.Add throws on a key that already
                // exists.
                CustomWebPartPropertyBag.Add("ListTitle", lstTitle);
                CustomWebPartPropertyBag.Add("DescriptionFieldInternalName", descriptionFieldInternalName);
                CustomWebPartPropertyBag.Add("DescriptionFieldTitle", descriptionFieldTitle);
                CustomWebPartPropertyBag.Add("ValueFieldInternalName", valueFieldInternalName);
                CustomWebPartPropertyBag.Add("ValueFieldTitle", valueFieldTitle);
                CustomWebPartPropertyBag.Add("WebRelativeUrl", baseUrl);
                CustomWebPartPropertyBag.Add("ViewTitle", viewTitle);
                CustomWebPartPropertyBag.Add("ViewUrl", viewUrl);
                CustomWebPartPropertyBag.Add("ppWebUrl", urlEntity);

            }
        }

        /// <summary>
        /// Returns the bag value cast to T, or default(T) when the key is missing and
        /// ThrowExceptionIfMissing is false. A stored value of another type makes the cast throw
        /// InvalidCastException. Every call here passes false, so missing keys read as null.
        /// </summary>
        private T getValue<T>(Hashtable PropertyBag, string KeyName, bool ThrowExceptionIfMissing)
        {
            T retVal = default(T);

            if (PropertyBag.ContainsKey(KeyName))
            {
                retVal = (T)PropertyBag[KeyName];
            }
            else if (ThrowExceptionIfMissing)
            { 
                throw new KeyNotFoundException(); 
            }
            return retVal;
        }

        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            SpListFilterWebPart spfw = (SpListFilterWebPart)WebPart;
            {
                string listTitle = getValue<string>(CustomWebPartPropertyBag, "ListTitle", false);
                string descriptionFieldInternalName = getValue<string>(CustomWebPartPropertyBag,"DescriptionFieldInternalName", false);
                string descriptionFieldTitle = getValue<string>(CustomWebPartPropertyBag,"DescriptionFieldTitle", false);
                string valueFieldInternalName = getValue<string>(CustomWebPartPropertyBag,"ValueFieldInternalName", false);
                string valueFieldTitle = getValue<string>(CustomWebPartPropertyBag, "ValueFieldTitle", false);
                string viewTitle = getValue<string>(CustomWebPartPropertyBag, "ViewTitle", false);
                string viewUrl = getValue<string>(CustomWebPartPropertyBag, "ViewUrl", false);
                SPUrlEntity spWebUrl = getValue<SPUrlEntity>(CustomWebPartPropertyBag, "ppWebUrl", false);

                // The persisted URL entity is re-parented to the target web, so UpdateUrl
                // recomputes ContextUrl for that web.
                if (spWebUrl != null)
                {
                    spWebUrl.ParentEntity = Web;
                    spWebUrl.UpdateUrl();
                }

                // An empty or missing ListTitle leaves the part unchanged.
                if (listTitle != null && listTitle.Length > 0)
                {
                    string lvwUrl = spWebUrl.ContextUrl == null ? string.Empty : spWebUrl.ContextUrl;

                    // The web is opened from the target's site collection at the re-resolved
                    // ContextUrl and wrapped in a ReplicatorWebEntity, so the list lookup runs
                    // against it.
                    using(SPWeb lvw = Web.ParentSite.GetSPSite().OpenWeb(lvwUrl))
                    {
                        ReplicatorWebEntity ws = new ReplicatorWebEntity();
                        ws.SetSPWeb(Web.ParentSite, lvw);

                        ReplicatorListEntity lst = null;

                        try
                        {
                            lst = new ReplicatorListEntity();
                            lst.SetSPList(ws, ws.GetSPWeb().Lists[listTitle]);
                        
                            // ListUrl becomes the server-relative URL of the target list's root
                            // folder.
                            spfw.ListUrl = lst.GetSPList().RootFolder.ServerRelativeUrl;

                            // Each field is looked up by internal name first, with the title as a
                            // fallback. A GUID on the part is replaced only when a field is found;
                            // otherwise the value carried from the source remains.
                            SPField descField = Field.FindField(lst, descriptionFieldInternalName);
                            if (descField == null)
                            {
                                descField = Field.FindField(lst, descriptionFieldTitle);
                            }
                            SPField valField = Field.FindField(lst, valueFieldInternalName);
                            if (valField == null)
                            {
                                valField = Field.FindField(lst, valueFieldTitle);
                            }

                            if (descField != null)
                            {
                                spfw.DescriptionFieldGuid = descField.Id;
                            }
                            if (valField != null)
                            { 
                                spfw.ValueFieldGuid = valField.Id;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure finding the list, setting its URL or resolving fields is
                            // rewrapped as ReplicatorException naming the list title and the
                            // opened web's URL.
                            throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", listTitle, ws.Url), ex);
                        }
                        try
                        { 
                            // done with the list, lets now look at the view.
                            if (lst != null)
                            {
                                // A non-empty ViewUrl must match an existing view, or
                                // PP_ERROR_VIEW_NOT_FOUND is thrown. The catch below rewraps that,
                                // like any other error here, as ERR_UNABLE_TO_LOCATE_VIEW with the
                                // URL appended. An empty ViewUrl sets ViewGuid to Guid.Empty.
                                if (viewUrl != null && viewUrl.Length > 0)
                                {
                                    SPView v = lst.FindExistingView(viewUrl);
                                    if (v != null)
                                        spfw.ViewGuid = v.ID;
                                    else
                                        throw new ReplicatorException(ResourceText.GetString("PP_ERROR_VIEW_NOT_FOUND", viewUrl));
                                }
                                else
                                    spfw.ViewGuid = Guid.Empty;
                            }                     
                            return;
                        }
                        catch (Exception ex)
                        {
                            throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_VIEW") + viewUrl, ex);
                        }
                    }
                }
                
            }
            return;
        }

        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            bool retVal = false;
            return retVal;
        }


    }
}
