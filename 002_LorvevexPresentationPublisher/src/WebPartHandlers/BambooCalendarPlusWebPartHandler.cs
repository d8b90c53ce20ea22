/*
 * Moves a BambooCalendar web part's SharePointConfiguration string between sites. At the source,
 * PersistPartProperties parses that string into a SharePointConfig and puts both the object and
 * the raw string into the custom property bag. At the destination, ApplyWebPartProperties takes
 * the stored object and uses it to rewrite the web part's current configuration string.
 */
using System;
using System.Collections;
using System.Web.UI.WebControls.WebParts;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.EventHandlers;
using Bamboo.WebParts;
using BambooCalendarWebPart;
using Brabefen.Replicator;
using Microsoft.SharePoint;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.SharePointEntities;
using Lorvevex.PresentationPublisher.BambooWPHandlers.BambooCalendarPlusHelpers;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class BambooCalendarPlusWebPartHandler : IWebPartHandler
    {
        #region IWebPartHandler Members

        /// <summary>
        /// The cast throws InvalidCastException for any other web part type, and the catch
        /// rethrows, so the caller sees every failure.
        /// </summary>
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            try
            {
                BambooCalendar webpart = (BambooCalendarWebPart.BambooCalendar)WebPart;
                {
                    String SharePointConfig = webpart.SharePointConfiguration;
                    SharePointConfig spConfig = new SharePointConfig();
                    spConfig.LoadData(Web, SharePointConfig);
                    
                    // Hashtable.Add throws ArgumentException if either key is already in the bag.
                    CustomWebPartPropertyBag.Add("BambooCalendarSharePointConfig", spConfig);
                    CustomWebPartPropertyBag.Add("BambooCalendarSharePointConfiguration", SharePointConfig);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Nothing changes unless the bag holds both keys written by PersistPartProperties.
        /// </summary>
        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            try
            {
                BambooCalendar webpart = (BambooCalendarWebPart.BambooCalendar)WebPart;
                {                        
                    if (CustomWebPartPropertyBag.ContainsKey("BambooCalendarSharePointConfiguration"))
                    {
                        string SharePointConfiguration = CustomWebPartPropertyBag["BambooCalendarSharePointConfig"].ToString();

                        if (CustomWebPartPropertyBag.ContainsKey("BambooCalendarSharePointConfig"))
                        {
                            // The stored object, built from the source configuration, updates the
                            // destination web part's own current string rather than the stored raw
                            // copy, and the result replaces SharePointConfiguration.
                            SharePointConfig spConfig = (SharePointConfig)CustomWebPartPropertyBag["BambooCalendarSharePointConfig"];
                            String SharePointConfig = webpart.SharePointConfiguration;
                            if (spConfig != null)
                            {
                                spConfig.UpdateData(Web, ref SharePointConfig);
                                webpart.SharePointConfiguration = SharePointConfig;
                            }
                        }
                    }
                 }
            }
            catch
            {
                throw;
            }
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
