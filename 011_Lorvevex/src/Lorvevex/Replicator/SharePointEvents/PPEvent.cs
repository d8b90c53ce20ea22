using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// Presentation publisher (look and feel) event: the navigation, master page, title, welcome
    /// page, tree view, theme or logo of a web changed. The entity is the web itself.
    /// </summary>
    public class PPEvent : WebEvent
    {
        /// <summary>
        /// The look and feel codes EventFactory routes to PPEvent, and the list codes the presentation
        /// publisher queues under its own names. Events whose code is defined here stay on their own
        /// web when queued; all others move to the parent web.
        /// </summary>
        public enum LookAndFeelEvents
        {
            listItemUpdated = 1,
            listCreated = 100,
            listUpdated = 101,
            listDeleted = 102,
            SiteNavigationUpdate = 9010,
            SiteMasterPageUpdate = 9015,
            SiteTitleUpdate = 9016,
            SiteWelcomePageUpdate = 9017,
            SiteTreeViewUpdate = 9018,
            SiteThemeUpdate = 9019,
            SiteLogoUpdate = 9020
        }

        /// <summary>
        /// Standard item and web codes the publish server treats specially when queuing.
        /// </summary>
        public enum StandardEvent
        {
            ItemAdded = 0,
            ItemUpdated = 1,
            WebRenamed = 701
        }

        public PPEvent() { }

        public PPEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        /// <summary>
        /// The web whose look and feel changed, as it is now. The entity mappers read and write
        /// its look and feel settings.
        /// </summary>
        protected internal override IEntity RetrieveNewEntity(IReplicatorEventController EventController, IEntity OldEntity, out bool EntityFilled)
        {
            EntityFilled = false;
            Web web = this.ChildWeb;
            return web != null ? web.Entity : null;
        }
    }
}
