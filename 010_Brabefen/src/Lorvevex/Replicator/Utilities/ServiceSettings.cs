/*
 * Holds the Service configuration section and normalises its TempPath. The constructor runs
 * validateSettings on the defaults, and XmlSerializer then overwrites fields from the Service
 * element's attributes. ReplicatorSettings calls validateSettings again so that a TempPath from
 * XML is checked too.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Lorvevex.Replicator.Utilities
{
	[XmlRoot("Service")]
	public class ServiceSettings
	{
		#region Properties

		[XmlAttributeAttribute(DataType = "unsignedInt", AttributeName = "TransportPort")]
		public uint TransportPort = 7357;

		[XmlAttributeAttribute(DataType = "unsignedInt", AttributeName = "ReplicationPort")]
		public uint ReplicationPort = 7358;

		[XmlAttributeAttribute(DataType = "int", AttributeName = "TransportRetryCount")]
		public int TransportRetryCount = 100;

		[XmlAttributeAttribute(DataType = "string", AttributeName = "TempPath")]
		public string TempPath = string.Empty;

		[XmlAttributeAttribute(DataType = "unsignedInt", AttributeName = "MaxTransferCount")]
		public uint MaxTransferCount = 5;

		/// <summary>
		/// The XML attribute name differs from the field name: configuration files use
		/// SPDatabaseSchemaCheckInterval, so renaming the field changes nothing in them.
		/// </summary>
		[XmlAttributeAttribute(DataType = "int", AttributeName = "SPDatabaseSchemaCheckInterval")]
		public int SPDatabseSchemaCheckHours = 24;

		[XmlAttributeAttribute(DataType = "int", AttributeName = "DirectorySizeUpdateInterval")]
		public int DirectorySizeUpdateInterval = 3600000;

		[XmlAttributeAttribute(DataType = "int", AttributeName = "BITSJobStatusRefreshInterval")]
		public int BITSJobStatusRefreshInterval = 60000;

		[XmlAttributeAttribute(DataType = "int", AttributeName = "TransferWatchdogTimeout")]
		public int TransferWatchdogTimeout = 10;

		[XmlAttributeAttribute(DataType = "int", AttributeName = "PerformanceCounterInterval")]
		public int PerformanceCounterInterval = 10000;

		[XmlAttributeAttribute(DataType = "int", AttributeName="WorkItemPingTolerance")]
		public int WorkItemPingTolerance = 300000;

		[XmlAttributeAttribute(DataType = "int", AttributeName="MaxThreadCount")]
		public int MaxThreadCount = 10;

		[XmlAttributeAttribute(DataType = "int", AttributeName = "WorkListRequestSize")]
		public int WorkListRequestSize = 2;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "MaxRegisterTransportChannelRetryCount")]
        public int MaxRegisterTransportChannelRetryCount = 10;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "RegisterTransportChannelRetryDelay")]
        public int RegisterTransportChannelRetryDelay = 10000; // 10 seconds

		#endregion

		#region [ Constructors ]

		public ServiceSettings()
		{
			validateSettings();
		}
		#endregion

		#region [ Internal Methods ]

		internal void validateSettings()
		{
            // Only an empty value takes the system temp path, so a default instance ends up with
            // Path.GetTempPath().
            if (TempPath == string.Empty)
            {
                TempPath = Path.GetTempPath();
            }
            else if (!Directory.Exists(TempPath))
            {
                // A configured path that names no existing directory is replaced by this fixed
                // path.
                TempPath = "c:\\windows\\temp\\";
            }
			// Ensures a trailing backslash: D:\Work becomes D:\Work\, and a path that already ends
			// in one is left alone.
			if(!TempPath.EndsWith(@"\"))
				TempPath += @"\";
		}
		#endregion
	}
}
