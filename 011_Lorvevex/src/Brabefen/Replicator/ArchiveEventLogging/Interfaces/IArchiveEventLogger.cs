/*
 * Contract for archiving one event log file under a given archive configuration, with a boolean
 * outcome.
 */
using Lorvevex.Replicator;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.KPI;
using ICSharpCode.SharpZipLib.Zip;
using Brabefen.Replicator.ArchiveEventLogging.Configurations;
using System.IO;

namespace Brabefen.Replicator.ArchiveEventLogging.Interfaces
{
    public interface IArchiveEventLogger
    {
        bool ArchiveEventLog(ArchiveEventLoggingConfiguration ArchiveEventLogConfiguration, FileInfo EventLogFileInfo);
    }
}
