/*
 * Replicates a summary links web part's people logins and link URLs. Persist walks the links in
 * order and fills two hashtables keyed by each link's position: a user entity for each people link
 * with a login, and a URL entity for each link with a URL. These are stored under
 * "SummaryLinkUsers" and "SummaryLinks". Apply uses the same positions on the target part,
 * replacing logins with the matching local user's name and URLs with versions rebased onto the
 * target web. Both sides must therefore hold the links in the same order.
 */
using System;
using Lorvevex.Replicator.SharePointEvents;
using System.Web.UI.WebControls.WebParts;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEntities;
using Brabefen.Replicator.Entities;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint.Publishing.WebControls;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.Fields;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class SummaryLinkWebPartHandler : IWebPartHandler
    {
        #region IWebPartHandler Members

        public void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            Hashtable htUsers = new Hashtable();
            Hashtable htUrls = new Hashtable();
            SummaryLinkWebPart sfwp = (SummaryLinkWebPart)WebPart;
            {
                int iIndex = 0;
                foreach (SummaryLink sl in sfwp.SummaryLinkValue.SummaryLinks)
                {
                    // A people link with a null or empty login is not recorded, but its position
                    // is still counted below.
                    if ((sl.IsPeopleLink) && (sl.LoginName != null) && (sl.LoginName.Length > 0))
                    {
                        ReplicatorUserEntity spUser = new ReplicatorUserEntity();
                        spUser.SetSPUser(Web.ParentSite, sl.LoginName);
                        // The logon name is denormalized through the source connection before the
                        // entity goes into the bag.
                        Brabefen.EntityOperations.SOM.UserOperations.DenormalizeLogonName(spUser, OperationHost.Connection);
                        htUsers.Add(iIndex, spUser);
                    }
                    if ((sl.LinkUrl != null) && (sl.LinkUrl.Length > 0))
                    {
                        SPUrlEntity en = new SPUrlEntity();
                        en.ParentEntity = Web;
                        en.SetUrl(sl.LinkUrl);
                        htUrls.Add(iIndex, en);
                    }
                    // The index advances for every link, recorded or not. Example: a people login
                    // at position 1 and URLs at positions 0 and 2 give user key {1} and URL keys
                    // {0, 2}.
                    iIndex++;
                }
                CustomWebPartPropertyBag.Add("SummaryLinkUsers", htUsers);
                CustomWebPartPropertyBag.Add("SummaryLinks", htUrls);
            }
        }
        public void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            SummaryLinkWebPart sfwp = (SummaryLinkWebPart)WebPart;
            {
                if (CustomWebPartPropertyBag.Contains("SummaryLinkUsers"))
                {
                    Hashtable htUsers = (Hashtable)CustomWebPartPropertyBag["SummaryLinkUsers"];
                    SummaryLinkFieldValue slvUsers = sfwp.SummaryLinkValue;
                    foreach (DictionaryEntry de in htUsers)
                    {
                        // The key is the original link position and indexes SummaryLinks directly,
                        // so the target part must have a link at that position or the access
                        // throws.
                        int iIndex = Convert.ToInt32(de.Key);
                        ReplicatorUserEntity spUser = (ReplicatorUserEntity)de.Value;
                        if (spUser != null)
                        {
                            Brabefen.EntityOperations.SOM.UserOperations ueo = new Brabefen.EntityOperations.SOM.UserOperations(OperationHost);
                            // The user is looked up on the target site; if no match is found,
                            // the link keeps its login and the remaining links are still
                            // processed.
                            ReplicatorUserEntity LocalSPUser = (ReplicatorUserEntity)ueo.FindEntity(Web.ParentSite, spUser, spUser);
                            if (LocalSPUser != null)
                            {
                                slvUsers.SummaryLinks[iIndex].LoginName = LocalSPUser.EntityName;
                            }
                        }
                    }
                    // The edited value is assigned back to the part's property before the URL pass
                    // reads it again.
                    sfwp.SummaryLinkValue = slvUsers;
                }
                if (CustomWebPartPropertyBag.Contains("SummaryLinks"))
                {
                    Hashtable htUrls = (Hashtable)CustomWebPartPropertyBag["SummaryLinks"];
                    SummaryLinkFieldValue slvUrls = sfwp.SummaryLinkValue;
                    foreach (DictionaryEntry de in htUrls)
                    {
                        int iIndex = Convert.ToInt32(de.Key);
                        SPUrlEntity spUrl = (SPUrlEntity)de.Value;
                        // The URL entity is re-parented to the target web before UpdateUrl runs,
                        // and the link receives the resulting ContextUrl.
                        spUrl.ParentEntity = Web;
                        spUrl.UpdateUrl();
                        slvUrls.SummaryLinks[iIndex].LinkUrl = spUrl.ContextUrl;                        
                    }
                    sfwp.SummaryLinkValue = slvUrls;
                }
            }
        }
        public bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // Returns false: nothing is changed after saving.
            bool IsWebUpdated = false;

            return IsWebUpdated;
        }

        #endregion
    }
}
