/*
 * Moves a MiniCalendar web part's list, view, column and URLCalendarPlusSite settings between
 * sites, storing them as names and entities that can be resolved again at the destination.
 * PersistPartProperties runs at the source. It puts the list title, the view URL and name, the
 * display and start date columns as field entities, and the site URL as a URL entity into the
 * custom property bag. ApplyWebPartProperties runs at the destination. It finds the list by title
 * and the view by URL, then re-targets each entity to write destination names, IDs and URLs into
 * the web part. A missing view is the only failure reported; all others are swallowed on both
 * sides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.EventHandlers;
using Bamboo.WebParts;
using Lorvevex.Replicator.SharePointEntities;
using Brabefen.EntityOperations.SOM;
using Brabefen;
using Brabefen.Replicator;
using Lorvevex.Replicator.Utilities;
using ppField = Lorvevex.Replicator.SharePointEntities.ppField;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class BambooMiniCalendarWebPartHandler : IWebPartHandler
    {
        #region IWebPartHandler Members

        /// <summary>
        /// Every exception is swallowed, such as one from a list or view that cannot be found. The
        /// three string keys are added last, so such a failure leaves them out, and
        /// ApplyWebPartProperties then changes nothing on the web part.
        /// </summary>
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            string viewUrl = string.Empty;
            string viewName = string.Empty;
            string listName = string.Empty;
            string displayColumnName = string.Empty;
            string startDate = string.Empty;
            string urlCalendarPlusSite = string.Empty;
            Guid viewID = Guid.Empty;            
            ReplicatorListEntity List = null;
            try
            {
                Bamboo.WebParts.MiniCalendar webpart = (MiniCalendar)WebPart;
                {
                    listName = webpart.ListName;
                    viewName = webpart.ViewName;
                    List = new ReplicatorListEntity();
                    // The list is found by the web part's ListName, and its Title replaces that
                    // value below, so the bag holds the title that the destination lookup will
                    // use.
                    List.SetSPList(Web, Web.GetSPWeb().Lists[listName]);

                    // With no ViewGuid the view URL stays empty, and ApplyWebPartProperties then
                    // leaves the view settings alone.
                    if (!String.IsNullOrEmpty(webpart.ViewGuid))
                    {
                        viewID = new Guid(webpart.ViewGuid);
                        viewUrl = List.GetViews()[viewID].Url;
                    }

                    listName = List.Title;
                    displayColumnName = webpart.DisplayColumnName;
                    startDate = webpart.StartDate;

                    if (!String.IsNullOrEmpty(displayColumnName))
                    {
                        ppField spField = null;
                        try
                        {
                            // A column that cannot be found by its internal name only drops this
                            // key; the other settings are still stored.
                            spField = new ppField(List, List.GetFields().GetFieldByInternalName(displayColumnName));
                            CustomWebPartPropertyBag.Add("ppDisplayColumnNameField", spField);
                        }
                        catch
                        {
                        }
                    }

                    if (!String.IsNullOrEmpty(startDate))
                    {
                        ppField spField = null;

                        try
                        {
                            spField = new ppField(List, List.GetFields().GetFieldByInternalName(startDate));
                            CustomWebPartPropertyBag.Add("ppStartDateField", spField);
                        }
                        catch
                        {
                        }
                    }

                    urlCalendarPlusSite = webpart.URLCalendarPlusSite;

                    if (!String.IsNullOrEmpty(urlCalendarPlusSite))
                    {
                        // ApplyWebPartProperties calls SetContext on this entity with the
                        // destination web and writes its ContextUrl to the web part.
                        SPUrlEntity spUrl = new SPUrlEntity();
                        spUrl.SetContext(Web, urlCalendarPlusSite);
                        CustomWebPartPropertyBag.Add("ppURLCalendarPlusSite", spUrl);
                    }

                    CustomWebPartPropertyBag.Add("BambooViewURL", viewUrl);
                    // The web part's own ViewName is stored, not the view's title.
                    CustomWebPartPropertyBag.Add("BambooViewName", viewName);
                    CustomWebPartPropertyBag.Add("BambooListName", listName);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs at the destination. Any missing key or lookup failure other than a missing view is
        /// swallowed, and the web part keeps whatever values it already had.
        /// </summary>
        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            string viewUrl = string.Empty;
            string viewName = string.Empty;
            string listName = string.Empty;
            ReplicatorException viewNotFound = null;
            try
            {
                // The Hashtable indexer returns null for an absent key, so a missing entry throws
                // at ToString, and the outer catch ends the method with nothing applied.
                viewName = CustomWebPartPropertyBag["BambooViewName"].ToString();
                viewUrl = CustomWebPartPropertyBag["BambooViewURL"].ToString();
                listName = CustomWebPartPropertyBag["BambooListName"].ToString();
                
                // An empty list name leaves the web part untouched.
                if (!string.IsNullOrEmpty(listName))
                {
                    Bamboo.WebParts.MiniCalendar webpart = (MiniCalendar)WebPart;
                    {
                        ReplicatorListEntity List = new ReplicatorListEntity();
                        // The destination list must have the same title as the source list; the
                        // web part's ListGuid is then set to the destination list's ID.
                        List.SetSPList(Web, Web.GetSPWeb().Lists[listName]);
                        Guid list_Id = List.EntityId;

                        webpart.ListName = listName;
                        webpart.ListGuid = list_Id.ToString();

                        if (!String.IsNullOrEmpty(viewUrl))
                        {
                            SPView newView = List.FindExistingView(viewUrl);
                            if (newView != null)
                            {
                                Guid view_Id = Guid.Empty;
                                view_Id = newView.ID;
                                // The view name comes from the source, while the GUID belongs to
                                // the destination view found by URL.
                                webpart.ViewName = viewName;
                                webpart.ViewGuid = view_Id.ToString();
                            }
                            else
                            {
                                // This throw is caught by the outer catch, so the view, column and
                                // site settings that come after it are not applied; it is raised
                                // again once the outer catch has run.
                                throw viewNotFound = new ReplicatorException(ResourceText.GetString("PP_ERROR_VIEW_NOT_FOUND", viewUrl));
                            }
                        }

                        // Absent keys read as null, so each setting is applied only when
                        // PersistPartProperties managed to store it.
                        if (CustomWebPartPropertyBag["ppDisplayColumnNameField"] != null)
                        {
                            ppField spField = (ppField)CustomWebPartPropertyBag["ppDisplayColumnNameField"];
                            // Re-targeting the field at the destination list gives the internal
                            // name to write there.
                            spField.SetContext(List);
                            webpart.DisplayColumnName = spField.InternalName;
                        }
                        if (CustomWebPartPropertyBag["ppStartDateField"] != null)
                        {
                            ppField spField = (ppField)CustomWebPartPropertyBag["ppStartDateField"];
                            spField.SetContext(List);
                            webpart.StartDate = spField.InternalName;
                        }
                        if (CustomWebPartPropertyBag["ppURLCalendarPlusSite"] != null)
                        {
                            SPUrlEntity spUrl = (SPUrlEntity)CustomWebPartPropertyBag["ppURLCalendarPlusSite"];
                            spUrl.SetContext(Web);
                            webpart.URLCalendarPlusSite = spUrl.ContextUrl;
                        }
                    }
                }
            }
            catch
            {
            }
            // viewNotFound is set on only one path, so a missing view is the only exception that
            // leaves this method.
            if (viewNotFound != null)
                throw viewNotFound;

        }

        /// <summary>
        /// Does no work after the save and always returns false.
        /// </summary>
        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            return false;
        }

        #endregion
    }
}
