/*
 * A ReplicatorDatabase with no context connection, so its connection ID falls back to Guid.Empty
 * and its map families get a null publish server; UpdateReplicationMapFamily also checks for this
 * type. It adds removal of maintenance locks.
 */
namespace Lorvevex.Replicator.Utilities.Databases
{
    using System;
    using System.Reflection;
    using Lorvevex.Common.Databases;
    using Brabefen.Connections;
        using Brabefen.Replicator;
        using Brabefen.Replicator.Data;

    public class ReplicatorDatabaseConfig : ReplicatorDatabase
    {
        public ReplicatorDatabaseConfig(string ServerName, string SharePointDBName, bool EnableConnectionPooling)
            : base(null, ServerName, SharePointDBName, EnableConnectionPooling)
        {
        }

        /// <summary>
        /// Follows the same reflection chain as markUpgrading to reach the replicator's config
        /// database, then removes the locks for ConnectionId, passing null as the second argument.
        /// A missing type, property or connection makes it a silent no-op, but unlike markUpgrading
        /// nothing is caught, so exceptions reach the caller.
        /// </summary>
        public void RemoveMaintenanceLocks(Guid ConnectionId)
        {
            Type replicatorType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.Replicator");
            if (replicatorType != null)
            {
                PropertyInfo replicatorConnectionProperty = replicatorType.GetProperty("ReplicatorConnection");
                if (replicatorConnectionProperty != null)
                {
                    object replicatorConnectionObj = replicatorConnectionProperty.GetValue(this.ReplicatorObject, null);
                    if (replicatorConnectionObj != null)
                    {
                        Type replicatorConnectionType = System.Reflection.Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.Replicator.Connection");
                        if (replicatorConnectionType != null)
                        {
                            PropertyInfo replicatorConfigDatabaseProperty = replicatorConnectionType.GetProperty("ReplicatorConfigDatabase");
                            if (replicatorConfigDatabaseProperty != null)
                            {
                                ReplicatorDatabase tempDB = (ReplicatorDatabase)replicatorConfigDatabaseProperty.GetValue(replicatorConnectionObj, null);
                                using (ReplicatorConfigDAL replicatorConfig = new ReplicatorConfigDAL(tempDB, this.Impersonator))
                                {
                                    replicatorConfig.RemoveDatabaseMaintenanceLocks(ConnectionId, null);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
