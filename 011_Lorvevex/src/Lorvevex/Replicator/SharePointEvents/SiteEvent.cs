using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// A site collection was added, changed, deleted or backed up. SiteID names the site collection.
    /// </summary>
    public class SiteEvent : Event
    {
        /// <summary>
        /// Site collection codes use the 800s, directly after the web codes in the 700s.
        /// </summary>
        public enum Events
        {
            SiteCollectionAdd = 800,
            SiteCollectionUpdate = 801,
            SiteCollectionDelete = 802,
            SiteCollectionBackup = 803
        }

        public SiteEvent() { }

        public SiteEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        /// <summary>
        /// The site collection as recorded: its ID and the name the event carries. A deleted site
        /// collection is known by these alone.
        /// </summary>
        protected internal override IEntity RetrieveOldEntity(IReplicatorEventController EventController, out bool EntityFilled)
        {
            EntityFilled = true;
            ReplicatorSiteEntity site = new ReplicatorSiteEntity();
            site.EntityId = this.SiteID;
            site.EntityName = string.IsNullOrEmpty(this.PreviousName) ? this.ItemName : this.PreviousName;
            return site;
        }

        /// <summary>
        /// The live site collection; null once it is gone. Validation of the container has
        /// already reported a missing site collection for every code but delete.
        /// </summary>
        protected internal override IEntity RetrieveNewEntity(IReplicatorEventController EventController, IEntity OldEntity, out bool EntityFilled)
        {
            EntityFilled = false;
            if (this.EventTypeId == (int)Events.SiteCollectionDelete)
                return null;
            Site site = this.SourceSite;
            return site != null ? (ReplicatorSiteEntity)site : null;
        }
    }
}
