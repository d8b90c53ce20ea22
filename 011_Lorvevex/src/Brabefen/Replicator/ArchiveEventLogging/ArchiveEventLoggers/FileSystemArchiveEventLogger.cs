/*
 * Archives an event log file by moving it into the configured archive folder under its own name,
 * returning true on success; an IOException during the move gives false instead of propagating.
 */
using System.IO;

namespace Brabefen.Replicator.ArchiveEventLogging.ArchiveEventLoggers
{
	public class FileSystemArchiveEventLogger : Interfaces.IArchiveEventLogger
	{
		#region Methods

			public bool ArchiveEventLog(Configurations.ArchiveEventLoggingConfiguration ArchiveEventLogConfiguration, FileInfo EventLogFileInfo)
			{
				Configurations.FileSystemEventLoggingConfiguration ArchiveConfig = (Configurations.FileSystemEventLoggingConfiguration)ArchiveEventLogConfiguration;
				bool ret = false;

				try
				{
					EventLogFileInfo.MoveTo(ArchiveConfig.EventLogArchiveFolder + "\\" + EventLogFileInfo.Name);
					ret = true;
				}
				catch (IOException) { }

				return ret;
			}

		#endregion
	}
}
