/*
 * Manages the replicator's transports and moves farm settings and KPI data to and from XML files.
 * Transport, notification, configuration and archive-logger objects are built from an enum value:
 * a switch picks a concrete type, and the SFTP types are loaded by assembly name at run time.
 * Transports that must run remotely are reached through a proxy at a local TCP URL built from the
 * configured transport port. Status methods walk the PublishServers collection or query the
 * configuration database through DAL objects scoped in using blocks. Export methods either build a
 * new XML document or load an existing one and append to it, then rewrite the whole file; import
 * methods load XML with no resolver and hand the data to the KPI set collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using Lorvevex.Replicator.Features;
using Lorvevex.Replicator.Utilities;
using Brabefen.Licensing;
using Microsoft.SharePoint.Administration;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.BusinessEntities;
using Copy = System.IO.File;
using System.ServiceProcess;
using Lorvevex.Common;
using System.Security.Principal;
using System.Runtime.Serialization;
using Group = System.Text.RegularExpressions.Group;
using Brabefen.Replicator.Transports.Interfaces;
using Brabefen.Replicator.KPI;
using Brabefen.Connections.Replicator;
using Newtonsoft.Json;
using ReplicatorException = Brabefen.Replicator.ReplicatorException;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// Represents the Replicator product and is used to initialize a PublishServer object graph as well as provide access to system-level functionality.
	/// </summary>
	public partial class Replicator : ApplicationRoot
	{
		#region Public Methods
		/// <summary>
		/// Restarts the publish servers transport jobs.
		/// </summary>
		public void RestartTransportJobs()
		{
			// The try covers the whole walk, so the first exception ends it, any servers not yet
			// reached are not restarted, and the caller gets no error.
			try
			{
				// Every transport of every server under every publish server is restarted, in
				// collection order.
				foreach (PublishServer publishServer in PublishServers)
				{
					foreach (Server server in publishServer.Servers)
					{
						server.Transports.RestartTransfers();
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Asks the transport object at TransportURL to restart its active BITS jobs; failures,
		/// including a failure to reach that object, are discarded.
		/// </summary>
		public void RestartBITSJobs()
		{
			try
			{
				Transport transport = GetReplicatorTransport();
				transport.RestartActiveBITSJobs();
			}
			catch
			{
			}
		}

	    /// <summary>
		/// Each enabled replication engine puts a heartbeat ping on the configuration
		/// database every so-often. This function queries the configuration database
		/// for active replication engines (those with the heartbeat ping within the
		/// configured ping tolerance).
		/// </summary>
		/// <returns>An array of ReplicationEngineStatus values, one for each
		/// active replication engine. If no replication engines are active, this
		/// function returns an empty array.</returns>
		public ReplicationEngineStatus[] GetReplicationEngineStatus()
		{
			ArrayList retVal = new ArrayList();

			ReplicationEnginesDS replicationEnginesDS = null;

			// The DAL is disposed as soon as the dataset is returned; the rows are read afterwards
			// from the dataset alone.
			using (WorkListDAL workListDAL = new WorkListDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase))
			{
				replicationEnginesDS = workListDAL.RetrieveReplicationEngineStatus();
			}

			foreach (ReplicationEnginesDS.ReplicationEnginesRow engineRow in replicationEnginesDS.ReplicationEngines)
			{
				// PingTolerance is taken as milliseconds and the sum is compared with UTC time.
				// For example, a last ping at 12:00:00.000 with a tolerance of 30000 counts as
				// active up to and including 12:00:30.000.
				if ((engineRow.LastPingTime + new TimeSpan(0, 0, 0, 0, engineRow.PingTolerance)) >= DateTime.UtcNow)
				{
					//replication engine is active, add it to array
					ReplicationEngineStatus status = new ReplicationEngineStatus(engineRow);
					retVal.Add(status);
				}
			}

			// The typed array is empty when no row passes the ping test.
			return (ReplicationEngineStatus[])retVal.ToArray(typeof(ReplicationEngineStatus));
		}

		/// <summary>
		/// Refreshes each publish server's own HealthCheck object and returns those same objects,
		/// in the order of PublishServers.
		/// </summary>
		public HealthCheck[] GetPublishServerHealthCheckStatus()
		{
			ArrayList retVal = new ArrayList();
            for (int publishServerIndex = 0; publishServerIndex < PublishServers.Count; publishServerIndex++)
            {
                HealthCheck healthCheck = PublishServers[publishServerIndex].HealthCheck;
                // Each check runs synchronously, so the call takes as long as all the checks
                // together.
                healthCheck.PerformHealthCheck();
                retVal.Add(healthCheck);
            }

			return (HealthCheck[])retVal.ToArray(typeof(HealthCheck));
		}
		#endregion Public Methods

		#region Internal Methods
		/// <summary>
		/// Reads one data store entry by ID through a DAL that is disposed when the using block
		/// ends.
		/// </summary>
		internal ReplicatorDataStoreEntry GetReplicatorDataStoreEntry(Guid ReplicatorDataStoreID)
		{
			ReplicatorConfigDAL replicatorConfigDAL = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase);
			ReplicatorDataStoreEntry retVal = null;

			using (replicatorConfigDAL)
			{
				retVal = replicatorConfigDAL.GetReplicatorDataStoreEntry(ReplicatorDataStoreID);
			}

			return retVal;
		}
		/// <summary>
		/// Builds the entry locally, stores it, then reads it back by the same ID, so the caller
		/// gets the stored entry rather than the object it passed in.
		/// </summary>
		internal ReplicatorDataStoreEntry AddReplicatorDataStoreEntry(Guid ReplicatorDataStoreID, object ReplicatorData, string ObjectAssemblyName, string ObjectClassName)
		{
			ReplicatorConfigDAL replicatorConfigDAL = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase);
			ReplicatorDataStoreEntry retVal = new ReplicatorDataStoreEntry();

			retVal.ReplicatorDataStoreID = ReplicatorDataStoreID;
			retVal.ReplicatorData = ReplicatorData;
			retVal.ObjectAssemblyName = ObjectAssemblyName;
			retVal.ObjectClassName = ObjectClassName;

			using (replicatorConfigDAL)
			{
				replicatorConfigDAL.AddReplicatorDataStoreEntry(retVal);
				retVal = replicatorConfigDAL.GetReplicatorDataStoreEntry(ReplicatorDataStoreID);
			}

			return retVal;
		}
		/// <summary>
		/// Removes the entry with this ID through a DAL scoped to the using block.
		/// </summary>
		internal void DeleteReplicatorDataStoreEntry(Guid ReplicatorDataStoreID)
		{
			ReplicatorConfigDAL replicatorConfigDAL = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase);

			using (replicatorConfigDAL)
			{
				replicatorConfigDAL.DeleteReplicatorDataStoreEntry(ReplicatorDataStoreID);
			}
		}
		#endregion Internal Methods

		#region Internal Properties
		private uint getTransportPort()
		{
			ReplicatorSettings settings = Settings;
			return settings.ServiceSettings.TransportPort;
		}
		internal string TransportURL
		{
			get
			{
				return "tcp://localhost:" + getTransportPort() + "/Replicator/Transport";
			}
		}

		/// <summary>
		/// Collects each distinct transport mode used by any transport of any server, in order of
		/// first appearance; the list is empty when no transports are configured.
		/// </summary>
		internal List<TransportMode> CurrentTransportModesInUse
		{
			get
			{
				List<TransportMode> transportModesInUse = new List<TransportMode>();
				foreach (PublishServer psConnection in PublishServers)
				{
					foreach (Server serverConnection in psConnection.Servers)
					{
						foreach (ITransportConfiguration transportConfiguration in serverConnection.Transports)
						{
							if (!transportModesInUse.Contains(transportConfiguration.TransportMode))
								transportModesInUse.Add(transportConfiguration.TransportMode);
						}
					}
				}
				return transportModesInUse;
			}
		}
		#endregion Internal Properties

		#region Internal Methods
		/// <summary>
		/// Defaults RemoteRequired to true, so Gateway, Offline and unlisted modes come back as
		/// proxies at TransportURL.
		/// </summary>
		internal ITransport GetTransportForTransportMode(TransportMode TransportMode)
		{
			return GetTransportForTransportMode(TransportMode, true);
		}

		/// <summary>
		/// Loads the SFTP assembly by name, creates its helper through the parameterless
		/// constructor, and invokes its public instance TestConnection with the given
		/// configuration. The return value is not used, so only an exception signals a failed test;
		/// exceptions thrown inside the invoked method arrive wrapped in a
		/// TargetInvocationException.
		/// </summary>
		internal void SFTPTestConnection(Brabefen.Replicator.Transports.ProtocolConfigurations.TransportProtocolConfiguration transportProtocolConfiguration)
		{
			string retVal = string.Empty;
			System.Reflection.Assembly SFTPTransportAssembly = System.Reflection.Assembly.Load("Brabefen.Replicator.SFTPTransport");
			Type SFTPHelpersType = SFTPTransportAssembly.GetType("Brabefen.Replicator.SFTPTransport.SFTPHelpers");
			Object SFTPHelpersObj = Activator.CreateInstance(SFTPHelpersType);
			System.Reflection.MethodInfo mi = SFTPHelpersType.GetMethod("TestConnection", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
			Object[] paramArray = new Object[1];
			paramArray[0] = transportProtocolConfiguration;
			Object result = mi.Invoke(SFTPHelpersObj, paramArray);
		}

		internal ITransport GetTransportForTransportMode(TransportMode TransportMode, bool RemoteRequired)
		{
			ITransport retVal = null;

			Type type = null;
			// A mode not listed here leaves type null; unlike the factories below, this method
			// does not check for null before activation.
			switch (TransportMode)
			{
				case TransportMode.BITS:
					type = typeof(Brabefen.Replicator.Transports.Transports.BITSTransport);
					break;
				case TransportMode.SFTP:
					// The SFTP transport type is looked up by name in an assembly loaded at run
					// time rather than referenced directly.
					System.Reflection.Assembly SFTPTransportAssembly = System.Reflection.Assembly.Load("Brabefen.Replicator.SFTPTransport");
					type = SFTPTransportAssembly.GetType("Brabefen.Replicator.SFTPTransport.SFTPTransport");
					break;
				case TransportMode.Gateway:
					type = typeof(Brabefen.Replicator.Transports.Transports.GatewayTransport);
					break;
				case TransportMode.Offline:
					type = typeof(Brabefen.Replicator.Transports.Transports.OfflineTransport);
					break;
				case TransportMode.FileCopy:
					type = typeof(Brabefen.Replicator.Transports.Transports.FileCopyTransport);
					break;
				default:
					break;
			}

			// Only SFTP, BITS and FileCopy count as local; Gateway, Offline and any other mode are
			// treated as remote.
			bool remoteTransport = !((TransportMode == TransportMode.SFTP) || (TransportMode == TransportMode.BITS) || (TransportMode == TransportMode.FileCopy));

			// For example, Gateway with RemoteRequired true gives a remoting proxy to the object
			// at TransportURL, while Gateway with false, or SFTP with either value, gives a new
			// local instance.
			if (RemoteRequired & remoteTransport)
				retVal = (ITransport)Activator.GetObject(type, TransportURL);
			else
				retVal = (ITransport)Activator.CreateInstance(type);

			return retVal;
		}

		/// <summary>
		/// Defaults AdaptiveServer to true, giving the adaptive web service class for WebService.
		/// </summary>
		internal Brabefen.Replicator.Transports.Notifications.Interfaces.INotification GetNotificationForNotificationType(Brabefen.Replicator.Transports.Notifications.Interfaces.NotificationType NotificationType)
		{
			return GetNotificationForNotificationType(NotificationType, true);
		}

		/// <summary>
		/// Returns null for a notification type not listed in the switch; for WebService the
		/// AdaptiveServer flag chooses between the adaptive and the replicator web service
		/// notification classes.
		/// </summary>
		internal Brabefen.Replicator.Transports.Notifications.Interfaces.INotification GetNotificationForNotificationType(Brabefen.Replicator.Transports.Notifications.Interfaces.NotificationType NotificationType, bool AdaptiveServer)
		{
			Brabefen.Replicator.Transports.Notifications.Interfaces.INotification retVal = null;

			Type type = null;
			switch (NotificationType)
			{
				case Brabefen.Replicator.Transports.Notifications.Interfaces.NotificationType.WebService:
					if (AdaptiveServer)
						type = typeof(Brabefen.Replicator.Transports.Notifications.Notifications.AdaptiveWebServiceNotification);
					else
						type = typeof(Brabefen.Replicator.Transports.Notifications.Notifications.ReplicatorWebServiceNotification);
					break;
				case Brabefen.Replicator.Transports.Notifications.Interfaces.NotificationType.Tornenor:
					type = typeof(Brabefen.Replicator.Transports.Notifications.Notifications.TornenorNotification);
					break;
				default:
					break;
			}
			if (type != null)
			{
				retVal = (Brabefen.Replicator.Transports.Notifications.Interfaces.INotification)Activator.CreateInstance(type);
			}

			return retVal;
		}

		/// <summary>
		/// Only the WebService configuration type is handled; any other value returns null.
		/// </summary>
		internal Brabefen.Replicator.Transports.Configurations.Interfaces.IConfiguration GetConfigurationForConfigurationType(Brabefen.Replicator.Transports.Configurations.Interfaces.ConfigurationType ConfigurationType)
		{
			Brabefen.Replicator.Transports.Configurations.Interfaces.IConfiguration retVal = null;

			Type type = null;
			switch (ConfigurationType)
			{
				case Brabefen.Replicator.Transports.Configurations.Interfaces.ConfigurationType.WebService:
					type = typeof(Brabefen.Replicator.Transports.Configurations.Configurations.WebServiceConfiguration);
					break;
				default:
					break;
			}
			if (type != null)
			{
				retVal = (Brabefen.Replicator.Transports.Configurations.Interfaces.IConfiguration)Activator.CreateInstance(type);
			}

			return retVal;
		}

		/// <summary>
		/// Maps the archive logging type to a logger instance, or null for an unlisted type.
		/// </summary>
		internal Brabefen.Replicator.ArchiveEventLogging.Interfaces.IArchiveEventLogger GetArchiveEventLoggerForArchiveEventLoggingType(PublishServer.ArchiveEventLoggingType ArchiveEventLoggingType)
		{
			Brabefen.Replicator.ArchiveEventLogging.Interfaces.IArchiveEventLogger retVal = null;

			Type type = null;
			switch (ArchiveEventLoggingType)
			{
				case PublishServer.ArchiveEventLoggingType.FileSystem:
					type = typeof(Brabefen.Replicator.ArchiveEventLogging.ArchiveEventLoggers.FileSystemArchiveEventLogger);
					break;
				case PublishServer.ArchiveEventLoggingType.SFTP:
					System.Reflection.Assembly SFTPTransportAssembly = System.Reflection.Assembly.Load("Brabefen.Replicator.SFTPTransport");
					// Loaded by name from the SFTP assembly; if the type is not found, GetType
					// returns null and the null check below makes the method return null.
					type = SFTPTransportAssembly.GetType("Brabefen.Replicator.ArchiveEventLogging.ArchiveEventLoggers.SFTPUploadArchiveEventLogger");
					break;
				default:
					break;
			}
			if (type != null)
			{
				retVal = (Brabefen.Replicator.ArchiveEventLogging.Interfaces.IArchiveEventLogger)Activator.CreateInstance(type);
			}

			return retVal;
		}

		internal Transport GetReplicatorTransport()
		{
			Transport retVal = null;
			// Activator.GetObject only builds a proxy and does not contact the endpoint, so a
			// transport that is not listening surfaces as an error on the first call made through
			// this object.
			retVal = (Transport)Activator.GetObject(typeof(Transport), TransportURL);
			return retVal;
		}

		/// <summary>
		/// Walks every web service in the local SharePoint farm and reads the IIS application pool
		/// of each of its web applications through an ADSI path.
		/// </summary>
		public bool AreAllSharePointAppPoolsRunning()
		{
			System.Collections.Generic.IEnumerator<SPService> servicesEnumerator = SPFarm.Local.Services.GetEnumerator();
			while (servicesEnumerator.MoveNext())
			{
				if (servicesEnumerator.Current is SPWebService)
				{
					SPWebService webService = (SPWebService)servicesEnumerator.Current;

					System.Collections.Generic.IEnumerator<SPWebApplication> webAppEnumerator = webService.WebApplications.GetEnumerator();
					while (webAppEnumerator.MoveNext())
					{
						System.DirectoryServices.DirectoryEntry appPool = new System.DirectoryServices.DirectoryEntry(@"IIS://localhost/W3SVC/AppPools/" + webAppEnumerator.Current.ApplicationPool.Name);
						// Returns false at the first pool whose AppPoolState is not 2; services
						// that are not web services are skipped, and a farm with no web
						// applications returns true.
						if (Convert.ToInt16(appPool.Properties["AppPoolState"].Value) != 2)
							return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true as soon as any publish server lists the ID among its map families, and
		/// false when none does or there are no publish servers.
		/// </summary>
		internal bool IsMapFamilyOrphaned(Guid LocalFamilyId)
		{
			bool retVal = false;
			foreach (PublishServer publishServer in PublishServers)
			{
				if (publishServer.AllReplicationMapFamilies.Contains(LocalFamilyId))
				{
					retVal = true;
					break;
				}
			}

			return retVal;
		}
		#endregion Internal Methods

		/// <summary>
		///	Exports products settings
		/// </summary>
		/// <param name="exportFilePath">The full path to the file to be exported to</param>
		/// <param name="appendToExisting">Append to the xml file (default is to overwrite)</param>
		/// <param name="overwriteExisting">Overwrite existing properties</param>
		public void ExportSettings(string ExportFilePath, bool AppendToExisting, bool OverwriteExisting, Hashtable ExportSettings)
		{
			if (string.IsNullOrEmpty(ExportFilePath))
			{
				throw new ArgumentNullException(ResourceText.GetString("ERR_EXPORT_REP_SETTINGS_MISSING_FILENAME"));
			}

			XmlDocument XMLDoc = new XmlDocument();
			// Without append, a new document is built with one Farm element; with append, the
			// existing file is loaded and one Farm element is added.
			if (!AppendToExisting)
			{

				//create document XML Elements
				XmlElement docElement = XMLDoc.CreateElement(Replicator.SHORTPRODUCTNAME, "http://www.lorvevex.com/Schemas/Replicator/3.0");

				XmlElement farmElement = CreateFarmElement(XMLDoc, ExportSettings);
				docElement.AppendChild(farmElement);

				// create the XmlDeclaration and append it to the document
				XmlDeclaration declaration = XMLDoc.CreateXmlDeclaration("1.0", "utf-8", null);
				// The root element is not yet attached here, so DocumentElement is null and
				// InsertBefore simply appends the declaration; the root is appended after it,
				// leaving the declaration first.
				XMLDoc.InsertBefore(declaration, XMLDoc.DocumentElement);

				XMLDoc.AppendChild(docElement);
			}
			else
			{
				// In append mode the file must already exist and hold XML; the resolver is cleared
				// so no external resources are fetched while loading.
				StreamReader sr = new StreamReader(ExportFilePath);
				using (XmlTextReader reader = new XmlTextReader(sr))
				{
					reader.XmlResolver = null;
					XMLDoc.Load(reader);
				}

				XmlNode docElement = XMLDoc.DocumentElement;

				// Name includes any prefix, so a root element written with a prefix fails this
				// check even if its local name matches.
				if (!docElement.Name.Equals(Replicator.SHORTPRODUCTNAME))
				{
					throw new ReplicatorException(ResourceText.GetString("ERR_EXPORT_REP_SETTINGS_ROOT_NODE_NAME"));
				}

				String localFarmName = "http://" + Environment.MachineName + @"/";

				foreach (XmlNode currNode in docElement.ChildNodes)
				{
					// Every child of the root must be a Farm element; a comment node, whose name
					// is "#comment", also raises this error.
					if (!currNode.Name.Equals("Farm"))
					{
						throw new ReplicatorException(ResourceText.GetString("ERR_EXPORT_REP_SETTINGS_FARM_NODE_NAME"));
					}

					if (currNode.Attributes["name"].Value.Equals(localFarmName))
					{
						if (OverwriteExisting)
						{
							ReplicatorWriteVerbose.WriteVerbose("Farm information for local host exists. Overwriting");
							docElement.RemoveChild(currNode);
						}
						else
						{
							ReplicatorWriteVerbose.WriteVerbose("Farm information for local host exists. OverwriteExisting not specified. Exiting");
							// This returns to the caller, so the file is never
							// rewritten and no success message is logged.
							return;
						}
					}
				}

				// The new Farm element goes at the end of the root, after any other farms still
				// present.
				XmlElement farmElement = CreateFarmElement(XMLDoc, ExportSettings);
				docElement.AppendChild(farmElement);
			}

			// The file is opened without append, so it is rewritten with the full document,
			// including farms loaded from the old file.
			StreamWriter streamWriter = new StreamWriter(ExportFilePath);
			XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
			xmlWriterSettings.Indent = true;
			xmlWriterSettings.NewLineHandling = NewLineHandling.None;
			xmlWriterSettings.ConformanceLevel = ConformanceLevel.Fragment;
			// The declaration node already in the document, if any, is written by WriteTo;
			// Fragment conformance lets the writer accept the document's nodes one by one.
			xmlWriterSettings.OmitXmlDeclaration = false;

			XmlWriter writer = XmlWriter.Create(streamWriter, xmlWriterSettings);

			XMLDoc.WriteTo(writer);
			writer.Flush();
			// The XmlWriter is flushed and closed before the underlying StreamWriter so that
			// buffered output reaches the file.
			writer.Close();

			streamWriter.Close();

			// Reached only when the file was rewritten; the early return above skips this message.
			ReplicatorWriteVerbose.WriteVerbose(ResourceText.GetString("EXPORT_REP_SETTINGS_SUCCESSFUL", new object[] { ExportFilePath }));
		}

		/// <summary>
		///	Exports KPI settings
		/// </summary>
		/// <param name="exportFilePath">The full path to the file to be exported to</param>
		/// <param name="appendToExisting">Append to the xml file (default is to overwrite)</param>
		/// <param name="overwriteExisting">Overwrite existing properties</param>
		public void ExportKPISettings(string ExportFilePath, bool AppendToExisting, bool OverwriteExisting, Hashtable ExportSettings)
		{
			// Follows the same build-or-load and rewrite steps as ExportSettings, but writes the
			// KPI set collection from CreateKPISetsElement instead of a Farm element.
			if (string.IsNullOrEmpty(ExportFilePath))
			{
				throw new ArgumentNullException(ResourceText.GetString("ERR_EXPORT_REP_SETTINGS_MISSING_FILENAME"));
			}

			XmlDocument XMLDoc = new XmlDocument();
			if (!AppendToExisting)
			{

				//create document XML Elements
				XmlElement docElement = XMLDoc.CreateElement(Replicator.SHORTPRODUCTNAME, "http://www.lorvevex.com/Schemas/Replicator/3.0");

				XmlElement replicatorKPISetCollectionElement = CreateKPISetsElement(XMLDoc, ExportSettings);
				docElement.AppendChild(replicatorKPISetCollectionElement);

				// create the XmlDeclaration and append it to the document
				XmlDeclaration declaration = XMLDoc.CreateXmlDeclaration("1.0", "utf-8", null);
				XMLDoc.InsertBefore(declaration, XMLDoc.DocumentElement);

				XMLDoc.AppendChild(docElement);
			}
			else
			{
				StreamReader sr = new StreamReader(ExportFilePath);
				using (XmlTextReader reader = new XmlTextReader(sr))
				{
					reader.XmlResolver = null;
					XMLDoc.Load(reader);
				}

				XmlNode docElement = XMLDoc.DocumentElement;

				if (!docElement.Name.Equals(Replicator.SHORTPRODUCTNAME))
				{
					throw new ReplicatorException(ResourceText.GetString("ERR_EXPORT_REP_SETTINGS_ROOT_NODE_NAME"));
				}

				// Append mode checks only the root name and does no per-farm matching, so each
				// call adds one more KPI set collection element to the file.
				XmlElement replicatorKPISetCollectionElement = CreateKPISetsElement(XMLDoc, ExportSettings);
				docElement.AppendChild(replicatorKPISetCollectionElement);
			}

			StreamWriter streamWriter = new StreamWriter(ExportFilePath);
			XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
			xmlWriterSettings.Indent = true;
			xmlWriterSettings.NewLineHandling = NewLineHandling.None;
			xmlWriterSettings.ConformanceLevel = ConformanceLevel.Fragment;
			xmlWriterSettings.OmitXmlDeclaration = false;

			XmlWriter writer = XmlWriter.Create(streamWriter, xmlWriterSettings);

			XMLDoc.WriteTo(writer);
			writer.Flush();
			writer.Close();

			streamWriter.Close();

			ReplicatorWriteVerbose.WriteVerbose(ResourceText.GetString("EXPORT_REP_KPI_SETTINGS_SUCCESSFUL", new object[] { ExportFilePath }));
		}

		/// <summary>
		///	Exports KPI result set
		/// </summary>
		/// <param name="exportFilePath">The full path to the file to be exported to</param>
		/// <param name="KPISetName">The KPI set name to export</param>
		public void ExportKPIResults(string ExportFilePath, string KPISetName)
		{
			if (string.IsNullOrEmpty(ExportFilePath))
			{
				throw new ArgumentNullException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_MISSING_FILENAME"));
			}

			// A null result ends the method without writing a file or raising an error; an empty
			// array raises an error; otherwise only the first set with this name is exported.
			ReplicatorKPISet[] getKPISets = LocalFarmKPISets.GetKPISetByName(KPISetName);
			

			if(getKPISets != null)
			{
				if (getKPISets.Length == 0)
				{
					throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_KPI_SET_TO_EXPORT_RESULTS", new object[] { KPISetName }));
				}

				ReplicatorKPISet kpiSet = getKPISets[0];
				Brabefen.KPI.Resultant.KPIResultantSet kpiResultantSet = kpiSet.KPIResults;				
				
				// When the set has no results, nothing is written and no error is raised.
				if(kpiSet != null && kpiResultantSet != null)
				{
					XmlDocument resultDoc = new XmlDocument();
					// These attributes carry the identifiers and version that ImportKPIResults
					// reads back to find or create the matching set and to compare versions.
					XmlElement docElement = resultDoc.CreateElement("ReplicatorKPIResults", KPI_RESULTS_EXPORT_VERSIONNAMESPACE);
					docElement.Attributes.Append(resultDoc.CreateAttribute("Name")).Value = kpiSet.Name;
					docElement.Attributes.Append(resultDoc.CreateAttribute("OwnerId")).Value = kpiSet.OwnerId;
					docElement.Attributes.Append(resultDoc.CreateAttribute("ContainerId")).Value = kpiSet.ContainerId.ToString();
					docElement.Attributes.Append(resultDoc.CreateAttribute("FarmId")).Value = kpiSet.FarmID.ToString();
					docElement.Attributes.Append(resultDoc.CreateAttribute("EngineName")).Value = kpiSet.EngineName;
					docElement.Attributes.Append(resultDoc.CreateAttribute("KPIResultsVersion")).Value = kpiSet.KPIResultsVersion.ToString();
					
					using (MemoryStream memStream = new MemoryStream())
					{
						DataContractSerializer serializer = new DataContractSerializer(typeof(Brabefen.KPI.Resultant.KPIResultantSet));
						
						try
						{
							// Serializes the results with DataContractSerializer into memory;
							// contract and serialization failures are both rethrown as a
							// ReplicatorException with the same message.
							serializer.WriteObject(memStream, kpiSet.KPIResults);
						}
						catch (InvalidDataContractException exn)
						{
							throw new ReplicatorException(ResourceText.GetString("ERROR_REP_KPI_SET_RESULTS_ERR_ON_SERIALIZATION"), exn);
						}
						catch (SerializationException exn)
						{
							throw new ReplicatorException(ResourceText.GetString("ERROR_REP_KPI_SET_RESULTS_ERR_ON_SERIALIZATION"), exn);
						}
						
						memStream.Seek(0, SeekOrigin.Begin);
					
						using (StreamReader reader = new StreamReader(memStream))
						{
							string kpiResTxt = reader.ReadToEnd();
							// LoadXml replaces the document's content, but docElement was never
							// attached, so it survives; AppendChild then moves the new root (the
							// serialized results) under docElement as its only child.
							resultDoc.LoadXml(kpiResTxt);
							docElement.AppendChild(resultDoc.DocumentElement);		
						}
					}
					
					XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
					xmlWriterSettings.Indent = true;
					xmlWriterSettings.NewLineHandling = NewLineHandling.None;
					xmlWriterSettings.ConformanceLevel = ConformanceLevel.Fragment;
					xmlWriterSettings.OmitXmlDeclaration = false;
					// Each attribute of the root is written on its own line.
					xmlWriterSettings.NewLineOnAttributes = true;
					
					// XmlWriter.Create with a path overwrites any existing file, and only
					// docElement and its child are written.
					using (XmlWriter writer = XmlWriter.Create(ExportFilePath, xmlWriterSettings))
					{
						docElement.WriteTo(writer);
						writer.Flush();
					}
				}
			}
		}

		/// <summary>
		///	Imports KPI result set
		/// </summary>
		/// <param name="importFilePath">The file path to the file to import from</param>
		public void ImportKPIResults(string ImportFilePath, Hashtable ImportSettings)
		{
			// The file must be named and must exist before it is opened.
			if (string.IsNullOrEmpty(ImportFilePath))
			{
				throw new ArgumentNullException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_MISSING_FILENAME"));
			}

			FileInfo fileInfo = new FileInfo(ImportFilePath);
			if (!fileInfo.Exists)
			{
				throw new ArgumentException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_FILENAME_DNE"));
			}
			StreamReader reader = new StreamReader(ImportFilePath);
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreComments = true;

			XmlDocument kpiResultsDoc = new XmlDocument();
			XmlTextReader textReader = new XmlTextReader(reader);
			textReader.XmlResolver = null;
			// Comments are dropped while loading, so they cannot become the root's first child,
			// which later must hold the results.
			using (XmlReader xmlReader = XmlReader.Create(textReader, settings))
			{
				kpiResultsDoc.Load(xmlReader);
			}

			XmlElement docElement = kpiResultsDoc.DocumentElement;

			// An empty document has no root, and the method then returns without importing
			// anything.
			if (docElement != null)
			{
				string resKPINAme = string.Empty;
				string resKPIOwnerId = string.Empty;
				Guid resKPIContainerId = Guid.Empty;
				string resKPIEngineName = string.Empty;
				string resKPIFarmName = string.Empty;
				Guid resKPIFarmId = Guid.Empty;
				// Each attribute is optional; missing ones keep these defaults, and a malformed
				// ContainerId, FarmId or version makes XmlConvert throw a FormatException.
				int resKPIVersion = -1;

				//Grabs the name
				if (docElement.Attributes["Name"] != null)
				{
					resKPINAme = docElement.Attributes["Name"].Value;
				}

				if (docElement.Attributes["OwnerId"] != null)
				{
					resKPIOwnerId = docElement.Attributes["OwnerId"].Value;
				}

				if (docElement.Attributes["ContainerId"] != null)
				{
					resKPIContainerId = XmlConvert.ToGuid(docElement.Attributes["ContainerId"].Value);
				}

				if (docElement.Attributes["FarmId"] != null)
				{
					resKPIFarmId = XmlConvert.ToGuid(docElement.Attributes["FarmId"].Value);
				}

				if (docElement.Attributes["EngineName"] != null)
				{
					resKPIEngineName = docElement.Attributes["EngineName"].Value;
				}

				if (docElement.Attributes["FarmName"] != null)
				{
					resKPIFarmName = docElement.Attributes["FarmName"].Value;
				}

				if (docElement.Attributes["KPIResultsVersion"] != null)
				{
					resKPIVersion = XmlConvert.ToInt32(docElement.Attributes["KPIResultsVersion"].Value);
				}

				// Lets import our results
				if (!string.IsNullOrEmpty(resKPIOwnerId) && resKPIFarmId != Guid.Empty)
				{
					// Only the first set matching the owner and remote farm is updated.
					ReplicatorKPISet[] replicatorKPISetsToUpdate = AllKPISets.GetKPISetByOwnerIDAndRemoteFarmID(resKPIOwnerId, resKPIFarmId);
					ReplicatorKPISet kpiSetToUpdate = null;

					if (replicatorKPISetsToUpdate.Length > 0)
					{
						kpiSetToUpdate = replicatorKPISetsToUpdate[0];

						// If we have an existing kpiset, lets check the version of our results VS. the remote version
						if (kpiSetToUpdate.KPIResultsVersion > resKPIVersion)
						{
							// Our local kpi results are newer, we cannot overwrite
							throw new ReplicatorException(ResourceText.GetString("ERROR_REP_KPI_SET_RESULTS_NEWER_RESULTS_EXIST", new object[] { resKPINAme }));
						}
					}
					else
					{
						// With no match, a new set is added to AllKPISets and filled from the
						// file's attributes.
						kpiSetToUpdate = AllKPISets.Add();

						// ImportSettings must be non-null here, and the RENAMETOFARMNAME entry,
						// when present, must hold a boxed bool for this cast.
						bool RestoreToFarmName = ImportSettings.Contains("RENAMETOFARMNAME") && (bool)ImportSettings["RENAMETOFARMNAME"];

						if (RestoreToFarmName)
						{
							resKPINAme = resKPIFarmName;
						}

						// Lets init our kpi set
						if (!string.IsNullOrEmpty(resKPINAme))
						{
							// An empty name keeps whatever name the set was created with.
							kpiSetToUpdate.Name = resKPINAme;
						}

						kpiSetToUpdate.OwnerId = resKPIOwnerId;
						kpiSetToUpdate.ContainerId = resKPIContainerId;

						if (!string.IsNullOrEmpty(resKPIEngineName))
						{
							kpiSetToUpdate.EngineName = resKPIEngineName;
						}

						kpiSetToUpdate.RemoteFarmID = resKPIFarmId;
						// Sets created by import get Utility engine affinity.
						kpiSetToUpdate.KPISetEngineAffinity = ReplicatorKPISetEngineAffinity.Utility;
					}

					// The results are taken from the root's first child, matching what
					// ExportKPIResults writes.
					XmlElement xmlKPISetResults = (XmlElement)docElement.FirstChild;

					if (xmlKPISetResults != null)
					{
						// Init our results into a set of stream so we can deserialize our content. This is more efficient than calling .ToString() for large objects
						using (MemoryStream memStream = new MemoryStream())
						{
							// The element's XML is encoded to UTF-8 and the stream rewound so that
							// ReadObject starts from its first byte.
							byte[] memString = Encoding.UTF8.GetBytes(xmlKPISetResults.OuterXml);
							// Write it to the stream
							memStream.Write(memString, 0, memString.Length);
							// Reset the position so we can deseralize our object from our data contract
							memStream.Position = 0;
							                            
							DataContractSerializer ser = new DataContractSerializer(typeof(Brabefen.KPI.Resultant.KPIResultantSet));
							try
							{
								Brabefen.KPI.Resultant.KPIResultantSet newResultSet = (Brabefen.KPI.Resultant.KPIResultantSet)ser.ReadObject(memStream);
								
								if (newResultSet != null)
								{
									bool RestoreToFarmName = ImportSettings.Contains("RENAMETOFARMNAME") && (bool)ImportSettings["RENAMETOFARMNAME"];

									if (RestoreToFarmName)
									{
										newResultSet.Name = resKPIFarmName;
									}

									// The set's KPISetId is replaced by the ID stored in the
									// imported results, and the dirty flag marks the results for
									// saving.
									kpiSetToUpdate.KPISetId = newResultSet.Id;
									kpiSetToUpdate.KPIResults = newResultSet;
									kpiSetToUpdate.KPIResultsVersion = resKPIVersion;
									kpiSetToUpdate._kpiResultsIsDirty = true;
								}								
							}
							catch (SerializationException exn)
							{
								throw new ReplicatorException(ResourceText.GetString("ERROR_REP_KPI_SET_RESULTS_MISSING_KPI_RESULTS_PROP"), exn);
							}
						}

						// Persists the KPI set collection; this runs whenever a results element
						// was present, even if deserialization returned null.
						AllKPISets.update(true, false, false);
					}
					else
					{
						throw new ReplicatorException(ResourceText.GetString("ERROR_REP_KPI_SET_RESULTS_MISSING_KPI_RESULTS_PROP"));	
					}
				}
				else
				{
					// Missing an import field
					throw new ReplicatorException(ResourceText.GetString("ERROR_REP_KPI_SET_RESULTS_OWNER_ID_OR_FARM_ID_PROP_MISSING"));
				}
			}
		}				

		/// <summary>
		///	Imports KPI settings
		/// </summary>
		/// <param name="importFilePath">The file path to the file to import from</param>
		/// <param name="clearConfiguration">Clear the existing configuration</param>
		public void ImportKPISettings(string ImportFilePath, bool ClearConfiguration, Hashtable ImportSettings)
		{
			bool RestoreDefaults = false;
			
			if(ImportSettings != null && ImportSettings["RESTOREDEFAULTS"] != null)
			{
				// bool.Parse accepts "True" or "False" in any case; any other text throws a
				// FormatException.
				RestoreDefaults = bool.Parse(ImportSettings["RESTOREDEFAULTS"].ToString());				
			}
			
			StreamReader reader = null;
			if (RestoreDefaults)
			{
                // The default settings file is chosen by SharePoint major version, with a separate
                // file for WSS 3.0.
                string restoreFile = REP_KPI_DEFAULT_SETTINGS_FILE_NAME;
                if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
                    restoreFile = REP_KPI_DEFAULT_SETTINGS_FILE_NAME_WSS30;
                // InstallPath and the file name are joined directly, so InstallPath must end with
                // a path separator.
                string path = InstallPath + restoreFile;
				FileInfo fileInfo = new FileInfo(path);
                             
				// A copy in the install folder takes precedence; otherwise the file of the same
				// name embedded in this assembly is used, and if that resource is missing the
				// StreamReader constructor throws ArgumentNullException.
				if (fileInfo.Exists)
				{
					reader = new StreamReader(path);
				}
				else
				{
					System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
					Stream stream = assembly.GetManifestResourceStream(REP_KPI_DEFAULT_SETTINGS_FILE_EMBED + restoreFile);
					reader = new StreamReader(stream);
				}
			}
			else
			{
				// ImportFilePath is only required, and only read, when not restoring defaults.
				if (string.IsNullOrEmpty(ImportFilePath))
				{
					throw new ArgumentNullException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_MISSING_FILENAME"));
				}
				FileInfo fileInfo = new FileInfo(ImportFilePath);
				if (!fileInfo.Exists)
				{
					throw new ArgumentException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_FILENAME_DNE"));
				}
				reader = new StreamReader(ImportFilePath);
			}

			// A null table is replaced with an empty one before it is passed on to the import.
			if (ImportSettings == null)
			{
				ImportSettings = new Hashtable();
			}

			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreComments = true;

			XmlDocument xmldoc = new XmlDocument();

			XmlTextReader textReader = new XmlTextReader(reader);
			textReader.XmlResolver = null;
			using (XmlReader jXmlReader = XmlReader.Create(textReader, settings))
			{
				xmldoc.Load(jXmlReader);
			}

			//create the nsmgr using the replicator KPI set collection element
			XmlNode replicatorKPISetCollectionElement = GetReplicatorKPISetCollectionElement(xmldoc);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmldoc.NameTable);
			string nsURI = replicatorKPISetCollectionElement.NamespaceURI;
			// The collection element's own namespace is bound to the prefix "Rep" for the import,
			// so files written under a different namespace still resolve.
			nsmgr.AddNamespace("Rep", nsURI);

			LocalFarmKPISets.ImportSettings(nsmgr, replicatorKPISetCollectionElement, ImportSettings);
		}
	}
}
