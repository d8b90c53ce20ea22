/*
 * Handles the deletion of a whole replication map family that is identified only by its GUID.
 * ExtractEntities builds a bare ReplicationMapFamily that carries just the GUID from the event's
 * source data. FindTargetEntity resolves the live family on the publish server reached through the
 * connection. Lock registers the event with a map path made entirely of empty GUIDs, and Apply
 * removes the family through the remote tables if one was found. SetParentContext hands the base
 * class the replicator's own connection, with the incoming connection set as its context.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brabefen.Connections.SOM;
using Brabefen.EntityOperations.SOM;
using Brabefen.Entities;
using Brabefen.Events;
using Brabefen.Events.Interfaces;
using Brabefen.Replicator.Data;
using Brabefen.Replicator.Entities;
using ReplicatorConnection = Brabefen.Connections.Replicator.Connection;
using SPConnection = Brabefen.Connections.SOM.Connection;
using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using PackageDAL = Brabefen.Replicator.Data.ReplicationPackagesDAL;
using Brabefen.KPI;
using Brabefen.Licensing;

namespace Brabefen.Replicator.EventControllers
{
    /// <summary>
    /// Controller class to delete replication map families
    /// </summary>
    internal class ReplicationMapFamilyDeleteController : ReplicatorEventController
    {
        private IEntity _mapContainer;
        public IEntity MapContainer
        {
            get { return _mapContainer; }
            set { _mapContainer = value; }
        }

        public override void SetParentContext(Brabefen.Connections.IConnection Connection, IEntity ParentContainer)
        {
            // The context is set before the replicator connection is passed on, so its
            // ContextConnection is the incoming connection when the publish server is resolved
            // later.
            this.Replicator.ReplicatorConnection.SetContext(Connection);
            base.SetParentContext(this.Replicator.ReplicatorConnection, ParentContainer);
        }

        public override void ExtractEntities()
        {
            // GetSafeUninitializedObject creates the instance without running a constructor, so
            // every field except Id keeps its default value; only Id is used for the lookup and
            // the lock.
            ReplicationMapFamily OldMapFamily = (ReplicationMapFamily)FormatterServices.GetSafeUninitializedObject(typeof(ReplicationMapFamily));
            // The source data must be the family GUID text alone; the Guid constructor throws
            // FormatException for anything else.
            OldMapFamily.Id = new Guid(Event.SharePointEvent.SourceData);
            this.ControllerEvent.OldEntity = OldMapFamily;
        }

        /// <summary>
        /// replication map family's parent (i.e. what it is scoped to) is the replication family group
        /// and the only difference between them is GUID
        /// </summary>
        public override void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
            ReplicationMapFamily OldMapFamily = (ReplicationMapFamily)this.ControllerEvent.OldEntity;
            PublishServer pub = null;
            if (Connection is SPConnection)
            {
                pub = ((SPConnection)Connection).PublishServer;
            }
            else if (Connection is ReplicatorConnection)
            {
                ReplicatorConnection lgc_Connection = (ReplicatorConnection)Connection;
                if (lgc_Connection.ContextConnection is SPConnection)
                {
                    pub = ((SPConnection)lgc_Connection.ContextConnection).PublishServer;
                }
                else if (lgc_Connection.ContextConnection.GetType().FullName.ToLower().Contains("tornenor"))
                {
                    pub = this.Replicator.PublishServers.GetPublishServerByID(TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID);
                }
            }

            // A missing family is swallowed unless ThrowExceptionIfMissing is set, and
            // TargetEntity is then left as it was.
            try
            {
                // pub stays null when the context connection is neither SOM nor Tornenor, and
                // this line then throws NullReferenceException rather than KeyNotFoundException.
                this.ControllerEvent.TargetEntity = pub.AllReplicationMapFamilies.GetMapFamily(OldMapFamily.Id);
            }
            catch (KeyNotFoundException)
            {
                if (ThrowExceptionIfMissing)
                {
                    throw;
                }
            }
        }

        public override void Lock(bool IgnoreEvent)
        {
            Server Server = base.CurrentQueueItem.Server;
            ReplicationMapFamily OldMapFamily = (ReplicationMapFamily)this.ControllerEvent.OldEntity;

			Guid site = Guid.Empty;
            // The family add/update lock puts the site GUID first, but here all three parts of the
            // semicolon-joined path are Guid.Empty.
            string mapPath = string.Format("{0};{1};{2}", Guid.Empty, Guid.Empty, Guid.Empty);
            // Adaptive packages always lock with IgnoreEvent set, whatever the caller passed.
            if (Event.ReplicationPackage.Adaptive) IgnoreEvent = true;

			// The site argument is still Guid.Empty because nothing assigns it. The connection ID
			// sent is the context connection's, which needs base.Connection to be a replicator
			// connection for the cast.
			Connection.Lock(Guid.Empty, site, Event.EventID, Event.EventType,
							mapPath, Server.ServerID, OldMapFamily.Id, 
							((ReplicatorConnection)base.Connection).ContextConnection.Id.ToString(), 
							IgnoreEvent, Event.ForceAdd, Event.OriginEventID, Event.OriginEventCaptureTime,
							Event.OriginWebApplicationName, Event.QueueSetName);

		}

        public override void Apply(ReplicationQueueItem QueueItem)
        {
            ReplicationMapFamily Target = (ReplicationMapFamily)this.ControllerEvent.TargetEntity;
            // if we didn't find a target, there's nothing to do
            if (Target != null)
            {
                Target.DeleteFromRemote(QueueItem.Server); // update tables directly over remote
            }
		}
	}
}
