/*
 * Removes a replication map family by its local id through the deleteReplicationMapFamily stored
 * procedure, using the connection that BaseDAL opens on first use under the impersonated admin
 * identity.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Common.Databases;
using Brabefen.Replicator.Utilities;

namespace Brabefen.Replicator.Data
{
    public class ReplicationObjectsDAL:BaseDAL
    {
        public ReplicationObjectsDAL(Lorvevex.Common.Databases.Database Database, Lorvevex.Common.Impersonator Impersonator)
            : base(Database, Impersonator)
        {
        }

        public void DeleteMapFamily(System.Guid LocalFamilyId)
        {
            try
            {
                SqlHelper.ExecuteNonQuery(Connection, CommandType.StoredProcedure, "deleteReplicationMapFamily",
                                          new SqlParameter("@LocalFamilyId", LocalFamilyId));
            }
            catch(System.Data.SqlClient.SqlException sqlEx)
            {
                //log error
                if (LogExceptions)
                    ReplicatorException.LogWarningException(sqlEx);
                // The SqlException is rethrown unchanged after the optional warning log, so
                // callers still see the failure and its error number.
                throw ;
            }
        }
    }
}
