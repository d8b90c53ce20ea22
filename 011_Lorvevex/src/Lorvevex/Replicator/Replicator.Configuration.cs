namespace Lorvevex.Replicator
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Xml;

	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using Microsoft.RDC;

	using Lorvevex.Common;
	using Lorvevex.Replicator.Data;
	using Lorvevex.Replicator.Utilities;
	using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
	using Lorvevex.Replicator.Utilities.Databases;

	using Brabefen.KPI;
	using Brabefen.KPI.Common;
	using Brabefen.Replicator;
	using Brabefen.Replicator.Interfaces;
	using Brabefen.Replicator.KPI;
	using Brabefen.Replicator.Utilities;

	/// <summary>
	/// Provides a unified interface for the administrative functions of Lorvevex Replicator
	/// </summary>
	public partial class Replicator : ApplicationRoot
	{
		internal void createStockHistoryKPIs(string EngineName)
		{
			Guid farmGuid = SPFarm.Local.Id;

			ReplicatorKPISet repKPISet = AllKPISets.Add();
			repKPISet.Name = ResourceText.GetString("REPLICATOR_KPI_SET_HISTORY_NAME");
			repKPISet.KPISetAccess = Brabefen.Replicator.KPI.ReplicatorKPISetAccess.System;
			repKPISet.KPISetEngineAffinity = Brabefen.Replicator.KPI.ReplicatorKPISetEngineAffinity.All;
			repKPISet.OwnerId = KPIConstants.KPI_SET_REPLICATOR_HISTORY_ID.ToString();
			repKPISet.ContainerId = farmGuid;
			repKPISet.EngineName = EngineName;
			// The set starts with no KPIs, so only the two child sets built below end up in it.
			repKPISet.KPIs.Clear();

			var newKPISet = new Brabefen.KPI.KPISet();
			newKPISet.Enabled = true;
			newKPISet.Name = ResourceText.GetString("REPLICATOR_KPI_SET_HISTORY_LOCAL_STATS_NAME");
			newKPISet.EvaluationSchedule = 60;
			// Child sets copy OwnerId and ContainerId from the parent so their KPIs stay tied to
			// the history set of this farm.
			newKPISet.OwnerId = repKPISet.OwnerId;
			newKPISet.ContainerId = repKPISet.ContainerId;

			// Threshold is written through INumericalRangeKPI, so the KPI type named here must
			// implement that interface or the cast throws InvalidCastException.
			var kpi = KPIFactory.CreateKPI("Lorvevex.Replicator", typeof(Brabefen.Replicator.KPI.WebApplicationsPackageDiskSpaceKPI).FullName, true, "Disk Statistics",
				false, newKPISet.OwnerId, newKPISet.ContainerId, Brabefen.KPI.KPIResultantType.KPIResultantFloodBarType2);
			((Brabefen.KPI.Contracts.Comparator.INumericalRangeKPI)kpi).MaximumThreshold = 10240;
			
			newKPISet.Add(kpi);
			repKPISet.KPIs.Add(newKPISet);

			newKPISet = new Brabefen.KPI.KPISet();
			newKPISet.Enabled = true;
			newKPISet.Name = ResourceText.GetString("REPLICATOR_KPI_SET_HISTORY_SERVER_STATS_NAME");
			newKPISet.EvaluationSchedule = 60;
			newKPISet.OwnerId = repKPISet.OwnerId;
			newKPISet.ContainerId = repKPISet.ContainerId;

			// The same KPI object is cast to two interfaces; the type named here must implement
			// both IFileSystemConfigurationKPI and INumericalRangeKPI.
			kpi = KPIFactory.CreateKPI("Brabefen.KPI.Common", typeof(DiskSpaceKPI).FullName, true, "%TEMP% FOLDER",
				false, newKPISet.OwnerId, newKPISet.ContainerId, Brabefen.KPI.KPIResultantType.KPIResultantFloodBarType1);
			((Brabefen.KPI.Contracts.Configuration.IFileSystemConfigurationKPI)kpi).FileSystemPath = "%TEMP%";
			((Brabefen.KPI.Contracts.Configuration.IFileSystemConfigurationKPI)kpi).PathScope = Brabefen.KPI.Contracts.Configuration.FileSystemScope.Folder;
			((Brabefen.KPI.Contracts.Comparator.INumericalRangeKPI)kpi).MinimumThreshold = 1024;
			((Brabefen.KPI.Contracts.Comparator.INumericalRangeKPI)kpi).MaximumThreshold = 5120;

			newKPISet.Add(kpi);

			kpi = KPIFactory.CreateKPI("Brabefen.KPI.Common", typeof(SystemMemoryUtilizationKPI).FullName, true, "%COMPUTERNAME%",
				true, newKPISet.OwnerId, newKPISet.ContainerId, Brabefen.KPI.KPIResultantType.KPIResultantFloodBarType1);
			((Brabefen.KPI.Contracts.Comparator.INumericalRangeKPI)kpi).MaximumThreshold = 512;

			newKPISet.Add(kpi);

			repKPISet.KPIs.Add(newKPISet);
		}

		internal void createStockStatusKPIsByImport(string EngineName)
		{
			createStockKPIsForOwnerIDByImport(KPIConstants.KPI_SET_REPLICATOR_STATUS_ID.ToString(), EngineName);
		}

		internal void createStockHistoryKPIsByImport(string EngineName)
		{
			createStockKPIsForOwnerIDByImport(KPIConstants.KPI_SET_REPLICATOR_HISTORY_ID.ToString(), EngineName);
		}

		internal void createStockKPIsForOwnerIDByImport(string OwnerId, string EngineName)
		{
			System.Reflection.Assembly xmlAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			string manifestFileName = REP_KPI_DEFAULT_SETTINGS_FILE_NAME;

			// SharePoint 2007 farms read a separate embedded manifest; every other version uses
			// the default file.
			if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
				manifestFileName = REP_KPI_DEFAULT_SETTINGS_FILE_NAME_WSS30;

			string path = REP_KPI_DEFAULT_SETTINGS_FILE_EMBED + manifestFileName;
			// The resource name is the embed prefix joined to the file name; if no resource
			// matches, the stream is null and the StreamReader constructor throws.
			System.IO.Stream fileStream = xmlAssembly.GetManifestResourceStream(path);
			System.IO.StreamReader streamReader = new System.IO.StreamReader(fileStream);

			XmlReaderSettings readerSettings = new XmlReaderSettings();
			// Comments in the manifest are skipped so they never appear as nodes during import.
			readerSettings.IgnoreComments = true;
			XmlDocument xmlDoc = new XmlDocument();
			using (XmlReader readTarget = XmlReader.Create(new XmlTextReader(streamReader), readerSettings))
			{
				xmlDoc.Load(readTarget);
			}
			XmlNode repKPISetCollection = GetReplicatorKPISetCollectionElement(xmlDoc);

			// XPath does not see a default namespace, so the collection's namespace is bound to
			// the "Rep" prefix for the query below.
			XmlNamespaceManager xnMgr = new XmlNamespaceManager(xmlDoc.NameTable);
			string repKPISetNS = repKPISetCollection.NamespaceURI;
			xnMgr.AddNamespace("Rep", repKPISetNS);
			// OwnerId is placed straight into the XPath literal, so it must hold no single quote.
			// If no set has that OwnerId, importNode is null.
			XmlNode importNode = repKPISetCollection.SelectSingleNode("Rep:ReplicatorKPISet[@OwnerId='"
				+ OwnerId + "']", xnMgr);
			// The set is added before import, so a failed import can leave a half-filled set in
			// LocalFarmKPISets.
			ReplicatorKPISet thisKPISet = this.LocalFarmKPISets.Add();
			thisKPISet.ImportSettings(xnMgr, importNode, null);
			thisKPISet.EngineName = EngineName;
			// The imported set is stamped with this farm's replicator id; reading FarmID can
			// itself mark the id dirty.
			thisKPISet.RemoteFarmID = this.FarmID;
		}

		#region Public Properties

		/// <summary>
		/// Gets the reference to the replication engine collection of Lorvevex Replicator
		/// </summary>
		public ReplicationEngineCollection ReplicationEngines
		{
			get
			{
				try
				{
					// The collection is built and refreshed once, then cached for the life of this
					// instance.
					if (_replicationEngines == null)
					{
						_replicationEngines = new ReplicationEngineCollection(this,
							this.ReplicatorConnection.ReplicatorConfigDatabase, null);
						_replicationEngines.Refresh();
					}
				}
				catch (System.ApplicationException ex)
				{
					Exception exc = null;
					if (ex.InnerException != null)
					{
						exc = ex.InnerException;
					}
					// An ApplicationException from loading is rethrown as a ReplicatorException
					// carrying only its message.
					throw new Brabefen.Replicator.ReplicatorException (ex.Message, false, null);
				}

				return _replicationEngines;
			}
		}

		#endregion
		
		#region Public Methods

		/// <summary>
		/// Clears the caches of all ReplicationQueueItems
		/// </summary>
		internal void clearQueueItemCache()
		{
			foreach (PublishServer ps in this.PublishServers)
			{
				ps.clearQueueCache();
			}
		}

		/// <summary>
		/// Returns the ReplicationQueueItem object for the specified BITS job id. This function will search all
		/// ReplicationQueues to find the specified ReplicationQueueItem 
		/// </summary>
		/// <param name="BITSJobID">The BITS job id of the ReplicationQueueItem to return</param>
		/// <returns></returns>
		public ReplicationQueueItem FindReplicationQueueItemByBITSJobID(Guid BITSJobID)
		{
			ReplicationQueueItem result = null;
			// Publish servers are searched in order and the first match wins; a server that throws
			// KeyNotFoundException is skipped. Any other error stops the search.
			foreach (PublishServer ps in this.PublishServers)
			{
				try
				{
					result = ps.ReplicationQueue.GetQueueItemByBITSJobID(BITSJobID);
					if (result != null)
						break;
				}
				catch (KeyNotFoundException)
				{
					continue;
				}
				catch (System.Exception ex)
				{
					throw new ReplicatorException(ex.Message, ex);
				}
			}
			// Null when no queue holds the job id.
			return result;
		}

		/// <summary>
		/// Returns the ReplicationQueueItem object for the specified id. This function will search all
		/// ReplicationQueues to find the specified ReplicationQueueItem. 
		/// </summary>
		/// <param name="WebApplicationId">The id of the web application to search, or Guid.Empty to search all</param>
		/// <param name="QueueItemId">The id of the ReplicationQueueItem to return</param>
		/// <param name="Direction">The direction of the ReplicationQueueItem</param>
		/// <returns></returns>
		public ReplicationQueueItem FindReplicationQueueItemByIdDirection(Guid WebApplicationId, Guid QueueItemId, ReplicationDirection Direction)
		{

			ReplicationQueueItem result = null;
			// Guid.Empty means search every publish server and stop at the first hit.
			if (WebApplicationId == Guid.Empty)
			{
				foreach (PublishServer ps in this.PublishServers)
				{
					result = findQueueItem(QueueItemId, Direction, result, ps);
					if (result != null)
						break;
				}
			}
			else
			{
				try
				{
					// An unknown web application id comes back as null instead of an exception.
					PublishServer ps = this.PublishServers.GetPublishServerByID(WebApplicationId);
					result = findQueueItem(QueueItemId, Direction, result, ps);					
				}
				catch (ReplicatorException)
				{
					return null;
				}
			}
			return result;
		}

		/// <summary>
		/// queueItem is returned unchanged when server is null or the id is not found, so callers
		/// pass in their current result.
		/// </summary>
		private static ReplicationQueueItem findQueueItem(Guid QueueItemId, ReplicationDirection Direction, ReplicationQueueItem queueItem, PublishServer server)
		{
			if (server != null)
			{
				try
				{
					// Any direction other than Inbound is looked up in the outbound queue.
					if (Direction == ReplicationDirection.Inbound)
						queueItem = server.ReplicationQueue.GetInBoundReplicationQueueItemByID(QueueItemId);
					else
						queueItem = server.ReplicationQueue.GetOutBoundReplicationQueueItemByID(QueueItemId);

				}
				catch (KeyNotFoundException)
				{
				}
				catch (System.Exception ex)
				{
					throw new ReplicatorException(ex.Message, ex);
				}
			}
			return queueItem;
		}

		/// <summary>
		/// Saves the license, telemetry and minimal hooks settings of the local farm.
		/// This function should be called after any update to the Replicator such as installing a new license.
		/// </summary>
		public void Update()
		{
			using (ReplicatorConfigDAL repData = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase))
			{
				// The license is written only when changed. Telemetry and minimal hooks mode are
				// written on every call.
				if (this.License.IsDirty == true)
				{
					repData.SetLicense(_license);
				}
				repData.SetTelemetry(this.EnableTelemetry);
				repData.SetEnableMinimalHooksMode(this.EnableMinimalHooksMode);
			}
		}

		/// <summary>
		/// Stamps the local farm with the current Replicator farm id for combining Replicator schedules.
		/// This function should be called after the user has specified a new replicator farm id.
		/// </summary>
		public void UpdateFarmID()
		{
			using (ReplicatorConfigDAL repData = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase))
			{
				// Nothing is written unless FarmID was changed or filled in by its getter.
				if (_replicatorFarmIDIsDirty == true)
				{
					repData.SetReplicatorFarmID(_replicatorFarmID);
				}
			}
		}

		/// <summary>
		/// Stamps the local farm with the current Replicator farm friendly name.
		/// This function should be called after the user has specified a new replicator farm friendly name.
		/// </summary>
		public void UpdateFarmFriendlyName()
		{
			using (ReplicatorConfigDAL repData = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase))
			{
				if (_replicatorFarmFriendlyNameIsDirty == true)
				{
					repData.SetReplicatorFarmFriendlyName(_replicatorFarmFriendlyName);
				}
			}
		}

		/// <summary>
		/// Stamps the local farm with the current UNC default path.
		/// This function should be called after the user has specified a new UNC default path.
		/// </summary>
		public void UpdateUNCDefaultPath()
		{
			// The UNC default path is written on every call, whether or not it changed.
			using (ReplicatorConfigDAL repData = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase))
			{
				{
					repData.SetUNCDefaultPath(_uncDefaultPath);
				}
			}
		}

		/// <summary>
		/// Stamps the local farm with the current local admin user.
		/// This function should be called after the user has specified a new local admin user.
		/// </summary>
		public void UpdateLocalAdminUser()
		{
			// The local admin user is written on every call, whether or not it changed.
			using (ReplicatorConfigDAL repData = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase))
			{
				{
					repData.SetLocalAdminUser(_localAdminUser);
				}
			}
		}
		
		#endregion

		#region Utility functions

		/// <summary>
		/// Gets the build version of the Replicator object model that is currently installed on the 
		/// local farm
		/// </summary>
		public static string ReplicatorBuild
		{
			get
			{
				return "GA_116949_7.4.1810.0";
			}
		}

		/// <summary>
		/// Gets the version of the Replicator object model that is currently installed on the
		/// local farm
		/// </summary>
		public static System.Version ReplicatorVersion
		{
			get
			{
				// The version is read once per process and cached in a static field.
				if (_repVersion == null)
				{
					System.Version testVersion = new System.Version(5, 0, 0, 0);
					System.Reflection.Assembly currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
					System.Reflection.AssemblyFileVersionAttribute fileVersion = null;
					object[] attributes = currentAssembly.GetCustomAttributes(true);
					foreach (object attribute in attributes)
					{
						if (attribute.GetType() == typeof(System.Reflection.AssemblyFileVersionAttribute))
						{
							fileVersion = (System.Reflection.AssemblyFileVersionAttribute)attribute;
							break;
						}
					}
					if (fileVersion != null)
					{
						testVersion = new System.Version(fileVersion.Version);
					}
					System.Version NoVersion = new System.Version(0, 0, 0, 0);
					if (testVersion == NoVersion)
					{
						testVersion = new System.Version(5, 0, 0, 0);
					}
					_repVersion = testVersion;
				}
				return _repVersion;
			}
		}

		/// <summary>
		/// Gets the version of the Replicator object model that is currently installed on the
		/// local farm
		/// </summary>
		public System.Version Version
		{
			get
			{
				return ReplicatorVersion;
			}
		}

		/// <summary>
		/// Gets the version of WSS that is stamped on the local farm
		/// </summary>
		public System.Version InstalledOnWSSVersion
		{
			get
			{
				using (ReplicatorConfigDAL repData = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase))
				{
					return repData.GetStampedWSSVersion();
				}
			}
		}

		/// <summary>
		/// Gets the replicator farm id
		/// </summary>
		public Guid FarmID
		{
			get
			{
				// If the farm id is not set, get it from the db.
				// The replicator config db may not exist.

				if (_replicatorFarmID == Guid.Empty)
				{
					// Older config database schemas lack the farm id, so the read is skipped below
					// REPLICATOR_MIN_DB_VERSION_FARM_ID.
					if (this.ReplicatorConnection.ReplicatorConfigDatabaseExists && 
						this.ReplicatorConnection.ReplicatorConfigDatabase.Version >= REPLICATOR_MIN_DB_VERSION_FARM_ID)
					{
						using (ReplicatorConfigDAL repData = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase))
						{
							_replicatorFarmID = repData.GetReplicatorFarmID();
						}
						
						// The upgrade marker id is swapped for the SharePoint farm id and marked
						// dirty, so UpdateFarmID will store it.
						if (_replicatorFarmID == REPLICATOR_UPGRADE_FARM_ID)
						{
							_replicatorFarmID = SPFarm.Local.Id;
							_replicatorFarmIDIsDirty = true;
						}
					}

					// With no stored id, the SharePoint farm id is used and marked dirty.
					if(_replicatorFarmID == Guid.Empty)
					{
						_replicatorFarmID = SPFarm.Local.Id;
						_replicatorFarmIDIsDirty = true;
					}
				}
				return _replicatorFarmID;
			}
			set
			{
				// Setting the same value leaves the dirty flag as it is.
				if (_replicatorFarmID != value)
				{
					_replicatorFarmID = value;
					_replicatorFarmIDIsDirty = true;
				}
			}

		}

		/// <summary>
		/// Gets a reference to the local replicators administrative farm settings
		/// </summary>
		public AdminFarmSettings AdministrativeFarmSettings
		{
			get
			{
				if (_adminFarmSettings == null)
				{
					_adminFarmSettings = new AdminFarmSettings();
				}
				return _adminFarmSettings;
			}
		}

		/// <summary>
		/// Gets a reference to the local replicators tornenor settings
		/// </summary>
		public TornenorSettings TornenorSettings
		{
			get
			{
				if (_tornenorSettings == null)
				{
					_tornenorSettings = new TornenorSettings();
				}
				return _tornenorSettings;
			}
		}

		/// <summary>
		/// Gets a boolean value that indicates whether this farm is the administrative farm.
		/// </summary>
		public bool IsAdminFarm
		{
			get
			{
				// An empty admin farm id means no admin farm is set, so the answer is false even
				// if FarmID were also empty.
				if (this.AdministrativeFarmSettings.AdminFarmID == Guid.Empty)
					return false;
				return (this.AdministrativeFarmSettings.AdminFarmID == this.FarmID);
			}
		}

		/// <summary>
		/// Gets a boolean value that indicates whether the given web app is the current administrative farm's settings proxy web app.
		/// </summary>
		internal bool isAdminFarmProxyWebApp(Guid VirtualServerId)
		{
			return this.AdministrativeFarmSettings.FarmSettingsProxyWebAppID == VirtualServerId;
		}

		/// <summary>
		/// Gets the SMTP address of the from SMTP Server on the local farm
		/// </summary>
		public string OutboundSMTPAddress
		{
			get
			{
				// An empty string is returned when no outbound mail service or server is set up.
				if (SPAdministrationWebApplication.Local.OutboundMailServiceInstance == null)
					return string.Empty;
				if (SPAdministrationWebApplication.Local.OutboundMailServiceInstance.Server == null)
					return string.Empty;
				return SPAdministrationWebApplication.Local.OutboundMailServiceInstance.Server.Address;
			}
		}

		/// <summary>
		/// Gets the e-mail address of the outbound mail server that is used to send 
		/// notifications to administrators
		/// </summary>
		public string OutboundMailSenderAddress
		{
			get
			{
				return SPAdministrationWebApplication.Local.OutboundMailSenderAddress;
			}
		}

		public string TornenorAuthenticationEndPoint
		{
			get
			{
				return TORNENOR_AUTHENTICATION_ENDPOINT_PROD_URL;
			}
		}

		public string MonitorAuthenticationEndPoint
		{
			get
			{
				return TORNENOR_AUTHENTICATION_ENDPOINT_PROD_URL;
			}
		}

		/// <summary>
		/// Gets a boolean value that indicates whether the content schemas in SharePoint match the build version of WSS. 
		/// A failure means that a service pack needs to be installed since the inception of SharePoint.
		/// </summary>
		/// <returns></returns>
		public bool DoSPContentSchemasMatchSPVersion(bool OnlyCheckEnabled)
		{
			System.Version farmBuildVersion = SPFarm.Local.BuildVersion;
			SPServiceCollection services = SPFarm.Local.Services;
			Boolean match = true;
			// Every content database of every web application is checked; the loop does not stop
			// at the first mismatch, so each database that needs an upgrade is logged.
			foreach (SPService service in services)
			{
				if (service is SPWebService)
				{
					SPWebService webService = (SPWebService)service;
					SPWebApplicationCollection webApps = webService.WebApplications;
					foreach (SPWebApplication webApp in webApps)
					{
						// With OnlyCheckEnabled, web applications that are disabled or unknown to
						// the replicator are skipped.
						if (OnlyCheckEnabled)
						{
							try
							{
								PublishServer server = this.PublishServers.GetPublishServerByID(webApp.Id);
								if (!server.Enabled)
								{
									continue;
								}
							}
							catch (ReplicatorException ex)
							{
								continue;
							}
						}
						// The central administration web application is never checked.
						if (webApp.IsAdministrationWebApplication == false)
						{
							SPContentDatabaseCollection webAppDBs = webApp.ContentDatabases;
							foreach (SPContentDatabase webAppDB in webAppDBs)
							{
								if (webAppDB.NeedsUpgrade)
								{
									match = false;
									new ReplicatorException(
										ResourceText.GetString("ERR_SP_CONTENT_DBS_NEED_UPGRADE",
										webAppDB.Name)).LogException();
								}
							}
						}
					}
				}
			}
			return match;
		}
		#endregion

		#region Legacy Functions

		private uint getRDCVersion()
		{
			try
			{
				RdcVersion version = null;
				version = RdcServices.GetRdcVersion();
				return version.CurrentVersion;
			}
			catch
			{ } // swallow it

			// 0 means the RDC version could not be read.
			return 0;
		}

		/// <summary>
		/// Gets the Remote Differential Compression manifest version installed on this farm
		/// </summary>
		/// <returns>
		/// returns 0 if the version cannot be determined, returns  2 for RDC v1 of the Windows 2003 operating system, returns 3 for RDC v2 of the Windows Vista operating system
		/// and returns 4 for RDC v2.2 of the Windows Vista operating system
		/// and returns 5 for RDC v4.5
		/// </returns>
		public uint RDCVersion
		{
			get
			{
				uint val = 0;
				try
				{
					val = getRDCVersion();
				}
				catch
				{
					// swallow this 
				}
				return val;
			}
		}
		#endregion

		#region Property Accessors/Mutateors

		/// <summary>
		/// Blanks out the license, so Replicator forces a DB query before returning the license.
		/// Handy for scenarios where you want to ensure up-to-date license but don't want to create a new Replicator instance.
		/// </summary>
		internal void RefreshLicense()
		{
			// The next read of License loads it from the database again.
			_license = null;
		}

		/// <summary>
		/// Gets a reference to the local Replicator license object
		/// </summary>
		public ReplicatorLicense License
		{
			get
			{
				if (_license == null)
				{
					_license = ReplicatorLicense.GetLicense();
				}
				return _license;
			}
		}


		/// <summary>
		/// Replicator sometimes needs run some additional setup before telemetry can be reported
		/// </summary>
		public void InitTelemetry()
		{
			try
			{
				Brabefen.Diagnostics.Telemetry.Init(string.Format("{0}|{1}|{2}", this.License.ServerID, 
					string.IsNullOrEmpty(this.License.LicenseKey) ? "DEBUG BUILD" : this.License.LicenseKey, EngineName), this.EnableTelemetry);
				Brabefen.Diagnostics.Telemetry.Setup();
			}
			catch (Brabefen.Replicator.ReplicatorException rex)
			{
				Brabefen.Replicator.ReplicatorException.LogWarningException(rex);
			}
		}
		/// <summary>
		/// Gets a reference to the UNC default path object
		/// gets from  replicator config DB
		/// </summary>
		public Brabefen.Replicator.UNCDefaultPath uncDefaultPath
		{
			get
			{
				// Loaded once; with no config database a default UNCDefaultPath is cached instead.
				if (_uncDefaultPath == null)
				{
					// If the current user does not have access to the DB, impersonate the admin.
					try
					{
						Impersonator.ImpersonateAdmin();
						if (this.ReplicatorConnection.ReplicatorConfigDatabase.DatabaseExists)
						{
							using (ReplicatorConfigDAL repData = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase))
							{
								_uncDefaultPath = repData.GetUNCDefaultPath();
							}
						}
						else
						{
							_uncDefaultPath = new UNCDefaultPath();
						}
					}
					finally
					{
						// The previous identity is restored even when the database read throws.
						Impersonator.RevertToPreviousIdentity();
					}
				}
				return _uncDefaultPath;
			}
		}
		/// <summary>
		/// Gets a reference to the Local Admin User
		/// </summary>
		public Brabefen.Replicator.LocalAdminUser LocalAdminUser
		{
			get
			{
				// Loaded once; with no config database a default LocalAdminUser is cached instead.
				if (_localAdminUser == null)
				{
					// If the current user does not have access to the DB and MOSS proxy, impersonate the admin.
					try
					{
						Impersonator.ImpersonateAdmin();
						if (this.ReplicatorConnection.ReplicatorConfigDatabaseExists)
						{
							using (ReplicatorConfigDAL repData = new ReplicatorConfigDAL(this, this.ReplicatorConnection.ReplicatorConfigDatabase))
							{
								_localAdminUser = repData.GetLocalAdminUser();
							}
						}
						else
						{
							_localAdminUser = new LocalAdminUser();
						}
					}
					finally
					{
						Impersonator.RevertToPreviousIdentity();
					}
				}
				return _localAdminUser;
			}
		}

		internal ConfigDatabase SharePointConfigDatabase
		{
			get
			{
				if (_sharepointConfigDB == null)
				{
					// Getting the SPGlobalAdmin requires elevated permissions.
					try
					{
						Impersonator.ImpersonateAdmin();
						using (SPGlobalAdmin admin = new SPGlobalAdmin())
						{
							SPConfigDatabase configDB = admin.ConfigDatabase;
							// A null config database raises an error through ThrowException before
							// the wrapper is built.
							if (configDB == null)
							{
								ReplicatorException.ThrowException(ResourceText.GetString("ERR_UNABLE_TO_OPEN_SHAREPOINT_CONFIG_DB"), true);
							}
							_sharepointConfigDB = new ConfigDatabase(configDB);
						}
					}
					finally
					{
						Impersonator.RevertToPreviousIdentity();
					}
				}
				// Cached after the first successful load, so later calls skip impersonation.
				return _sharepointConfigDB;
			}
		}
		#endregion

		#region Clear Configuration
		/// <summary>
		/// Removes the Replicator configuration from SharePoint.
		/// </summary>
		/// <param name="WebApplicationUrl">The URL of the Web Application that you want to disable Replicator on.</param>
		/// <param name="IncludeReplicatorConfiguration">Remove the Replicator configuration after disabling site collection (just like UnextendSharePointDatabases, but a little more rigorous).</param>
		/// <param name="RemoveReplicatorConfigDB">true will remove the central Replicator Config database from the farm.</param>
		/// <param name="ContentDatabaseName">If you want to remove configuration from just one database, provide the database name here.</param>
		/// <param name="ForceContentDatabase">If you are trying to remove configuration from a content database, the command will not remove configuration from databases when map families are using them. Unless you specify Force. Force will disable, then remove the configuration.</param>
		/// <param name="RemoveFeatures">Removes the Replicator content web feature from the site collections in the content database.</param>
		/// <param name="UnextendSharePointDatabases">True will Unextend SharePoint databases (for non-replicator clean-up only kind of thing).</param>
		public void ClearConfiguration(string WebApplicationUrl, bool IncludeReplicatorConfiguration, bool RemoveReplicatorConfigDB, string ContentDatabaseName, bool ForceContentDatabase, bool RemoveFeatures, bool UnextendSharePointDatabases)
		{
			// Array list of databases that were not removed.
			ArrayList unProcessed = new ArrayList();

			#region Remove content DBs

			try
			{
				// Loading all content databases requires elevated permissions.
				Impersonator.ImpersonateAdmin();

				SPWebApplication webAppContent = null;
				try
				{
					// An invalid or unknown URL leaves webAppContent null; only a message is
					// printed, and the config database step still runs.
					webAppContent = SPWebApplication.Lookup(new Uri(WebApplicationUrl));
				}
				catch { }
				if (webAppContent != null)
				{
					foreach (SPContentDatabase spdb in webAppContent.ContentDatabases)
					{
						// An empty ContentDatabaseName selects every content database of the web
						// application.
						if (string.IsNullOrEmpty(ContentDatabaseName) || spdb.Name.Equals(ContentDatabaseName, StringComparison.InvariantCultureIgnoreCase))
						{
							ContentDatabase conDB = new ContentDatabase(spdb, this.EnableConnectionPooling);
							List<Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily> enabledMFList = new List<Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily>();
							// Check if there are any enabled map families in this content database.
							try
							{
								// Any error while listing map families is ignored and counts as
								// none enabled, so the database is processed.
								ReplicatorDatabaseContent replContentDB = new ReplicatorDatabaseContent(PublishServers.GetPublishServerByURL(WebApplicationUrl).Connection, conDB, false);
								if (replContentDB.DatabaseExists)
								{
									foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily mf in replContentDB.ReplicationMapFamiliesAsList)
									{
										if (mf.Enabled)
											enabledMFList.Add(mf);
									}
								}
							}
							catch { }
							// Without ForceContentDatabase, one enabled map family stops the whole
							// call. Databases already processed stay changed and the config
							// database is not removed.
							if (enabledMFList.Count > 0 && !ForceContentDatabase)
							{
								string msg = string.Format("Unable to remove configuration from content database, {0}:", spdb.Name);
								msg += Environment.NewLine;
								msg += "The following map families are enabled and use this content database:";
								msg += Environment.NewLine;
								foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily mf in enabledMFList)
								{
									msg += string.Format("* {0} ({1})", mf.Name, mf.MapFamilyOwner.GetType().Name);
									msg += Environment.NewLine;
								}
								throw new ReplicatorException(msg);
							}
							else if (enabledMFList.Count > 0 & ForceContentDatabase)
							{
								ReplicatorWriteVerbose.WriteVerbose("ForceContentDatabase was specified.");
								ReplicatorWriteVerbose.WriteVerbose(string.Format("Disabling Replication Map Families in content database, {0}.", spdb.Name));
								foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily mf in enabledMFList)
								{
									mf.Enabled = false;
									// Map families are disabled and saved before the database is
									// unextended or deleted.
									mf.Update(null, false);
									ReplicatorWriteVerbose.WriteVerbose(string.Format("Map family {0} ({1}) is now disabled.", mf.Name, mf.MapFamilyOwner.GetType().Name));
								}
							}
							if (UnextendSharePointDatabases)
							{
								// UnextendDB runs before UnextendDBTouchup.
								conDB.UnextendDB();
								conDB.UnextendDBTouchup();
							}
							ReplicatorWriteVerbose.WriteVerbose(string.Format("* {0} processed.", spdb.Name));
							ReplicatorWriteVerbose.WriteVerbose("To restore configuration, re-enable this web application.");

							// Remove features/deep-clean
							if (RemoveFeatures && this.ReplicatorConnection.ReplicatorConfigDatabaseExists)
							{
								PublishServer ps = PublishServers.GetPublishServerByURL(WebApplicationUrl);
								if (ps is SPPublishServer)
								{
									foreach (Site thisSC in ((SPPublishServer)(ps)).Sites)
									{
										// Only site collections stored in this content database
										// lose the feature.
										if (thisSC.ContentDatabase.Name.Equals(conDB.Name, StringComparison.InvariantCultureIgnoreCase))
										{
											thisSC.removeContentWebFeature();
											ReplicatorWriteVerbose.WriteVerbose(ResourceText.GetString("FEATURE_REMOVED_SITE_COLLECTION", thisSC.Name));
										}
									}
								}
							}

							if (IncludeReplicatorConfiguration)
							{

								ReplicatorDatabaseContent db = null;
								try
								{
									db = new ReplicatorDatabaseContent(null, conDB, false);
									if (db.DatabaseExists)
									{
										db.DeleteDatabase(false);
										ReplicatorWriteVerbose.WriteVerbose(string.Format("{0} removed.", db.Name));
									}
								}
								catch
								{
									unProcessed.Add(db.Name);
								}
							}
						}
					}
				}
				else
				{
					Console.WriteLine(ResourceText.GetString("UNABLE_TO_FIND_WA", WebApplicationUrl));
				}
					#endregion

				#region Remove Config DB
				// The config database is removed only after the content database step has
				// finished.
				if (RemoveReplicatorConfigDB)
				{
					string cDBServername = string.Empty;
					string cDBName = string.Empty;
					// Iterate through the databases and drop replicator databases.
					ReplicatorDatabaseConfig replConfigDB = null;
					try
					{
						cDBServername = this.SharePointConfigDatabase.ServerName;
						cDBName = this.SharePointConfigDatabase.Name;
						replConfigDB = new ReplicatorDatabaseConfig(cDBServername, cDBName, false /* force no connection pooling*/);
						if (replConfigDB.DatabaseExists)
						{
							replConfigDB.DeleteDatabase(true);
						}
					}
					catch
					{
						unProcessed.Add(replConfigDB.Name);
					}
					// The combined error is raised only when RemoveReplicatorConfigDB is set;
					// content database failures alone are never reported when it is false.
					if (unProcessed.Count > 0)
					{
						string msg = "Unable to delete the following Replicator database:";
						foreach (string n in unProcessed)
						{
							msg += " " + n;
							msg += ",";
						}
						// The trailing comma is trimmed, e.g. " a, b," becomes " a, b".
						msg = msg.TrimEnd(new char[] { ',' });
						throw new ReplicatorException(msg);
					}
				}
				#endregion
			}
			finally
			{
				// Impersonation is reverted on both normal and error exits.
				Impersonator.RevertToPreviousIdentity();
			}
		}

		/// <summary>
		/// Remove the Replicator config DB and all content database configurtaion. Content database configurations are removed even if web applications are still extended.
		/// </summary>
		public virtual void DeleteDatabases()
		{
			// Unlike ClearConfiguration, failures here are logged as warnings and do not throw,
			// and there is no check for enabled map families.
			Impersonator.ImpersonateAdmin();
			// Get each content database, and drop "replicator" on it.
			try
			{
				SPWebApplicationCollection wac = SPWebService.ContentService.WebApplications;
				foreach (SPWebApplication spWa in wac)
				{
					// Each content database is dropped on its own, so one failure does not stop
					// the others.
					foreach (SPContentDatabase spCDBs in spWa.ContentDatabases)
					{
						ContentDatabase db = new ContentDatabase(spCDBs, this.EnableConnectionPooling);
						ReplicatorDatabaseContent replDB = null;
						try
						{
							replDB = new ReplicatorDatabaseContent(null, db, false /* force no connection pooling*/);
							replDB.DeleteDatabase(false);
						}
						catch (Exception ex)
						{
							Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
						}
					}
				}
			}
			catch { }
			// Drop the central configuration database.
			string cDBServername = string.Empty;
			string cDBName = string.Empty;
			ReplicatorDatabaseConfig replConfigDB = null;
			try
			{
				cDBServername = this.SharePointConfigDatabase.ServerName;
				cDBName = this.SharePointConfigDatabase.Name;
				replConfigDB = new ReplicatorDatabaseConfig(cDBServername, cDBName, false /* force no connection pooling*/);
				// The central config database is dropped after every content database has been
				// tried.
				replConfigDB.DeleteDatabase(true);
			}
			catch (Exception ex)
			{
				Brabefen.Replicator.ReplicatorException.LogWarningException(ex);
			}
			// This revert is not in a finally block; it runs only because every step above catches
			// its own exceptions.
			Impersonator.RevertToPreviousIdentity();

		}

		#endregion
	}
}
