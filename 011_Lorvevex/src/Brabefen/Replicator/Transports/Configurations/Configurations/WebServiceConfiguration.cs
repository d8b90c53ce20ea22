using Brabefen.Replicator.Transports.Configurations.Interfaces;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Remote;

namespace Brabefen.Replicator.Transports.Configurations.Configurations
{
    /// <summary>
    /// Configuration of a connection that is reached through the replicator web service: the
    /// communication test asks the remote replicator's web service to test the connection back.
    /// </summary>
    public class WebServiceConfiguration : IConfiguration
    {
        public WebServiceConfiguration() { }

        /// <summary>
        /// Calls TestRemoteConnection on the remote web service (at the secondary URL when asked);
        /// a remote replicator older than claims-based authentication is asked without the user
        /// confirmation. A failure comes back as the web service's exception.
        /// </summary>
        public bool TestCommunication(Server Server, bool ConfirmUser, bool UseSecondaryUrl = false)
        {
            ReplicationHandler rh = Server.GetReplicationHandler(UseSecondaryUrl);
            if (Server.ReplicatorVersion < Versions.ClaimsBasedAuthVersion)
            {
                return rh.TestRemoteConnection();
            }
            return rh.TestRemoteConnection(ConfirmUser);
        }
    }
}
