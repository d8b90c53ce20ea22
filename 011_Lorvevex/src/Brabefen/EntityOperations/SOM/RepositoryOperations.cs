/*
 * Handles the repository entity at the top of the entity tree. Filling it lists the publish
 * server's sites as its child containers. Conflict checks report none, locking and cascading do
 * nothing, and create, update and delete throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;
using Brabefen.EntityOperations.SOM;
using Brabefen.Connections.SOM;
using Brabefen.Entities;

using Brabefen.Events.Interfaces;
using Brabefen.Events;
using Lorvevex.Replicator.BusinessEntities;
using Brabefen.Replicator.Utilities;
using Lorvevex.Replicator.Utilities;
using Brabefen.Entities.SOM;
using Brabefen.EntityOperations;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Data;

using Brabefen.Replicator;
using System.Web;
using Brabefen.Licensing;
using Brabefen.Replicator.Data;

using Lorvevex.Replicator.Rules.Conditions;

using Microsoft.Office.Excel.WebUI;
using System.DirectoryServices;
using Lang = System.Globalization;
using Database = Lorvevex.Common.Databases.Database;

namespace Brabefen.EntityOperations.SOM
{
    public class RepositoryOperations : OperationBase
    {
        public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
        {

            // The operation host's connection must be a SOM connection, whose publish server
            // supplies the sites; the cast throws otherwise.
            Lorvevex.Replicator.SPPublishServer publishServer = ((Brabefen.Connections.SOM.Connection)this.OperationHost.Connection).PublishServer;


            List<IEntity> children = new List<IEntity>();
            foreach (Lorvevex.Replicator.Site site in publishServer.Sites)
            {
                // A site whose Entity cannot be produced is logged and skipped, so one failing
                // site does not stop the others from being listed.
                try
                {
                    children.Add(site.Entity);
                }
                catch (Exception ex)
                {
                    ReplicatorException.LogErrorException(ex);
                }
            }

            // With no sites, ChildContainers is left as it was instead of being set to an empty
            // array.
            if (children.Count > 0)
            {
                Entity.ChildContainers = children.ToArray();
            }
        }

        // The repository (the publish server's web application) is only listed; replication
        // never creates, changes, locks or deletes it.

        public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
        {
            // Always reports no conflict for the repository.
            return false;
        }

        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
        }

        public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
        {
            throw new NotSupportedException("The repository is not created by replication.");
        }

        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
        {
            throw new NotSupportedException("The repository is not updated by replication.");
        }

        public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
        {
            throw new NotSupportedException("The repository is not deleted by replication.");
        }

        /// <summary>
        /// Nothing is cascaded from the repository.
        /// </summary>
        public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
        }
    }
}
