using System;
using System.Data;
using Brabefen.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Replicator.EventControllers;

namespace Lorvevex.Replicator.SharePointEvents
{
    /// <summary>
    /// A view of a list was added, changed or deleted, or all views of a list were cleared. ListID
    /// names the list; ItemName is the view's title.
    /// </summary>
    public class ViewEvent : ListEvent
    {
        /// <summary>
        /// The values are the stored event codes that EventFactory routes to ViewEvent.
        /// </summary>
        public new enum Events
        {
            ViewAdd = 9000,
            ViewDelete = 9001,
            ViewUpdate = 9002,
            ClearViews = 9003
        }

        public ViewEvent() { }

        public ViewEvent(EventCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        { }

        /// <summary>
        /// The view as recorded, under the list that holds it.
        /// </summary>
        protected internal override IEntity RetrieveOldEntity(IReplicatorEventController EventController, out bool EntityFilled)
        {
            EntityFilled = true;
            ViewEntity view = new ViewEntity();
            view.ParentEntity = this.SourceList;
            view.EntityName = string.IsNullOrEmpty(this.PreviousName) ? this.ItemName : this.PreviousName;
            if (this.ItemGuid != Guid.Empty)
                view.EntityId = this.ItemGuid;
            return view;
        }

        /// <summary>
        /// The view as it is now in its list; deleted and cleared views have none.
        /// </summary>
        protected internal override IEntity RetrieveNewEntity(IReplicatorEventController EventController, IEntity OldEntity, out bool EntityFilled)
        {
            EntityFilled = false;
            if (this.EventTypeId == (int)Events.ViewDelete || this.EventTypeId == (int)Events.ClearViews || this.SourceList == null)
                return null;
            try
            {
                return EventController.EntityOperations.FindEntity(this.SourceList, OldEntity, null);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
