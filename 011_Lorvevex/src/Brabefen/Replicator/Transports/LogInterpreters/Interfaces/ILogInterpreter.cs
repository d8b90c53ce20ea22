/*
 * Contract that reads a transfer log file at a path and returns the package state, status and
 * status message through out parameters.
 */
using Brabefen.Replicator.Transports.Configurations.Interfaces;
using Brabefen.Replicator.Transports.Configurations;
using Brabefen.Replicator.Interfaces;

namespace Brabefen.Replicator.Transports.LogInterpreters.Interfaces
{
    public interface ILogInterpreter
    {
            void InterpretLog(string LogFileLocation, out PackageState PackageState, out PackageStatus PackageStatus, out string PackageStatusMessage);
    }
}
