/*
 * Item event receiver that stamps each added or updated list item with the key used to look up its
 * replication status. Before the item is saved, it writes "webApplicationId;webId;listId;itemId"
 * into the ReplicationStatusColumn field of AfterProperties. These are the same four values that
 * ReplicatedEventsDAL.RetrieveMostRecentReplicatedEventStatus takes.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;

namespace Lorvevex.Replicator.Features
{
    public class ReplicationStatusEventReceivers : SPItemEventReceiver
    {
        #region Constructors
        private const string REPLICATIONSTATUSCOLUMN_FIELD_NAME = "ReplicationStatusColumn";
        Guid _replicationStatusColumnId = new Guid("06746CDC-F44F-4556-A1C9-D43E41AA16AF");

        public ReplicationStatusEventReceivers()
        { 
        
        }

        #endregion  

        #region Event Receivers methods
        public override void ItemAdding(SPItemEventProperties properties)
        {
            base.ItemAdding(properties);
            updateItem(properties, true);
        }

        public override void ItemUpdating(SPItemEventProperties properties)
        {
            base.ItemUpdating(properties);
            updateItem(properties, false);
        }
        #endregion

        /// <summary>
        /// Event firing is turned off during the work and turned back on in the finally block. Any
        /// error is swallowed, so the item is saved without the field being set.
        /// </summary>
        private void updateItem(SPItemEventProperties properties, bool addingItem)
        {
            try
            {
                this.DisableEventFiring();

                base.ItemAdding(properties);

                Guid webApplicationID = Guid.Empty;
                Guid webId = Guid.Empty;
                Guid listId = Guid.Empty;
                int itemID = -1;
                string contentDBName = string.Empty;

                using (SPWeb currentSPWeb = properties.OpenWeb())
                {
                    webApplicationID = currentSPWeb.Site.WebApplication.Id;
                    webId = currentSPWeb.ID;
                    contentDBName = currentSPWeb.Site.ContentDatabase.Name;
                }

                listId = properties.ListId;

                // A new item has no ID yet, so the list's next available ID is read from the
                // content database with elevated privileges; if that lookup fails, the stored ID
                // is -1.
                if (addingItem)
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        ReplicatedEventsDAL repEventsDAL = new ReplicatedEventsDAL();
                        itemID = repEventsDAL.GetNextAvailableId(properties.ListId, contentDBName);
                    });
                }
                else
                {
                    itemID = properties.ListItemId;
                }

                // Guid.ToString uses the hyphenated form without braces; an item with ID 12 ends
                // the value with ";12".
                properties.AfterProperties[REPLICATIONSTATUSCOLUMN_FIELD_NAME] = webApplicationID.ToString() + ";" + webId.ToString() + ";" + listId.ToString() + ";" + itemID.ToString();
            }
            catch
            {
            }
            finally
            {
                this.EnableEventFiring();
            }
        }
    }
}
