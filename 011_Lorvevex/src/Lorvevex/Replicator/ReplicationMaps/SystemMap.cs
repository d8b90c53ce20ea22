/*
 * Models a fixed root replication map for system-level objects whose identity, URLs and settings
 * are constants rather than stored values. Setters either do nothing or throw, and Update and
 * Delete do nothing, so no configuration on this map is persisted. The only stored state is the
 * server list, which is built on the first read of Servers from the owning PublishServer's servers
 * and then reused. ValidEventCheck accepts every event.
 */
namespace Lorvevex.Replicator.ReplicationMaps
{
    // Using Sytem Base Global class
    using System;
    using System.Runtime.Remoting;
    using System.Linq;
    
    using System.Web;

    // Using SharePoint Library
    using Microsoft.SharePoint;
    using Brabefen.Connections.SOM;

    // Using Other Custom or Special Library
    using Lorvevex.Replicator.ReplicationMaps;
    using Lorvevex.Replicator.BusinessEntities;
    using Brabefen.Replicator;
    using Lorvevex.Replicator.SharePointEvents;
    using Brabefen.EntityOperations;
    using Brabefen.Entities;
    using Brabefen.Connections;
    using Brabefen.Licensing;
    using Brabefen;

    /// A system map is the fixed, root-level map for system-level objects. It is always enabled and valid,
    /// and every event sent with it is accepted.
    [Serializable]
    internal class SystemMap : ReplicationMap
    {
        #region Fields

        /// <summary>
        /// Static and shared by all instances; ID returns this value whatever is assigned to it.
        /// </summary>
        internal static Guid SYSTEMMAPID = new Guid("{620E8B73-04A1-4CE3-B5A0-51B43070FCEF}");

        /// <summary>
        /// Cache for Servers; it stays null until the first read fills it.
        /// </summary>
        private ReplicationMapServerCollection _servers;

        #endregion

        #region Constructors

        /// <summary>
        /// Only sets the type; unlike the other constructor it does not set PublishServer or
        /// MapOwner.
        /// </summary>
        public SystemMap()
        {
            Type = ReplicationMapType.System;
        }

        /// <summary>
        /// Passes null and false to the base constructor, then records the publish server and takes
        /// its Entity as the map owner.
        /// </summary>
        public SystemMap(PublishServer PublishServer, BaseCollection ParentCollection) : base(PublishServer, ParentCollection, null, false)
        {
            this.PublishServer = PublishServer;
            MapOwner = PublishServer.Entity;
        }

        #endregion

        #region Properties

        public override System.Guid ID
        {
            get { return SystemMap.SYSTEMMAPID; } 
            // Empty setter, so assignments are ignored and the ID stays fixed.
            internal set
            {
            }
        }

        public override System.Guid FamilyId
        {
            // Builds the same GUID as SYSTEMMAPID on every read, so FamilyId and ID are always
            // equal.
            get { return new Guid("{620E8B73-04A1-4CE3-B5A0-51B43070FCEF}"); }
        }

        public override System.Guid InheritanceReplicationMapID
        {
            // Empty GUID, matching InheritanceReplicationMap returning the map itself.
            get
            { return System.Guid.Empty;}
        }

        public override string ConfigureURL
        {
            get { return string.Empty; }
        }

        public override string Url
        {
            get
            {
                return "/";
            }
            set
            {
                // The root URL is fixed, and any assignment throws.
                throw new ArgumentException();
            }
        }

        public override string ParentRelativeUrl
        {
            get
            {
                return "/";
            }
            internal set
            {
                throw new ArgumentException();
            }
        }

        public override bool InheritParentSettings
        {
            get
            {
                // Always false and cannot be set, so this map never takes settings from a parent.
                return false;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override ReplicationMap InheritanceReplicationMap
        {
            get
            {
                // Returns the map itself, and assigning a different one throws.
                return this;
            }
            internal set
            {
                throw new NotImplementedException();
            }
        }

        public override bool Enabled
        {
            get
            {
                return true;
            }
            set
            {
                // don't have to set this, as this is forced
            }
        }

        public override bool IsValid
        {
            get { return true; }
        }

        public override ReplicationMap.ReplicationMapType Type
        {
            get { return ReplicationMap.ReplicationMapType.System; }
        }

        public override EventGroup[] SupportedEventGroups
        {
            // Returns null rather than an empty array, so code reading these groups gets no array
            // to iterate.
            get { return null; }
        }

        public override EventGroup[] QueueableEventGroups
        {
            get { return null; }
        }

        /// Map server collection.
        public override ReplicationMapServerCollection Servers
        {
            get
            {
                // Fills the cache only once, so later reads return the same collection and servers
                // added to the publish server afterwards do not appear here.
                if (_servers == null)
                {
                    _servers = base.Servers;

                    // Suppress events so list is not cleared before adding new elements from parent PublishServer 
                    // From topology and adding them to this SystemMap
                    _servers.SuppressEvents = true;
                    foreach (Server server in this.PublishServer.Servers)
                    {
                        _servers.Add(server, false);
                    }
                }

                return _servers;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Does nothing, so calling it saves nothing for this map.
        /// </summary>
        public override void Update()
        {
        }

        public override void Delete()
        {
        }

        /// <summary>
        /// Accepts every event without inspecting it, null included.
        /// </summary>
        public override bool ValidEventCheck(Event SharePointEvent)
        {
            return true;
        }

        #endregion
    }
}
