using System;
using System.Collections.Generic;
using System.Text;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using Brabefen.EntityOperations.SOM;
using Brabefen.Entities;
using Brabefen.EntityOperations;
using Microsoft.SharePoint;
using System.Linq;
using System.Globalization;

namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// Invokes miscellaneous event controller methods depending upon the state of the controller and 
    /// the type of replication connection
    /// </summary>
    internal class ListItemDeleteController : ReplicatorDeleteEventController
    {

        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ListItemDeleteController()
            : base()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Overrides the base FindParent() method
        /// <para>Attempts to find the ParentEntity of the NewEntity or OldEntity using the entity's 
        /// synchronized identifier. If the ParentEntity is not found, a new Entity is generated from
        /// the ParentContainer</para>
        /// <para>This method is generally invoked within the Before() method of the derived event controller.</para>
        /// </summary>
        /// <exception cref="ReplicatorExceptionBase">Indicates that an error occured while finding the parent entity</exception>
        public override void FindParent()
        {

            // This cast happens before the null check below, so a null OldEntity only throws at
            // the later check.
            ReplicatorListItemEntity oldItem = (ReplicatorListItemEntity)this.ControllerEvent.OldEntity;
            //Trace
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemController::FindParent", "Start", this.Event.EventID);
            }


            // The base lookup runs first, but its ParentEntity is discarded just below.
            base.FindParent();


            // Validate the event
            if (this.ControllerEvent.OldEntity == null)
            {
                // This should not occur if we're invoking the Event Controllers properly, but would indicate that
                // the Connector object is not retrieving the parent entity
                ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"), false);
            }

            // Reset parent entity
            this.ParentEntity = null;

            // Init List Name
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemController::FindParent", "List name", oldItem.ListName, this.Event.EventID);
            }
            string strListName = oldItem.ListName;
            string strWebName = string.Empty;

            try
            {
                if (this.Connection.GetType().FullName.Contains("SOM"))
                {
                    ReplicatorWebEntity ParentWeb = null;

                    // Determine parentweb
                    if (this.ParentContainer is IWebEntity)
                    {
                        ParentWeb = (ReplicatorWebEntity)this.ParentContainer;
                    }
                    else if (this.ParentContainer is ReplicatorListEntity)
                    {
                        ParentWeb = ((ReplicatorListEntity)this.ParentContainer).ParentWeb;
                    }
                    else if (this.ParentContainer is ReplicatorFolderEntity)
                    {
                        // If the container is none of these types, ParentWeb stays null and the
                        // next line throws a NullReferenceException, which the outer catch wraps.
                        ParentWeb = ((ReplicatorFolderEntity)this.ParentContainer).ParentList.ParentWeb;
                    }
                    // Set root folder
                    ParentWeb.GetSPWeb().Lists.IncludeRootFolder = true;

                    // Determine parent url for possible logging in case of no match
                    strWebName = ParentWeb.GetSPWeb().ServerRelativeUrl;
                    if (strWebName.Length == 0)
                    {
                        strWebName = "/";
                    }

                    // Determine list from List Name and ParentWeb
                    SPList foundList = null;
                    ArgumentException Ex = null;
                    // The ArgumentException is kept rather than thrown so that a title-based
                    // search can be tried first.
                    try
                    {
                        foundList = ParentWeb.GetSPWeb().Lists[strListName];
                    } catch (ArgumentException argEx)
                    {
                        Ex = argEx;
                    }
                    
                    //We didn't find a list with this name, lets look further.
                    if(foundList == null)
                    {
                        // The property is read by name, so a web without multilingual support
                        // yields null and the title search is skipped.
                        IEnumerable<CultureInfo> supportedCultures = WSSVersionHelper.GetPropertyValue<IEnumerable<CultureInfo>>(ParentWeb.GetSPWeb(), "SupportedUICultures");
                        bool IsMultilingual = false;
                        if(supportedCultures != null && supportedCultures.Count() > 0)
                        {
                            IsMultilingual = true;
                        }
                        if (IsMultilingual)
                        {
                            foreach (SPList list in ParentWeb.GetSPWeb().Lists)
                            {
                                // This compares each list's Title as the web currently reports it,
                                // which can find a list the name indexer missed on a multilingual
                                // web.
                                if (list.Title == strListName)
                                {
                                    foundList = list;
                                    break;
                                }
                            }
                        }
                    }

                    //We have found the list
                    if (foundList != null)
                    {
                        ReplicatorListEntity parentList = new ReplicatorListEntity();
                        parentList.SetSPList(ParentWeb, foundList);
                        this.ParentEntity = parentList;
                    }
                    else
                    {
                        //We have failed, we could not determine the reason, but the exception is the best shot.
                        if(Ex != null)
                        {
                            throw Ex;
                        }
                    }
                }
                else if (this.Connection.GetType().FullName.ToLower().Contains("tornenor"))
                {
                    this.ParentEntity = this.ParentContainer;
                }
            }
            catch (Exception ex)
            {
                throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_LIST", strListName, strWebName), ex);
            }

            // Trace
            if (GeneralSettings.TraceInfo)
            {
                if (this.ParentEntity != null)
                {
                    GeneralSettings.TraceExecution("ListItemController::FindParent", "List found", this.Event.EventID);
                }
                else
                {
                    GeneralSettings.TraceExecution("ListItemController::FindParent", "List not found", this.Event.EventID);
                }
            }
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ListItemController::FindParent", "End", this.Event.EventID);
            }
        }

        #endregion
    }
}
