/*
 * Handles a replicator admin farm settings event. ExtractEntities takes the old entity from the
 * SharePoint event, then asks the event for the new entity, passing the old one in. Lock and Apply
 * both do nothing unless that old entity is present. When it is, Lock registers an item lock keyed
 * by the admin farm name, and Apply writes the old entity's values back through
 * AdministrativeFarmSettings.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.SharePointEvents;
using Brabefen.Replicator.Interfaces;
using Brabefen.Connections;
using Brabefen.Connections.SOM;

namespace Brabefen.Replicator.EventControllers
{
    internal class ReplicatorAdminFarmSettingsController : ReplicatorEventController
    {
        public ReplicatorAdminFarmSettingsController()
        {
        }

        /// <summary>
        /// Casts whatever the controller event holds as its old entity. It returns null when
        /// nothing was extracted, and the cast fails if another entity type was stored there.
        /// </summary>
        public ReplicatorAdminFarmSettingsEntity OldReplicatorAdminFarmSettingsEntity
        {
            get
            {
                return (ReplicatorAdminFarmSettingsEntity)this.ControllerEvent.OldEntity;
            }
        }

        public override void ExtractEntities()
        {
            Lorvevex.Replicator.SharePointEvents.ReplicatorAdminFarmEvent sharePointEvent = (Lorvevex.Replicator.SharePointEvents.ReplicatorAdminFarmEvent)this.Event.SharePointEvent;
            bool oldPartial = false;
            // The old entity is stored before the new one is retrieved because RetrieveNewEntity
            // receives it as an argument.
            Brabefen.Entities.IEntity entity = sharePointEvent.RetrieveOldEntity(this, out oldPartial);
            this.ControllerReplicatorEvent.OldEntity = entity;
            bool newPartial = false;
            this.ControllerReplicatorEvent.NewEntity = sharePointEvent.RetrieveNewEntity(this, entity , out newPartial);
        }

        public override void Lock(bool IgnoreEvent)
        {
            // With no old entity there is no farm name to key the lock on, so no lock is taken.
            if (OldReplicatorAdminFarmSettingsEntity != null)
            {
                // The lock uses Guid.Empty as the item id and is keyed by the replicator's farm ID
                // and the admin farm name, with the event's ForceAdd flag passed through.
                Lorvevex.Replicator.Server server = this.CurrentQueueItem.Server;
                ((Brabefen.Connections.SOM.Connection)Connection).PublishServer.AddItemLock(Event, server, Guid.Empty, Replicator.FarmID, OldReplicatorAdminFarmSettingsEntity.AdminFarmName, IgnoreEvent, Event.ForceAdd);
            }
        }

        public override void Apply(ReplicationQueueItem QueueItem)
        {
            if (OldReplicatorAdminFarmSettingsEntity != null)
            {
                // The update is built only from the old entity, using its name, id and web app
                // proxy id, with the final argument fixed at false.
                Replicator.AdministrativeFarmSettings.Update(OldReplicatorAdminFarmSettingsEntity.AdminFarmName,
                    OldReplicatorAdminFarmSettingsEntity.AdminFarmID,
                    OldReplicatorAdminFarmSettingsEntity.FarmSettingsWebAppProxyId,
                    false);
            }
        }
    }
}
