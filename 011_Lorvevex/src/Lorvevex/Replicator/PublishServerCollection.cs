/*
 * Keeps an in-memory list of PublishServer objects, each built on a row of a PublishServersDS
 * dataset. retrieveRowsFromDB fills the dataset through the DAL, loadArray wraps every row, and
 * saveState writes the dataset back. The Add overloads narrow step by step: URL → web application
 * → ID and name → type and assembly names picked by SharePoint version → a new row filled with
 * defaults. Lookups scan the list in order and throw a ReplicatorException when nothing matches.
 * Add, createNewRow and Table use _dsPublishServers directly, so retrieveRowsFromDB must have run
 * first.
 */
namespace Lorvevex.Replicator
{
	using System;
	using System.Data;
    using System.Collections;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Text;
	using System.Web.UI;
	using System.Web.UI.WebControls;
    using System.Xml.Serialization;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
	using Lorvevex.Replicator.Utilities.Databases;
    using Lorvevex.Replicator.Data;
    using Lorvevex.Replicator.Utilities;
    using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
    using Lorvevex.Replicator.BusinessEntities;
    using Brabefen.Replicator;
    using Brabefen.Replicator.Utilities;

    using Lorvevex.Common.Databases;

    public class PublishServerCollection : DatabaseCollection
	{
        /// <summary>
        /// Replaced as a whole by retrieveRowsFromDB and again by saveState with the dataset the
        /// DAL returns.
        /// </summary>
        private PublishServersDS _dsPublishServers;

		internal PublishServerCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject) : base(Replicator, Database, ParentObject) { }

		protected override System.Collections.ICollection createCollectionContainer()
		{
			return new ArrayList();
		}

		/// <summary>
		/// When the database is absent, an empty dataset is used so that Add and Table still find a
		/// table instead of null.
		/// </summary>
		protected override void retrieveRowsFromDB()
		{
			if(ReplicatorDatabase.DatabaseExists)
			{
				PublishServersDAL dalObject = new PublishServersDAL(this.Replicator, this.ReplicatorDatabase);
				using(dalObject)
				{
                    _dsPublishServers = dalObject.GetAllVirtualServerConfigs();
				}
			}
			else
			{
                _dsPublishServers = new PublishServersDS();
			}
		}

		/// <summary>
		/// Rows are wrapped with PublishServer.Create(this, row, false, false), whereas Add passes
		/// AddDefaults and true for newly created servers.
		/// </summary>
		internal override void loadArray()
		{
			base.loadArray();

			if (this._dsPublishServers != null)
			{
                foreach (PublishServersDS.PublishServersRow row in this._dsPublishServers.PublishServers)
				{
					PublishServer ps = PublishServer.Create(this, row, false, false);
					this.addObject(ps);
				}
			}
		}

		/// <summary>
		/// No duplicate check here; duplicates are refused only in the Add overload that builds the
		/// row.
		/// </summary>
		internal override void addObject(BaseObject Object)
		{
			((IList) base.collectionContainer).Add(Object);
		}
		
		public PublishServer this[int index] { get { return (PublishServer) ((IList) base.collectionContainer)[index]; } }

		public PublishServer Add(string VirtualServerURL)
		{
			return this.Add(VirtualServerURL, true);
		}

		/// <summary>
		/// The URL lookup and the whole nested Add chain run under the admin identity. The finally
		/// block reverts it even if new Uri, Lookup or Add throws.
		/// </summary>
		internal PublishServer Add(string VirtualServerURL, bool AddDefaults)
		{
			try
			{
				this.Replicator.Impersonator.ImpersonateAdmin();
				SPWebApplication WebApplication = SPWebApplication.Lookup(new Uri(VirtualServerURL));
				if (WebApplication == null)
					throw ( new ReplicatorException(ResourceText.GetString( "WA_DOES_NOT_EXIST_URL", VirtualServerURL ) ) );
				return this.Add(WebApplication, AddDefaults);
			}
			finally 
			{
				this.Replicator.Impersonator.RevertToPreviousIdentity();
			}
			
		}

		public PublishServer Add(SPWebApplication WebApplication)
		{
			return this.Add(WebApplication, true);
		}

		internal PublishServer Add(SPWebApplication WebApplication, bool AddDefaults)
		{
			if (WebApplication == null)
				throw ( new ReplicatorException(ResourceText.GetString( "WA_DOES_NOT_EXIST" ) ) );
			
			return this.Add(WebApplication.Id, WebApplication.Name, AddDefaults);
		}

		public PublishServer Add(Guid VirtualServerID, string Name)
		{
			return this.Add(VirtualServerID, Name, true);
		}

		/// <summary>
		/// Only a WSS30 major version gets the 2007 type and assembly names; every other version
		/// gets the WSS40 names.
		/// </summary>
		internal PublishServer Add(Guid VirtualServerID, string Name, bool AddDefaults)
		{
			bool isSharePoint2007 = WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30;

			var typeName = isSharePoint2007 ? PublishServer.PUBLISHSERVER_WSS30_TYPE_NAME : PublishServer.PUBLISHSERVER_WSS40_TYPE_NAME;
			var assemblyName = isSharePoint2007 ? PublishServer.PUBLISHSERVER_WSS30_ASSEMBLY_NAME : PublishServer.PUBLISHSERVER_WSS40_ASSEMBLY_NAME;
			return this.Add(VirtualServerID, Name, AddDefaults, typeName, assemblyName);
		}

		internal PublishServer Add(Guid VirtualServerID, string Name, bool AddDefaults, string TypeName, string AssemblyName)
		{
			return this.Add(VirtualServerID, Name, AddDefaults, TypeName, AssemblyName, "<Configuration />");
		}

		/// <summary>
		/// GetPublishServerByID throws when it finds nothing, so any exception is swallowed and a
		/// null result means "not yet present". For Guid.Empty the scan is skipped and it throws,
		/// so an Empty ID always passes this check.
		/// </summary>
		internal PublishServer Add(Guid VirtualServerID, string Name, bool AddDefaults, string TypeName, string AssemblyName, string Configuration)
		{
			PublishServer tempPublishServer = null;
			try
			{
				tempPublishServer = GetPublishServerByID(VirtualServerID);
			}
			catch
			{
			}
			if (tempPublishServer != null)
				throw (new ReplicatorException(ResourceText.GetString("WEB_APP_ALREADY_PROVISIONED")));

			PublishServersDS.PublishServersRow row = this._dsPublishServers.PublishServers.NewPublishServersRow();
			
			// Every new server gets a freshly generated RemoteID, independent of VirtualServerID.
			row.RemoteID = Guid.NewGuid();
			row.VirtualServerID = VirtualServerID;
			row.Name = Name;
			row.RootContainerUrl = "/";
			// New servers start disabled. The schedule is 10000 ms, that is 10 seconds.
			row.Enabled = false;
			row.CaptureEvents = true;
			row.ProcessQueueItems = true;
			row.ScheduleMilliseconds = 10000;
			row.LastProcessTime = System.DateTime.UtcNow;
			row.MaintenanceInterval = 0;
			row.ReMapDomain = false;
			row.ReMapDomainName = "";
			row.TransportPriority = 0;
			row.RemoteUserName = this.Replicator.uncDefaultPath.UNCUserName;
			// The password is stored encrypted. RemoteExportPath is true only for a non-empty user
			// name, so a null or "" UNCUserName gives false.
			row.RemotePassword = Lorvevex.Replicator.Utilities.Security.EncryptMessage(this.Replicator.uncDefaultPath.UNCPassword);
			row.RemoteExportPath = (string.IsNullOrEmpty(row.RemoteUserName)) ? false : true;
			row.PackageDataPath = this.getDefaultPackageDataPath(VirtualServerID);
			row.CachePath = this.getDefaultCachePath(VirtualServerID);
			row.RDCCacheEnabled = true;
			row.RDCDynamicCacheEnabled = false;
			row.ImportDirectorySize = 0f;
			row.ExportDirectorySize = 0f;
			row.CacheDirectorySize = 0f;
			row.LastDirectorySizeRefreshTime = System.DateTime.Now;
			row.ManualStatusPageRefresh = false;
			row.ReMapUserLookup = false;
			row.ReMapUserToSiteOwner = true;
			row.MaxReplicatedEventsDays = 5;
			row.PassPhrase = string.Empty;
			row.MaxReplicatedEventsLogs = 250000;
			row.ClearEventLogIntervalType = 0;
			row.ArchiveEventLoggingType = 0;
			row.ArchiveEventLogConfiguration = "<Configuration />";
			row.DefaultPackageFileFormat = (short) this.getDefaultPackageFileFormat();
			row.TypeName = TypeName;
			row.AssemblyName = AssemblyName;
			row.Configuration = Configuration;

			// The object is added to the in-memory list right away. Nothing is written to the
			// database until saveState runs.
			tempPublishServer = PublishServer.Create(this, row, AddDefaults, true);
			this.addObject(tempPublishServer);

			return tempPublishServer;
		}
        
		/// <summary>
		/// A CrossDomain license gets the nap format; every other license type gets pkg.
		/// </summary>
		private Brabefen.Replicator.Interfaces.PackageFormat getDefaultPackageFileFormat()
		{
			if (Replicator.License.Type == Lorvevex.Common.LorvevexLicense.LicenseType.CrossDomain)
				return Brabefen.Replicator.Interfaces.PackageFormat.nap;
			
			return Brabefen.Replicator.Interfaces.PackageFormat.pkg;
		}

		internal override DataRow createNewRow()
		{
			return this._dsPublishServers.PublishServers.NewPublishServersRow();
		}

		internal override DataTable Table
		{
			get { return this._dsPublishServers.PublishServers; }
		}

		/// <summary>
		/// With UNCPath "\\srv\rep" and a GUID g, the result is "\\srv\rep\g\Packages". Without a
		/// UNC path, DataPath is used as is, with no backslash added before the GUID. If both are
		/// empty, "" is returned.
		/// </summary>
		private string getDefaultPackageDataPath(Guid webAppGuid)
		{
			string temp;

			//This should only get run after the default path has been figured out
			if (this.Replicator.uncDefaultPath.UNCPath != String.Empty)
				temp = this.Replicator.uncDefaultPath.UNCPath + @"\";
			else
				temp = Replicator.DataPath;

			if(temp.Length != 0)
				temp = String.Format(@"{0}{1}\Packages", temp, webAppGuid.ToString());

			return temp;
		}

		/// <summary>
		/// Built the same way as the package path, but ends in "\Cache".
		/// </summary>
		private string getDefaultCachePath(Guid webAppGuid)
		{
			string temp;

			//This should only get run after the default path has been figured out
			if (this.Replicator.uncDefaultPath.UNCPath != String.Empty)
				temp = this.Replicator.uncDefaultPath.UNCPath + @"\";
			else
				temp = Replicator.DataPath;
			
			if(temp.Length != 0)
				temp = String.Format(@"{0}{1}\Cache", temp, webAppGuid.ToString());

			return temp;
		}
		/// <summary>
		/// Has no web-application GUID: "\\srv\rep" yields "\\srv\rep\Logs", while a DataPath is
		/// joined directly to "Logs".
		/// </summary>
		public string getDefaultArchivePath()
		{
			string temp;

			//This should only get run after the default path has been figured out
			if (this.Replicator.uncDefaultPath.UNCPath != String.Empty)
				temp = this.Replicator.uncDefaultPath.UNCPath + @"\";
			else
				temp = Replicator.DataPath;
			
			if( temp.Length != 0 )
				temp = String.Format( @"{0}Logs", temp );

			return temp;
		}

		/// <summary>
		/// The write is skipped when updates are not allowed or nothing was loaded. base.saveState
		/// runs in either case, after the DAL update.
		/// </summary>
		internal override void saveState()
		{
			if (this.IsUpdateOK && this._dsPublishServers != null)
			{
				PublishServersDAL daoObject = new PublishServersDAL(this.Replicator, this.ReplicatorDatabase);
				using(daoObject)
				{
                    this._dsPublishServers = daoObject.UpdateVirtualServerConfigs(this._dsPublishServers);
				}
			}
			base.saveState();
		}

		/// <summary>
		/// The ID is resolved through Replicator.PublishServers rather than this instance. It
		/// throws if the web application is missing and again if it is not provisioned.
		/// Impersonation is reverted in every case.
		/// </summary>
		public PublishServer GetPublishServerByURL(Uri VirtualServerURL)
		{
			try
			{
				this.Replicator.Impersonator.ImpersonateAdmin();
				SPWebApplication WebApplication = SPWebApplication.Lookup(VirtualServerURL);
				if (WebApplication == null)
					 throw (new ReplicatorException(ResourceText.GetString("WEB_APP_DOESNT_EXISTS", VirtualServerURL.ToString())));
			
				return this.Replicator.PublishServers.GetPublishServerByID(WebApplication.Id );
			}
			finally 
			{
				this.Replicator.Impersonator.RevertToPreviousIdentity();
			}

		}

		/// <summary>
		/// A null URL becomes "", and new Uri("") throws a UriFormatException rather than a
		/// ReplicatorException.
		/// </summary>
		public PublishServer GetPublishServerByURL(string VirtualServerURL)
		{
            if (VirtualServerURL == null)
                VirtualServerURL = string.Empty;
			return GetPublishServerByURL(new Uri(VirtualServerURL));
		}

		public PublishServer GetPublishServerByID(Guid VirtualServerID)
		{
			return GetPublishServerByID(VirtualServerID, false);
		}

		/// <summary>
		/// Linear scan by ID. With AddIfMissing, a missing server is created with an empty name and
		/// defaults. Even Guid.Empty gets created, because the duplicate check inside Add also
		/// fails to find it.
		/// </summary>
		public PublishServer GetPublishServerByID(Guid VirtualServerID, bool AddIfMissing)
		{
			if(VirtualServerID != Guid.Empty)
			{
				foreach(PublishServer repSvr in this)
				{
					if(repSvr.ID == VirtualServerID)
						return repSvr;
				}
			}

			if(AddIfMissing)
			{
				return this.Add(VirtualServerID, string.Empty);
			}
			else
				throw (new ReplicatorException(ResourceText.GetString("WEB_APP_NO_LONGER_EXISTS_OR_NOT_REP_ENABLED"), false, false));
		}

		/// <summary>
		/// Matches on RemoteID and has no add-if-missing option, so an Empty or unknown ID always
		/// throws.
		/// </summary>
		public PublishServer GetPublishServerByExternalID(Guid ExternalID)
		{
			if(ExternalID != Guid.Empty)
			{
				foreach(PublishServer repSvr in this)
				{
					if(repSvr.RemoteID == ExternalID)
						return repSvr;
				}
			}

			throw ( new ReplicatorException( ResourceText.GetString("WEB_APP_NO_LONGER_EXISTS_OR_NOT_REP_ENABLED"), false, false ) );
		}

		/// <summary>
		/// A site whose web application is not provisioned throws through GetPublishServerByID.
		/// </summary>
		public PublishServer GetPublishServer(SPSite Site)
		{
			Guid id = (this.Replicator.SharePointConfigDatabase).GetVirtualServerIDFromSite( Site );
            return this.GetPublishServerByID(id);
        }

	}
}
