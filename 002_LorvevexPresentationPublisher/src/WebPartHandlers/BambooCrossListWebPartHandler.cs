/*
 * Carries a cross-list web part's parent list, child list, their views and its display columns
 * through replication. PersistPartProperties turns list names and view identifiers into list
 * titles and view URLs, turns each display column into a ppField, and stores everything in the
 * custom property bag under fixed keys. ApplyWebPartProperties reads those keys back. It finds
 * lists by title and views by URL in the web it is given, then writes that web's ids, titles and a
 * rebuilt column string onto the web part. Both methods rethrow any failure, so a missing list,
 * view or field setting ends the step part way.
 */
using System;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Brabefen.Connections;
using Brabefen.Entities;
using System.Collections.Generic;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Bamboo.WebParts;
using Lorvevex.Replicator.SharePointEntities;
using Lorvevex.PresentationPublisher.BambooHelpers;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.EventHandlers;
using ppField = Lorvevex.Replicator.SharePointEntities.ppField;


namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    internal class BambooCrossListWebPartHandler : IWebPartHandler
    {
        #region IWebPartHandler Members
        #region Persist WebPart
        /// <summary>
        /// All seven bag entries are added only after every lookup has succeeded, so a failure
        /// leaves the bag as it was.
        /// </summary>
        public void PersistPartProperties(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            string sListName = string.Empty;
            string sViewURL = string.Empty;
            string sViewName = string.Empty;
            Guid gViewEntity = Guid.Empty;
            string sChildListName = string.Empty;
            string sChildViewURL = string.Empty;
            string sChildViewName = string.Empty;
            Guid gChildViewEntity = Guid.Empty;
            ReplicatorListEntity LookupList = null;


            // The cast sits outside the try and throws InvalidCastException when the part is not a
            // CrossList.
            CrossList crossListWebPart = (CrossList)WebPart;
            {
                // Any failure stops the persist before anything is added to the bag and is passed
                // on to the caller.
                try
                {
                    sListName = crossListWebPart.ListName;

                    // ListName is looked up as a list name in Web; the indexer throws when no list
                    // matches, which ends the persist.
                    if (!string.IsNullOrEmpty(sListName))
                    {
                        LookupList = new ReplicatorListEntity();
                        LookupList.SetSPList(Web, Web.GetSPWeb().Lists[sListName]);


                        if (!string.IsNullOrEmpty(crossListWebPart.ViewGUID))
                        {
                            // The Guid constructor throws on a malformed ViewGUID. When ViewGUID
                            // is empty, sViewURL stays empty and Apply leaves the view properties
                            // alone.
                            gViewEntity = new Guid(crossListWebPart.ViewGUID);
                            var ViewEntity = LookupList.GetViews()[gViewEntity];
                            sViewURL = ViewEntity.Url;
                            sViewName = ViewEntity.Title;
                        }

                        //Make Sure to get Real List Name...Not Using Guids
                        sListName = LookupList.Title;
                    }


                    #region //Child List Information....
                    sChildListName = crossListWebPart.ChildListName;
                    if (!string.IsNullOrEmpty(sChildListName))
                    {
                        ReplicatorListEntity ChildList = new ReplicatorListEntity();
                        ChildList.SetSPList(Web, Web.GetSPWeb().Lists[sChildListName]);

                        // The child view is found by its stored name, not by id, and its URL is
                        // what Apply later uses to find it again.
                        var ViewEntity = ChildList.GetViews()[crossListWebPart.ChildViewName];

                        sChildViewURL = ViewEntity.Url;
                        sChildViewName = ViewEntity.Title;
                        //Make sure to get Real List Name...Not Using Guids...
                        sChildListName = ChildList.Title;
                    }
                    #endregion
                    // DisplayColumns is a comma-separated list of entries whose parts are split on
                    // '*', e.g. "Tasks*Tasks.Title*Title" gives list "Tasks" and internal name
                    // "Title".
                    string sColumns = crossListWebPart.DisplayColumns;
                    ArrayList ColumnSettings = new ArrayList();
                    if (!string.IsNullOrEmpty(sColumns))
                    {
                        string[] SplitColumns = sColumns.Split(',');

                        foreach (string sCol in SplitColumns)
                        {
                            string[] settings = sCol.Split('*');

                            // An entry with fewer than three parts throws here, outside the inner
                            // try, and aborts the whole persist.
                            string sListCol = settings[0];
                            string sListDisplay = settings[1];
                            string sInternalName = settings[2];

                            ReplicatorListEntity ColList = new ReplicatorListEntity();
                            // The column's list is looked up by name outside the inner try, so an
                            // unknown list also aborts the persist.
                            ColList.SetSPList(Web, Web.GetSPWeb().Lists[sListCol]);
                            ppField field = null;

                            // A field that cannot be built is dropped silently, so ColumnSettings
                            // can hold fewer fields than there are entries.
                            try
                            {
                                field = new ppField(ColList, ColList.GetFields().GetFieldByInternalName(sInternalName));
                                ColumnSettings.Add(field);
                            }
                            catch { }



                        }
                    }

                    #region //Saving All Data to Bag....
                    // Hashtable.Add throws on a key that already exists, so the bag must not hold
                    // these keys yet. Empty strings are stored as well, so Apply finds every key.
                    CustomWebPartPropertyBag.Add("BambooViewURL", sViewURL);
                    CustomWebPartPropertyBag.Add("BambooViewName", sViewName);
                    CustomWebPartPropertyBag.Add("BambooListName", sListName);
                    CustomWebPartPropertyBag.Add("BambooLookupViewURL", sChildViewURL);
                    CustomWebPartPropertyBag.Add("BambooLookupViewName", sChildViewName);
                    CustomWebPartPropertyBag.Add("BambooLookupListName", sChildListName);
                    // The ppField objects are stored as they are; Apply rebinds each one to its
                    // list in the target web.
                    CustomWebPartPropertyBag.Add("BambooFieldListing", ColumnSettings);
                    #endregion

                }
                catch
                {
                    throw;
                }

            }

        }
        #endregion
        #region Apply Web Part
        /// <summary>
        /// Applies the stored settings in three steps: the parent list and view, then the child
        /// list and view, then the display columns.
        /// </summary>
        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            string sViewURLAfterReplication = string.Empty;
            string sListName = string.Empty;
            string sViewName = string.Empty;

            string sChildViewURLAfterReplication = string.Empty;

            string sChildViewName = string.Empty;
            string sChildListName = string.Empty;

            try
            {

                #region //Retreive all of the profiles that were stored in the custom web part property bag
                // Each key is optional and its value stays empty when absent, which makes the
                // matching step below a no-op.
                if (CustomWebPartPropertyBag.ContainsKey("BambooViewName"))
                {
                    sViewName = CustomWebPartPropertyBag["BambooViewName"].ToString();
                }

                if (CustomWebPartPropertyBag.ContainsKey("BambooViewURL"))
                {
                    sViewURLAfterReplication = CustomWebPartPropertyBag["BambooViewURL"].ToString();
                }

                if (CustomWebPartPropertyBag.ContainsKey("BambooListName"))
                {
                    sListName = CustomWebPartPropertyBag["BambooListName"].ToString();
                }

                //This is now the Lookup List
                if (CustomWebPartPropertyBag.ContainsKey("BambooLookupViewName"))
                {
                    sChildViewName = CustomWebPartPropertyBag["BambooLookupViewName"].ToString();
                }

                if (CustomWebPartPropertyBag.ContainsKey("BambooLookupViewURL"))
                {
                    sChildViewURLAfterReplication = CustomWebPartPropertyBag["BambooLookupViewURL"].ToString();
                }

                //This is now the Lookup List
                if (CustomWebPartPropertyBag.ContainsKey("BambooLookupListName"))
                {
                    sChildListName = CustomWebPartPropertyBag["BambooLookupListName"].ToString();
                }

                

                #endregion

                //Now that we have all of the information back-out...we need to set the Properties of the Web Part and Resolve for Server Relative Urls
                CrossList crossListWebPart = (CrossList)WebPart;


                #region //Element 1: Parent List...
                if (!string.IsNullOrEmpty(sListName))
                {
                    ReplicatorListEntity ChartList = new ReplicatorListEntity();
                    // Throws if the target web has no list with this title; the error is passed on
                    // to the caller and the remaining elements are not applied.
                    ChartList.SetSPList(Web, Web.GetSPWeb().Lists[sListName]);
                    // ListGUID is taken from the list found in this web, so the part points at the
                    // target list's id and not the one persisted.
                    Guid EntityGUID = ChartList.EntityId;

                    crossListWebPart.ListName = sListName;
                    crossListWebPart.ListGUID = EntityGUID.ToString();


                    // The view is matched by the URL saved during persist; an empty URL keeps
                    // whatever view the part already names.
                    if (!string.IsNullOrEmpty(sViewURLAfterReplication))
                    {
                        SPView ListView = ChartList.FindExistingView(sViewURLAfterReplication);

                        if (ListView != null)
                        {
                            crossListWebPart.ViewName = ListView.Title;
                            crossListWebPart.ViewGUID = ListView.ID.ToString();
                        }
                        else
                        {
                            // This exception is also passed on to the caller, so a missing
                            // view leaves the later elements unapplied.
                            throw new ReplicatorException(Replicator.Utilities.ResourceText.GetString("PP_ERROR_VIEW_NOT_FOUND", sViewURLAfterReplication));
                        }
                    }

                }
                #endregion


                #region //Element 2: Child List...
                if (!string.IsNullOrEmpty(sChildListName))
                {
                    ReplicatorListEntity ChartLookupList = new ReplicatorListEntity();
                    // As with the parent list, a missing title throws and stops the remaining
                    // steps.
                    ChartLookupList.SetSPList(Web, Web.GetSPWeb().Lists[sChildListName]); 
                    Guid EntityGUID = ChartLookupList.EntityId;

                    crossListWebPart.ChildListName = sChildListName;

                    if (!string.IsNullOrEmpty(sChildViewURLAfterReplication))
                    {
                        SPView ListLookupView = ChartLookupList.FindExistingView(sChildViewURLAfterReplication);

                        if (ListLookupView != null)
                        {
                            crossListWebPart.ChildViewName = ListLookupView.Title;
                            // Stores title, view id and view title joined by '*', e.g.
                            // "Orders*<view id>*All Items".
                            crossListWebPart.ChildListAndChildView = string.Format("{0}*{1}*{2}", ChartLookupList.Title, ListLookupView.ID.ToString(), ListLookupView.Title);
                        }
                        else
                        {
                            throw new ReplicatorException(Replicator.Utilities.ResourceText.GetString("PP_ERROR_VIEW_NOT_FOUND", sChildViewURLAfterReplication));
                        }
                    }
                }
                #endregion


                #region //Element 3: Field Settings...
                // The column string is rebuilt from the stored fields because the ids it contains
                // differ in the target web.
                if (CustomWebPartPropertyBag.ContainsKey("BambooFieldListing"))
                {
                    ArrayList Columns = (ArrayList)CustomWebPartPropertyBag["BambooFieldListing"];

                    string sColumnNames = string.Empty;
                    if (Columns != null && Columns.Count > 0)
                    {
                        foreach (ppField column in Columns)
                        {
                            // A comma goes before every entry but the first, e.g. two columns give
                            // "A,B".
                            if (!string.IsNullOrEmpty(sColumnNames))
                            {
                                sColumnNames += ",";
                            }

                            ReplicatorListEntity ColList = new ReplicatorListEntity();
                            // The field's list is found again by title in this web, and SetContext
                            // rebinds the field so that InternalName and Title come from the
                            // target list.
                            ColList.SetSPList(Web, Web.GetSPWeb().Lists[column.ParentList.Title]);
                            column.SetContext(ColList);

                            // Each entry is "title*list id*internal name*title.field title", e.g.
                            // "Tasks*<list id>*Title*Tasks.Title"; Persist reads parts 0 and 2,
                            // which keeps this layout round-trippable.
                            sColumnNames += string.Format("{0}*{1}*{2}*{3}", ColList.Title, ColList.EntityId.ToString(), column.InternalName, ColList.Title + "." + column.Title);
                        }

                        // DisplayColumns is replaced only when at least one column was stored; an
                        // empty list leaves the existing value.
                        crossListWebPart.DisplayColumns = sColumnNames;
                    }
                }
                #endregion

            }
            catch
            {
                throw;
            }


        }
        #endregion
        #region Post SaveWeb Part
        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            // Returns false, and no work is done after the save.
            return false;
        }
        #endregion
        #endregion
    }
}
