/*
 * Holds one target of a replication map: the farm, connection and repository it points at, plus
 * its URL, enabled flag and direction, and an optional entity for the location. ReplicationMap's
 * XML keeps only the farm, connection and repository ids, and its LoadXML builds these objects
 * with the other fields at their defaults.
 */
using System;
using Brabefen.Entities;
using Brabefen.Events.Interfaces.ReplicationMaps;

namespace Brabefen.Replicator.Entities.ReplicationMaps
{
        public class ReplicationMapLocation : ILocation
        {
            #region Fields

            private Guid _farmId = Guid.Empty;
            private Guid _connectionId = Guid.Empty;
            private string _repositoryId = string.Empty;
            private string _repositoryUrl = string.Empty;
            private bool _enabled = false;
            /// <summary>
            /// A new location replicates in both directions and starts disabled until set
            /// otherwise.
            /// </summary>
            private Direction _direction = Direction.Bidirectional;
            private IEntity _locationEntity = null;

            #endregion

            #region Constructors

            public ReplicationMapLocation( ) { }

            #endregion

            #region Properties

            public Guid FarmId
            {
                get { return _farmId; }
                set { _farmId = value; }
            }

            public Guid ConnectionId
            {
                get { return _connectionId; }
                set { _connectionId = value; }
            }

            public string RepositoryId
            {
                get { return _repositoryId; }
                set { _repositoryId = value; }
            }

            public string RepositoryUrl
            {
                get { return _repositoryUrl; }
                set { _repositoryUrl = value; }
            }

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public Direction Direction
            {
                get { return _direction; }
                set { _direction = value; }
            }

            public IEntity LocationEntity
            {
                get { return _locationEntity; }
                // Only code in this assembly can set the entity; it starts null.
                internal set { _locationEntity = value; }
            }

            #endregion
        }
}
