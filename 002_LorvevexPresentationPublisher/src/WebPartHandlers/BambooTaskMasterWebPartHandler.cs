/*
 * Carries a Task Master web part's column settings from one server to another through the custom
 * property bag. PersistPartProperties copies the web part's three ViewColumn collections into
 * lists of BambooViewColumnHelper objects. When the web part names a list, it also looks up the
 * titles of the nine fields held in its GUID-named properties. ApplyWebPartProperties rebuilds the
 * three collections from those helpers. Then, for a named list, it resolves each field's internal
 * name on the target list from the web part's current value and the carried title, and writes the
 * results and the list's EntityId back. Both methods swallow every exception.
 */
namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    using System;
    using System.Collections;
    using System.Web.UI;

    using Lorvevex.Replicator.EventHandlers;
    using Lorvevex.Replicator.SharePointEntities;
    using Lorvevex.Replicator.SharePointEvents;

    using Brabefen.Replicator.Entities;
    using Brabefen.EntityOperations.SOM;
    using Brabefen.Connections;
    using Microsoft.SharePoint;

    using Bamboo.WebParts;
    using Bamboo.Serialize;
    using Lorvevex.PresentationPublisher.BambooHelpers;

    /// <summary>
    /// Web Part handler for Bamboo Task Master.
    /// </summary>
    class BambooTaskMasterWebPartHandler : IWebPartHandler
    {
        #region IWebPartHandler Members

        //********************************************************************
        /// <summary>
        /// PersistPartProperties
        /// </summary>
        /// <param name="SharePointEvent">Event generating this operation</param>
        /// <param name="Web">Web Web being replicated</param>
        /// <param name="OperationHost">Operation Host</param>
        /// <param name="spContainerFile">SPFile containing this webpart</param>
        /// <param name="WebPartPropertyBag">Hashtable</param>
        /// <param name="CustomWebPartPropertyBag">Hashtable</param>
        /// <param name="WebPart">WebPart</param>
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web,
                                                                 IEntityOperationHost OperationHost,
                                                                 SPFile spContainerFile,
                                                                 Hashtable WebPartPropertyBag,
                                                                 ref Hashtable CustomWebPartPropertyBag,
                                                                 System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // The three lists receive helper copies of the web part's column collections; these
            // lists, not the ViewColumn objects, are what go into the bag.
            IList arrShowColumns = new ArrayList();
            IList arrColorCodeValues = new ArrayList();
            IList arrProgressBarColumn = new ArrayList();
            
            // Titles stay empty when the web part names no list, and the empty strings are still
            // stored in the bag.
            string strOwningTaskColumnTitle = String.Empty;
            string strRelatedTaskColumnTitle = String.Empty;
            string strColorCodeColumnTitle = string.Empty;
            string strEndDateColumnTitle = string.Empty;
            string strEndDateMileStoneColumnTitle = string.Empty;
            string strMileStoneColumnTitle = string.Empty;
            string strMileStoneLabelColumnTitle = string.Empty;
            string strStartDateColumnTitle = string.Empty;
            string strStartDateMileStoneColumnTitle = string.Empty;

            try
            {
                // The web part passed in by the host stays owned by the host.
                TaskMaster webPart = (TaskMaster)WebPart;
                {
                    // The helper constructor takes display name before internal name, while the
                    // new ViewColumn calls in ApplyWebPartProperties pass internal name before
                    // display name; each call must stay matched to its own constructor.
                    foreach (ViewColumn column in webPart.ShowColumns)
                    {
                        BambooViewColumnHelper bambooColumn = new BambooViewColumnHelper(column.ID, column.DisplayName,
                                                                                         column.InternalName, column.HexColor, 
                                                                                         column.Width);
                        arrShowColumns.Add(bambooColumn);
                    }

                    foreach (ViewColumn column in webPart.ColorCodeValues)
                    {
                        BambooViewColumnHelper bambooColumn = new BambooViewColumnHelper(column.ID, column.DisplayName,
                                                                                         column.InternalName, column.HexColor, 
                                                                                         column.Width);
                        arrColorCodeValues.Add(bambooColumn);
                    }

                    foreach (ViewColumn column in webPart.ProgressBarColumn)
                    {
                        BambooViewColumnHelper bambooColumn = new BambooViewColumnHelper(column.ID, column.DisplayName,
                                                                                         column.InternalName, column.HexColor, 
                                                                                         column.Width);
                        arrProgressBarColumn.Add(bambooColumn);
                    }

                    // These two values are stored as they are, next to the titles resolved from
                    // them.
                    string strOwningTaskColumnGUID = webPart.OwningTaskColumnGUID;
                    string strRelatedTaskColumnGUID = webPart.RelatedTaskColumnGUID;


                    // All nine title lookups need the list, so they run only for a non-empty
                    // ListName.
                    if (!string.IsNullOrEmpty(webPart.ListName))
                    {
                        ReplicatorListEntity local_List = new ReplicatorListEntity();
                        // The list is found by title in the source web; a failure here exits
                        // through the catch with nothing added to the bag.
                        local_List.SetSPList(Web, Web.GetSPWeb().Lists[webPart.ListName]);

                        // A Lorvevex ppField is cast to the Brabefen base type before the title
                        // lookups.
                        Brabefen.Replicator.Entities.ppField field = new Lorvevex.Replicator.SharePointEntities.ppField();

                        // Each title is looked up from the value held in the matching GUID-named
                        // property; the receiving side pairs these titles with its own values to
                        // find internal names.
                        strOwningTaskColumnTitle = field.GetFieldTitle(local_List, webPart.OwningTaskColumnGUID);
                        strRelatedTaskColumnTitle = field.GetFieldTitle(local_List, webPart.RelatedTaskColumnGUID);
                        strColorCodeColumnTitle = field.GetFieldTitle(local_List, webPart.ColorCodeColumnGUID);
                        strEndDateColumnTitle = field.GetFieldTitle(local_List, webPart.EndDateColumnGUID);
                        strEndDateMileStoneColumnTitle = field.GetFieldTitle(local_List, webPart.EndDateMileStoneColumnGUID);
                        strMileStoneColumnTitle = field.GetFieldTitle(local_List, webPart.MileStoneColumnGUID);
                        strMileStoneLabelColumnTitle = field.GetFieldTitle(local_List, webPart.MileStoneLabelColumnGUID);
                        strStartDateColumnTitle = field.GetFieldTitle(local_List, webPart.StartDateColumnGUID);
                        strStartDateMileStoneColumnTitle = field.GetFieldTitle(local_List, webPart.StartDateMileStoneColumnGUID);
                    }

                    // Hashtable.Add throws on a key that is already present, and the catch then
                    // leaves the later keys unadded; ApplyWebPartProperties reads these same key
                    // names.
                    CustomWebPartPropertyBag.Add("OwningTaskColumnTitle", strOwningTaskColumnTitle);
                    CustomWebPartPropertyBag.Add("RelatedTaskColumnTitle", strRelatedTaskColumnTitle);
                    CustomWebPartPropertyBag.Add("ColorCodeColumnTitle", strColorCodeColumnTitle);
                    CustomWebPartPropertyBag.Add("EndDateColumnTitle", strEndDateColumnTitle);
                    CustomWebPartPropertyBag.Add("EndDateMileStoneColumnTitle", strEndDateMileStoneColumnTitle);
                    CustomWebPartPropertyBag.Add("MileStoneColumnTitle", strMileStoneColumnTitle);
                    CustomWebPartPropertyBag.Add("MileStoneLabelColumnTitle", strMileStoneLabelColumnTitle);
                    CustomWebPartPropertyBag.Add("StartDateColumnTitle", strStartDateColumnTitle);
                    CustomWebPartPropertyBag.Add("StartDateMileStoneColumnTitle", strStartDateMileStoneColumnTitle);

                    CustomWebPartPropertyBag.Add("OwningTaskColumnGUID", strOwningTaskColumnGUID);
                    CustomWebPartPropertyBag.Add("RelatedTaskColumnGUID", strRelatedTaskColumnGUID);
                    CustomWebPartPropertyBag.Add("ShowColumnValues", arrShowColumns);
                    // The key is spelled ColorCodeValuesValues, and ApplyWebPartProperties reads
                    // that exact spelling.
                    CustomWebPartPropertyBag.Add("ColorCodeValuesValues", arrColorCodeValues);
                    CustomWebPartPropertyBag.Add("ProgressBarColumnValues", arrProgressBarColumn);

                }
            }
            catch
            {
            }
        }

        //********************************************************************
        /// <summary>
        /// ApplyWebPartProperties
        /// </summary>
        /// <param name="RepEvent">ReplicationPackageEvent generating this operation</param>
        /// <param name="Web">Web Web being replicated</param>
        /// <param name="OperationHost">Operation Host</param>
        /// <param name="spContainerFile">SPFile containing this webpart</param>
        /// <param name="WebPartPropertyBag">Hashtable</param>
        /// <param name="CustomWebPartPropertyBag">Hashtable</param>
        /// <param name="WebPart">WebPart</param>
        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent,
                                                                   ReplicatorWebEntity Web,
                                                                   IEntityOperationHost OperationHost,
                                                                   SPFile spContainerFile,
                                                                   Hashtable WebPartPropertyBag,
                                                                   Hashtable CustomWebPartPropertyBag,
                                                                   ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            IList arrShowColumns = new ArrayList();
            IList arrColorCodeValues = new ArrayList();
            IList arrProgressBarColumn = new ArrayList();
            

            try
            {
                // A missing key yields null and ToString throws, so the catch exits before any
                // collection is changed.
                string strOwningTaskColumnGUID = CustomWebPartPropertyBag["OwningTaskColumnGUID"].ToString();
                string strRelatedTaskColumnGUID = CustomWebPartPropertyBag["RelatedTaskColumnGUID"].ToString();
                // These casts succeed on null as well, so an absent list is only noticed when its
                // foreach below runs, after the collections have already been cleared.
                arrShowColumns = (IList)CustomWebPartPropertyBag["ShowColumnValues"];
                arrColorCodeValues = (IList)CustomWebPartPropertyBag["ColorCodeValuesValues"];
                arrProgressBarColumn = (IList)CustomWebPartPropertyBag["ProgressBarColumnValues"];
              
                TaskMaster webPart = (TaskMaster)WebPart;
                {
                    // Clearing first makes the carried columns replace, rather than add to,
                    // whatever the web part already held.
                    webPart.ShowColumns.Clear();
                    webPart.ColorCodeValues.Clear();
                    webPart.ProgressBarColumn.Clear();

                    // foreach casts each element to BambooViewColumnHelper; an element of any
                    // other type throws and ends the method.
                    foreach (BambooViewColumnHelper bambooColumn in arrShowColumns)
                    {
                        ViewColumn column = new ViewColumn(bambooColumn.ID, bambooColumn.InternalName, 
                                                           bambooColumn.DisplayName, bambooColumn.HexColor, 
                                                           bambooColumn.Width);
                        webPart.ShowColumns.Add(column);
                    }

                    foreach (BambooViewColumnHelper bambooColumn in arrColorCodeValues)
                    {
                        ViewColumn column = new ViewColumn(bambooColumn.ID, bambooColumn.InternalName,
                                                           bambooColumn.DisplayName, bambooColumn.HexColor, 
                                                           bambooColumn.Width);
                        webPart.ColorCodeValues.Add(column);
                    }

                    foreach (BambooViewColumnHelper bambooColumn in arrProgressBarColumn)
                    {
                        ViewColumn column = new ViewColumn(bambooColumn.ID, bambooColumn.InternalName, 
                                                           bambooColumn.DisplayName, bambooColumn.HexColor, 
                                                           bambooColumn.Width);
                        webPart.ProgressBarColumn.Add(column);
                    }
                                    
                    // Field remapping needs a list; with an empty ListName, the columns are still
                    // rebuilt but the field properties and ListGUID keep their current values.
                    if (!string.IsNullOrEmpty(webPart.ListName))
                    {
                        ReplicatorListEntity local_List = new ReplicatorListEntity();
                        local_List.SetSPList(Web, Web.GetSPWeb().Lists[webPart.ListName]);

                        // The title entries are read only inside this branch, so they are required
                        // only when a list is named.
                        string strOwningTaskColumnTitle = CustomWebPartPropertyBag["OwningTaskColumnTitle"].ToString();
                        string strRelatedTaskColumnTitle = CustomWebPartPropertyBag["RelatedTaskColumnTitle"].ToString();
                        string strColorCodeColumnTitle = CustomWebPartPropertyBag["ColorCodeColumnTitle"].ToString();
                        string strEndDateColumnTitle = CustomWebPartPropertyBag["EndDateColumnTitle"].ToString();
                        string strEndDateMileStoneColumnTitle = CustomWebPartPropertyBag["EndDateMileStoneColumnTitle"].ToString();
                        string strMileStoneColumnTitle = CustomWebPartPropertyBag["MileStoneColumnTitle"].ToString();
                        string strMileStoneLabelColumnTitle = CustomWebPartPropertyBag["MileStoneLabelColumnTitle"].ToString();
                        string strStartDateColumnTitle = CustomWebPartPropertyBag["StartDateColumnTitle"].ToString();
                        string strStartDateMileStoneColumnTitle = CustomWebPartPropertyBag["StartDateMileStoneColumnTitle"].ToString();

                        Brabefen.Replicator.Entities.ppField field = new Lorvevex.Replicator.SharePointEntities.ppField();

                        // Each internal name is resolved on the target list from the web part's
                        // current value in the matching GUID-named property, together with the
                        // title carried from the source.
                        string strOwningTaskColumnInternalName = field.GetFieldInternalName(local_List, webPart.OwningTaskColumnGUID, strOwningTaskColumnTitle);
                        string strRelatedTaskColumnInternalName = field.GetFieldInternalName(local_List, webPart.RelatedTaskColumnGUID, strRelatedTaskColumnTitle);
                        string strColorCodeColumnInternalName = field.GetFieldInternalName(local_List, webPart.ColorCodeColumnGUID, strColorCodeColumnTitle);
                        string strEndDateColumnInternalName = field.GetFieldInternalName(local_List, webPart.EndDateColumnGUID, strEndDateColumnTitle);
                        string strEndDateMileStoneColumnInternalName = field.GetFieldInternalName(local_List, webPart.EndDateMileStoneColumnGUID, strEndDateMileStoneColumnTitle);
                        string strMileStoneColumnInternalName = field.GetFieldInternalName(local_List, webPart.MileStoneColumnGUID, strMileStoneColumnTitle);
                        string strMileStoneLabelColumnInternalName = field.GetFieldInternalName(local_List, webPart.MileStoneLabelColumnGUID, strMileStoneLabelColumnTitle);
                        string strStartDateColumnInternalName = field.GetFieldInternalName(local_List, webPart.StartDateColumnGUID, strStartDateColumnTitle);
                        string strStartDateMileStoneColumnInternalName = field.GetFieldInternalName(local_List, webPart.StartDateMileStoneColumnGUID, strStartDateMileStoneColumnTitle);

                        // ListGUID is set to the resolved target list's EntityId in string form.
                        webPart.ListGUID = local_List.EntityId.ToString();
                        // The resolved internal names are written back into the GUID-named
                        // properties, replacing the values used to find them.
                        webPart.OwningTaskColumnGUID = strOwningTaskColumnInternalName;
                        webPart.RelatedTaskColumnGUID = strRelatedTaskColumnInternalName;
                        webPart.ColorCodeColumnGUID = strColorCodeColumnInternalName;
                        webPart.EndDateColumnGUID = strEndDateColumnInternalName;
                        webPart.EndDateMileStoneColumnGUID = strEndDateMileStoneColumnInternalName;
                        webPart.MileStoneColumnGUID = strMileStoneColumnInternalName;
                        webPart.MileStoneLabelColumnGUID = strMileStoneLabelColumnInternalName;
                        webPart.StartDateColumnGUID = strStartDateColumnInternalName;
                        webPart.StartDateMileStoneColumnGUID = strStartDateMileStoneColumnInternalName;
                    }
                }
            }
            catch
            {
            }
        }

        //********************************************************************
        /// <summary>
        /// PostSaveWebPart
        /// </summary>
        /// <param name="RepEvent">The event that is being carried out</param>
        /// <param name="Web">ReplicatorWebEntity that is target of Web Part application while in replication operation</param>
        /// <param name="OperationHost">IEntityOperationHost for the operation being serviced</param>
        /// <param name="spContainerFile">A reference to the SharePoint web part file the web part properties are being applied to</param>
        /// <param name="WebPartPropertyBag">wpPropertyBag for the Web Part</param>
        /// <param name="CustomWebPartPropertyBag">WebPartCustomDataBag for the Web Part</param>
        /// <param name="WebPart">A reference to the web part</param>
        public Boolean PostSaveWebPart(ReplicationPackageEvent RepEvent,
                                                                        ReplicatorWebEntity Web,
                                                                        IEntityOperationHost OperationHost,
                                                                        SPFile spContainerFile,
                                                                        Hashtable WebPartPropertyBag,
                                                                        Hashtable CustomWebPartPropertyBag,
                                                                        ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // No post-save work is done for this web part; false is always returned.
            return false;
        }

        #endregion
    }
}
