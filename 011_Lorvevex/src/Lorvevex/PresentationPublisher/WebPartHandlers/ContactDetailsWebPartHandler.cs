/*
 * Replicates a ContactFieldControl's Contact, which is a numeric item id in the site user info
 * list. Persist looks that id up in the source web's list and stores the display name and the
 * account login. When a login was found, it also stores a user entity whose logon name has been
 * denormalized through the operation host's connection. Apply maps that entity to a matching user
 * in the destination site where possible, searches the destination list for the login, and writes
 * the found item's id back to Contact.
 */
using Brabefen.Connections;
using Brabefen.Replicator;
using System;
using System.Collections;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Portal.WebControls;
using Microsoft.SharePoint;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    internal class ContactDetailsWebPartHandler : IWebPartHandler
    {
        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart)
        {
            ContactFieldControl contactFieldControl = (ContactFieldControl)WebPart;
            {
                ReplicatorUserEntity EmployeeUser = null;
                // This conversion runs outside the try below, so a failure here propagates to the
                // caller.
                int contact = Convert.ToInt32(contactFieldControl.Contact);
                SPListItem spListItem = null;
                string displayName = string.Empty;
                string accountLogin = string.Empty;
                // Any failure is swallowed. A missing item leaves both strings empty; a missing
                // Account value throws after displayName is set, so only accountLogin stays empty.
                // Either way no user entity is built.
                try
                {
#pragma warning disable 618
                    spListItem = Web.GetSPWeb().SiteUserInfoList.GetItemById(contact);
#pragma warning restore 618
                    displayName = spListItem.DisplayName;
                    accountLogin = spListItem["Account"].ToString();
                }
                catch
                {
                }
                if (!string.IsNullOrEmpty(accountLogin))
                {
                    EmployeeUser = new ReplicatorUserEntity();
                    EmployeeUser.SetSPUser(Web.ParentSite, accountLogin);
                    UserOperations.DenormalizeLogonName(EmployeeUser, OperationHost.Connection);
                }
                // All three keys are always added, with RepUser possibly null and the strings
                // possibly empty, so apply reads them without checking Contains.
                CustomWebPartPropertyBag.Add("RepUser", EmployeeUser);
                CustomWebPartPropertyBag.Add("DisplayName", displayName);
                CustomWebPartPropertyBag.Add("AccountLogin", accountLogin);
            }
        }

        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            ContactFieldControl contactFieldControl = (ContactFieldControl)WebPart;
            {
                string displayName = string.Empty;
                string accountLogin = string.Empty;
                ReplicatorUserEntity replicatorUserEntity = null;
                // These reads expect the keys written by persist; if AccountLogin or DisplayName
                // is absent, the indexer gives null and ToString throws.
                replicatorUserEntity = (ReplicatorUserEntity)CustomWebPartPropertyBag["RepUser"];
                accountLogin = CustomWebPartPropertyBag["AccountLogin"].ToString();
                displayName = CustomWebPartPropertyBag["DisplayName"].ToString();

                // Check the user might be different web so find the source user entity and use that
                
                try
                {
                    // With no stored entity, no destination match, or a failure that is swallowed
                    // below, the login captured at the source is used as is.
                    if (replicatorUserEntity != null)
                    {
                        UserOperations userOperations = new UserOperations(OperationHost);
                        ReplicatorUserEntity destinationUser = (ReplicatorUserEntity)userOperations.FindEntity(Web.ParentSite, replicatorUserEntity, replicatorUserEntity);
                        if (destinationUser != null)
                        {
                            // A user found in the destination site supplies its own login, so the
                            // query below searches for the destination's entry.
                            accountLogin = destinationUser.GetSPUser().LoginName;
                        }
                    }
                }
                catch
                {
                }

                // An empty login leaves Contact unchanged.
                if (!string.IsNullOrEmpty(accountLogin))
                {
#pragma warning disable 618
                    SPList siteUserInfoList = Web.GetSPWeb().SiteUserInfoList;
#pragma warning restore 618
                    SPQuery spQuery = new SPQuery();
                    // SecurityElement.Escape encodes XML-special characters in the login so it
                    // fits inside the CAML Value element.
                    spQuery.Query = "<Where><Eq><FieldRef Name='Name'/><Value Type='Text'>" + System.Security.SecurityElement.Escape(accountLogin) + "</Value></Eq></Where>";
                    SPListItemCollection items = siteUserInfoList.GetItems(spQuery);

                    // Only the first match is used. With no match, the apply fails with a
                    // ReplicatorException whose message ends with the login.
                    if (items.Count > 0)
                    {
                        SPListItem spListItem = items[0];
                        string contactId = spListItem.RecurrenceID;
                        contactFieldControl.Contact = Convert.ToInt32(contactId);
                    }
                    else
                    {
                        throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_USER") + accountLogin);
                    }
                }
            }
        }

        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            return false;
        }
    }
}
