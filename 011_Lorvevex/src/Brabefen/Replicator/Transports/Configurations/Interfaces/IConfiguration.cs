/*
 * Configuration type codes, with None at -1, and a contract for testing communication with a
 * server, optionally through its secondary URL.
 */
using Brabefen.Replicator.Transports;
using Brabefen.Replicator.Transports.Interfaces;
using Lorvevex.Replicator;

namespace Brabefen.Replicator.Transports.Configurations.Interfaces
{
    public enum ConfigurationType { None = -1, WebService = 0 };

    public interface IConfiguration
    {
        bool TestCommunication(Server Server, bool ConfirmUser, bool UseSecondaryUrl = false);
    }
}
