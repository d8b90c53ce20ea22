/*
 * Holds one setting, the event log archive folder, backed by the base class's configuration XML.
 * The getter reads the value from that XML on first use and caches it. The setter creates the
 * folder through FileSystemArchiveHelpers before writing the value back.
 */
namespace Brabefen.Replicator.ArchiveEventLogging.Configurations
{
	public class FileSystemEventLoggingConfiguration : ArchiveEventLoggingConfiguration
	{
		#region Fields

			private string _eventLogArchiveFolder = string.Empty;

		#endregion
		#region Constructors

			public FileSystemEventLoggingConfiguration()
				: base()
			{

			}

			public FileSystemEventLoggingConfiguration(string ArchiveEventLoggingConfigurationString)
				: base(ArchiveEventLoggingConfigurationString)
			{

			}

		#endregion
		#region Properties

			public string EventLogArchiveFolder
			{
				get 
				{
					// An empty cached value counts as not loaded, so a stored empty setting is
					// re-read from the XML on each access.
					if (string.IsNullOrEmpty(_eventLogArchiveFolder))
					{
						_eventLogArchiveFolder = retrieveSettingFromArchiveEventLoggingConfigurationXML<string>("EventLogArchiveFolder");
					}
					return _eventLogArchiveFolder;
				}
				set 
				{ 
					_eventLogArchiveFolder = value;
					// A null or empty value skips folder creation but is still written to the XML.
					// A creation failure throws a ReplicatorException before the XML is updated.
					if (!string.IsNullOrEmpty(value))
					{
						ArchiveEventLoggers.FileSystemArchiveHelpers helper = new ArchiveEventLogging.ArchiveEventLoggers.FileSystemArchiveHelpers();
						helper.createDirectory(value, "Archive");
					}
					updateSettingOnArchiveEventLoggingConfigurationXML<string>("EventLogArchiveFolder", _eventLogArchiveFolder);
				}
			}

		#endregion
	}
}
