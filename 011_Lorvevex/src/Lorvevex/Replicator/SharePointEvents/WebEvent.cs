using System;
using System.Collections.Generic;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;
using Microsoft.SharePoint;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// Web event: a web site, or a content type or site column of a web, was added, changed or
    /// deleted. The event's SiteID and WebID name the web that holds the change; ItemGuid names the
    /// web the change is about.
    /// </summary>
    public class WebEvent : Event
    {
        /// <summary>
        /// The values are the stored event codes that EventFactory routes to WebEvent.
        /// </summary>
        public enum Events
        {
            WebAdd = 700,
            WebUpdate = 701,
            WebDelete = 702,
            ContentTypeAdd = 3100,
            ContentTypeUpdate = 3101,
            ContentTypeDelete = 3102,
            SiteColumnAdd = 3200,
            SiteColumnUpdate = 3201,
            SiteColumnDelete = 3202,
            RecycleBinRestore = 3301
        }

        private Web _childWeb;

        public WebEvent() { }

        public WebEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        /// <summary>
        /// Copies the site collection and web IDs of the given web onto the event.
        /// </summary>
        public void SetWeb(SPWeb Web)
        {
            SiteID = Web.Site.ID;
            WebID = Web.ID;
        }

        /// <summary>
        /// The web the event is about: the web named by ItemGuid, or the event's own web when no
        /// item is named. A missing web surfaces from the web collection as KeyNotFoundException.
        /// </summary>
        public Web ChildWeb
        {
            get
            {
                if (_childWeb == null && this.SourceSite != null)
                {
                    _childWeb = (this.ItemGuid == Guid.Empty) ? this.SourceWeb : this.SourceSite.AllWebs.GetWebByID(this.ItemGuid);
                }
                return _childWeb;
            }
        }

        /// <summary>
        /// The entity that holds the changed one: the site collection for a site's root web, the
        /// event's web otherwise.
        /// </summary>
        protected virtual IEntity ContainerEntity
        {
            get
            {
                if (this.SourceWeb != null)
                    return this.SourceWeb.Entity;
                return this.SourceSite != null ? this.SourceSite.Entity : null;
            }
        }

        /// <summary>
        /// Builds the entity as it was before the change from the name the event recorded: the
        /// previous name of a renamed entity, its item name otherwise.
        /// </summary>
        protected IEntity createOldEntity(IEntity Entity)
        {
            Entity.ParentEntity = this.ContainerEntity;
            Entity.EntityName = string.IsNullOrEmpty(this.PreviousName) ? this.ItemName : this.PreviousName;
            if (this.ItemGuid != Guid.Empty)
                Entity.EntityId = this.ItemGuid;
            return Entity;
        }

        /// <summary>
        /// Finds the entity as it is now in its container; the controller fills it. Entities that
        /// cannot be found give null, which the controller reports as a missing entity.
        /// </summary>
        protected IEntity findNewEntity(IReplicatorEventController EventController, IEntity OldEntity)
        {
            try
            {
                return EventController.EntityOperations.FindEntity(this.ContainerEntity, OldEntity, null);
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// The old entity carries only the recorded name, so it needs no fill.
        /// </summary>
        protected internal override IEntity RetrieveOldEntity(IReplicatorEventController EventController, out bool EntityFilled)
        {
            EntityFilled = true;
            return createOldEntity(createEntity());
        }

        protected internal override IEntity RetrieveNewEntity(IReplicatorEventController EventController, IEntity OldEntity, out bool EntityFilled)
        {
            EntityFilled = false;
            return findNewEntity(EventController, OldEntity);
        }

        /// <summary>
        /// The entity class for this event's code.
        /// </summary>
        protected virtual IEntity createEntity()
        {
            switch (this.EventTypeId)
            {
                case (int)Events.ContentTypeAdd:
                case (int)Events.ContentTypeUpdate:
                case (int)Events.ContentTypeDelete:
                    return new ReplicatorContentTypeEntity();
                case (int)Events.SiteColumnAdd:
                case (int)Events.SiteColumnUpdate:
                case (int)Events.SiteColumnDelete:
                    return new SiteColumnEntity();
                default:
                    return new ReplicatorWebEntity();
            }
        }
    }
}
