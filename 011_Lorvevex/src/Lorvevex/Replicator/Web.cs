/*
 * Wraps one SharePoint SPWeb for the replicator. It opens that web lazily with elevated privileges
 * and caches its lists, child webs, parent web and per-user SPWeb handles. It also gives the web's
 * URL in several forms, checks its template and builds entity objects for it. Child webs come from
 * a WebCollection, which returns a cached Web by ID or opens and caches a new one, and
 * PublishServer is taken from that collection. Dispose releases the main SPWeb only when the
 * constructor was told this object owns it, but it disposes every per-user web. Queueing and
 * locking write event rows through data access objects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.SharePoint;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.SharePointEntities;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities.Settings;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.EntityOperations.SOM.LookAndFeel;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Utilities;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// Summary description for Web.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("Url = {this.Url}")]
	public class Web : DatabaseBaseObject
	{
		/// <summary>
		/// Set at the end of Dispose, so a second call skips both the cleanup and the base call.
		/// </summary>
		private bool _disposed = false;

		/// <summary>
		/// Matched without regard to case against WebTemplateTitle, which has the form
		/// "template#configuration", in IsSupportedTemplate.
		/// </summary>
		internal string[] UNSUPPORTED_SITE_TEMPLATES = new string[]{"ACCSRV#0", "ACCSRV#1", "ACCSRV#3", "ACCSRV#4", "ACCSRV#5", "ACCSRV#6", "BICENTERSITE#0"};

		public enum UIVersions
		{
			WSS3 = 3,
			MSF4 = 4,
			MSF15 = 15
		}
		/// <summary>
		/// Releases any unmanaged resources and/or disposes child items relative to this resource
		/// </summary>
		/// <param name="Disposing">Whether or not the method is being called from the <see cref="IDisposable.Dispose"/>
		/// or Finalize method.  Allows the method to safely attempt to dispose of child resources (such
		/// as connections that implement IDisposable).</param>
		protected override void Dispose(bool Disposing)
		{
			if(!_disposed)
			{
				try
				{
					if(_spWeb != null)
					{
						// The SPWeb is disposed only when this object owns it (DisposeSPWeb was
						// true). A borrowed SPWeb is just dropped, and the reference is cleared
						// either way.
						if(_disposeSPWeb == true)
						{
							try
							{
								_spWeb.Dispose();
							}
							catch{}
						}
						_spWeb = null;
					}
					// Every per-user web was opened by GetWebAsUser, so this object always
					// disposes them.
					if(_userSPWebs != null)
					{
						foreach(SPWeb userSPWeb in _userSPWebs.Values)
						{
							userSPWeb.Dispose();
						}
						_userSPWebs.Clear();
						_userSPWebs = null;
					}
				}
				finally
				{
					// Runs in finally, so the base class still cleans up if disposing a user web
					// throws.
					base.Dispose(Disposing);
				}
			}
			_disposed = true;
		}

		/// <summary>
		/// The ID is copied from SPWeb here, so ID stays readable while _spWeb is null and
		/// RefreshSPWeb can reopen the web by it. SPWeb must therefore be non-null. RepositoryId
		/// becomes "siteID;webID".
		/// </summary>
		internal Web(Site Site, Web ParentWeb, SPWeb SPWeb, WebCollection ParentCollection, bool DisposeSPWeb, bool bNewDSRow) : base(ParentCollection, null, bNewDSRow)
		{
			_parentWeb = ParentWeb;
			_spWeb = SPWeb;
			_webID = _spWeb.ID;
			_site = Site;
			_disposeSPWeb = DisposeSPWeb;
			// A supplied parent marks the parent as loaded, so ParentWeb will not look it up
			// again. A null parent leaves the lookup to happen lazily.
			if(_parentWeb != null)
			{
				_parentWebLoaded = true;
			}
			_repositoryId = string.Format("{0};{1}", Site.ID, SPWeb.ID);
		}

		/// <summary>
		/// Lets a Web be passed where an SPWeb is expected. A null Web gives null, and a Web whose
		/// SPWeb was cleared reopens it through the SPWeb getter.
		/// </summary>
		public static implicit operator SPWeb(Web Web)
		{
			if(Web != null)
				return Web.SPWeb;
			else
				return null;
		}

        public PublishServer PublishServer
        {
            // Delegates to the child collection. The setter ignores its value.
            get { return this.Webs.PublishServer; }
            internal set { }
        }

        public LogicalContainerType Scope
        {
            get { return LogicalContainerType.WebSite; }
        }

		private Web.UIVersions? _maxUIVersion = null;
		public Web.UIVersions MaxUIVersion
		{
			get
			{
				if(_maxUIVersion == null)
				{
					// Major 12 maps to WSS3 and 14 maps to MSF4. Any other major is parsed from
					// its numeric string, so 15 becomes MSF15. The result is cached, so the
					// version is read once per Web.
					int majorVersion = WSSVersionHelper.SharePointVersionNumber.Major;
					if(majorVersion == 12)
						_maxUIVersion = UIVersions.WSS3;
					else if(majorVersion == 14)
						_maxUIVersion = UIVersions.MSF4;
					else
						_maxUIVersion = (UIVersions) System.Enum.Parse(typeof(UIVersions), majorVersion.ToString());
				}
				return (Web.UIVersions)_maxUIVersion;
			}
		}

		private Lists _lists;

		public Lists Lists
		{
			get
			{
				if(_lists == null)
				{
					
					// Built on first use. RefreshSPWeb resets it to null, so a reopened SPWeb gets
					// a new Lists object.
					_lists = new Lists(this.Replicator, this.Site, this, this);
				}
				return _lists;
			}			
		}

		private SPWeb _spWeb;

		public SPWeb SPWeb
		{
			get
			{
				// clearSPWeb and Dispose leave the field null, so the next read reopens the web
				// through RefreshSPWeb.
				if(_spWeb == null)
				{
					RefreshSPWeb();
				}
				return _spWeb;
			}
		}

		/// <summary>
		/// Keyed by SPUser.ID. Each value is an SPWeb that stays open until Dispose.
		/// </summary>
		private Dictionary<int, SPWeb> _userSPWebs = new Dictionary<int, SPWeb>();

		public SPWeb GetWebAsUser(SPUser User)
		{
			SPWeb userSPWeb = null;
			if(_userSPWebs.ContainsKey(User.ID))
			{
				userSPWeb = _userSPWebs[User.ID];

			}

			if(userSPWeb == null)
			{
				// On a cache miss, the web with this ID is taken from the SPSite that Site returns
				// for the user, then cached for later calls with the same user ID.
				SPSite userSPSite = this.Site.GetUserSPSite(User);
				userSPWeb = userSPSite.AllWebs[ID];
				_userSPWebs[User.ID] = userSPWeb;
			}
			return userSPWeb;
		}

		private WebCollection _webs;

		public WebCollection Webs
		{
			get
			{
				try
				{
					if(_webs == null)
					{
						
						// Passing false for Detached leaves the collection unrefreshed, so its
						// first enumeration loads the child webs.
						_webs = new WebCollection(this.parentCollection.Replicator, this.Site, this, this, false);
					}
					return _webs;
				}
				catch(ApplicationException ex)
				{
					// An ApplicationException is rethrown as a ReplicatorException that keeps the
					// original message and inner exception.
					Exception causedException = null;
					if(ex.InnerException != null)
					{
						causedException = ex.InnerException;
					}
					throw new ReplicatorException(ex.Message, causedException);
				}
			}
			internal set
			{
				_webs = value;
			}
		}

		private Site _site;

		public Site Site
		{
			get
			{
				return _site;
			}
		}

		


		internal ReplicatorDatabase ReplicatorDatabase
		{
			get{ return this.Site.ReplicatorDatabase; }
		}
		private bool _disposeSPWeb = true;

		private bool _parentWebLoaded = false;

		private Web _parentWeb;

		public Web ParentWeb
		{
			get
			{
				// The lookup runs once. After that a root web keeps a null parent, and every read
				// throws.
				if(!_parentWebLoaded)
				{
					if(SPWeb.ParentWeb != null)
					{
						// Resolved through the site's AllWebs collection, so the parent is that
						// collection's cached Web object for the ID.
						_parentWeb = this.Site.AllWebs.GetWebByID(SPWeb.ParentWeb.ID);
					}
					_parentWebLoaded = true;
				}
				if(_parentWeb == null)
				{
					throw new ReplicatorException(ResourceText.GetString("THIS_IS_A_ROOT_WEB_IT_DOES_NOT_HAVE_A_PARENT"));
				}
				return _parentWeb;
			}

		}

		internal List<IEntity> ChildContainers
		{
			get
			{
				// Child webs come first, then one list entity per SPList. List entities are not
				// cached, so each read builds new ones.
				List<IEntity> children = new List<IEntity>();
				foreach(Web childWeb in Webs)
				{
					children.Add(childWeb.Entity);
				}

				foreach(SPList childList in SPWeb.Lists)
				{
					ReplicatorListEntity listEntity = new ReplicatorListEntity();
					listEntity.SetSPList(this, childList);
					children.Add(listEntity);
				}
				return children;
			}
		}

		private Guid _webID = Guid.Empty;

		public Guid ID
		{
			get
			{
				return _webID;
			}
			// The ID is fixed by the constructor, and the setter always throws.
			internal set{ throw new NotSupportedException(); }
		}

		public string MapOwnerUrl
		{
			get
			{
				// Host-named site collections give the absolute URL. Path-based ones give the
				// server-relative URL.
				if(SPWeb.Site.HostHeaderIsSiteName == true)
					return this.Url;
				else
					return ServerRelativeUrl;
			}
		}

		/// <summary>
		/// Gets the server relative URL.
		/// </summary>
		/// <value>The server relative URL.</value>
		public string ServerRelativeUrl
		{
			get
			{
				return SPWeb.ServerRelativeUrl;
			}
		}

		/// <summary>
		/// Gets the URL relative to the site root (e.g. sites[options:subsite]/site1[web:Administrative]).
		/// </summary>
		/// <value>The URL relative to the site root.</value>
		public string SiteRelativeURL
		{
			get
			{
				// Example: with site URL X/sites/a and web URL X/sites/a/b/c, the remainder "/b/c"
				// becomes "b/c". The root web gives "".
				string relativeURL = SPWeb.Url.Substring(this.Site.SPSite.Url.Length);
				if(relativeURL.StartsWith("/")){ relativeURL = relativeURL.Substring(1); }
				return relativeURL;
			}
		}

		/// <summary>
		/// Gets the URL relative to the parent web.
		/// </summary>
		/// <value>The URL relative to the parent web, or an empty string for a root web.</value>
		public string ParentWebRelativeURL
		{
			get
			{
				if(SPWeb.ParentWeb == null) { return ""; }
				// Same trimming against the parent's URL. For parent X/a and web X/a/b the result
				// is "b".
				string relativeURL = SPWeb.Url.Substring(SPWeb.ParentWeb.Url.Length);
				if(relativeURL.StartsWith("/")){ relativeURL = relativeURL.Substring(1); }
				return relativeURL;
			}
		}

		public SPTimeZone EffectiveTimeZone
		{
			get
			{
				SPTimeZone timeZone = SPWeb.RegionalSettings.TimeZone;

				// When the current user has regional settings, the user's time zone replaces the
				// web's.
				if(SPWeb.CurrentUser.RegionalSettings != null)
					timeZone = SPWeb.CurrentUser.RegionalSettings.TimeZone;

				return timeZone;
			}
		}

		public string Name
		{
			get { return this.SPWeb.Title; }
			set { throw new NotSupportedException(); }
		}

		public string Url
		{
			get { return SPWeb.Url; }
			// The setter always throws.
			internal set { throw new ArgumentException(); }
		}

		internal void clearSPWeb()
		{
			if(_spWeb != null)
			{
				// Only closes the SPWeb. The next SPWeb read reopens it by ID.
				_spWeb.Close();
				_spWeb = null;
			}
		}

		public void RefreshSPWeb()
		{
			// Runs elevated. It closes any previous SPWeb before opening the web by its stored ID
			// through Site.SPSite. A failure to set AllowUnsafeUpdates is ignored. Lists is reset
			// because the old one was built on the closed web.
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				if(_spWeb != null)
				{
					_spWeb.Close();
				}
				_spWeb = this.Site.SPSite.OpenWeb(ID);

				try
				{
					_spWeb.AllowUnsafeUpdates = true;
				}
				catch{}
				_lists = null;
			});
		}

        public override void Delete()
        {
            // Outside WSS 3.0 with the recycle bin enabled, a public Recycle method is looked up
            // by reflection and invoked when present. In every other case the web is deleted
            // outright.
            if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
            {
                if (SPWeb.Site.WebApplication.RecycleBinEnabled)
                {
                    var type = SPWeb.GetType();
                    var recycleMethod = type.GetMethod("Recycle", BindingFlags.Public | BindingFlags.Instance);

                    if (recycleMethod != null)
                    {
                        recycleMethod.Invoke(SPWeb, new object[] { });
                    }
                    else
                    {
                        SPWeb.Delete();
                    }
                }
                else
                {
                    SPWeb.Delete();
                }
            }
            else
            {
                SPWeb.Delete();
            }
        }
		

		#region Internal Child Entity Access

		/// <summary>
		/// Releases previously acquired SharePoint objects.
		/// </summary>
		internal void clearChildSharePointEntities()
		{
			//call clearSPWeb to remove this objects SPWeb
			clearSPWeb();

			// Reading Lists here creates a new Lists object if none existed yet.
			this.Lists.clearChildSharePointEntities();
		}

		#endregion

		#region Public Child Entity Access 

		public Web GetChildWebByID(Guid WebID)
		{
			return Webs.GetWebByID(WebID);
		}

		/// <param name="WebURL">
		/// This string can be either a full url (e.g. http://site/web) or a
		/// web relative url (e.g. web)
		/// </param>
		public Web GetChildWebByURL(string WebURL)
		{
			SPWeb tempWeb = null;
			Guid ID = Guid.Empty;
			try
			{
				// One trailing slash is dropped, so "sub/" becomes "sub".
				if(WebURL.EndsWith("/")){ WebURL = WebURL.Substring(0, WebURL.Length - 1); }
				tempWeb = SPWeb.Webs[WebURL];
				string title = tempWeb.Title;
				ID = tempWeb.ID;
			}
			finally
			{
				if(tempWeb != null)
				{
					// The temporary SPWeb is closed in every case, so the result always comes from
					// the shared collection.
					tempWeb.Close();
					tempWeb = null;
				}
			}
			// If the lookup threw, ID is still empty and GetWebByID throws its invalid-ID error.
			return Webs.GetWebByID(ID);
		}

		public Web AddChildWeb(string ParentRelativeURL, string Title,
			string Description, uint LCID, SPWebTemplate WebTemplate,
			bool HasUniquePermissions)
		{
			SPWeb tempWeb = null;
			Guid ID = Guid.Empty;

			// A separate SPSite is opened for the creation and closed afterwards. The new web's
			// path is built from this web's site-relative path: "a" plus "b" gives "a/b", and for
			// the root web "" gives "/b", then "b".
			SPSite tempSite = new SPSite(this.Site.SPSite.Url);
			string childRelativeUrl = this.SiteRelativeURL + "/" + ParentRelativeURL;
			if(childRelativeUrl.StartsWith("/")){ childRelativeUrl = childRelativeUrl.Substring(1); }
			tempWeb = tempSite.RootWeb.Webs.Add(childRelativeUrl, Title,
				Description, LCID, WebTemplate, HasUniquePermissions, false);
			if(tempWeb != null)
			{
				ID = tempWeb.ID;
				tempWeb.Close();
			}
			if(tempSite != null)
			{
				tempSite.Close();
			}

			// Webs.Add reopens the new web by ID, wraps it and caches it.
			Web web = Webs.Add(ID);

			return web;
		}
		public Web AddChildWeb(string ParentRelativeURL, string Title, string Description,
			uint LCID, string WebTemplate, bool HasUniquePermissions)
		{
			SPWeb tempWeb = null;
			Guid ID = Guid.Empty;

			SPSite tempSite = new SPSite(this.Site.SPSite.Url);
			string childRelativeUrl = this.SiteRelativeURL + "/" + ParentRelativeURL;
			// Trims slashes at both ends, where the other overload removes only one leading slash.
			childRelativeUrl = childRelativeUrl.Trim(new char[]{'/'});
			tempWeb = tempSite.RootWeb.Webs.Add(childRelativeUrl, Title,
				Description, LCID, WebTemplate, HasUniquePermissions, false);
			if(tempWeb != null)
			{
				ID = tempWeb.ID;
				tempWeb.Close();
			}
			if(tempSite != null)
			{
				tempSite.Close();
			}

			Web web = Webs.Add(ID);

			return web;
		}

		protected SPFolder findFolder(string FolderPath, SPFolder RootFolder, bool CreateIfMissing)
		{
			// Splitting "a/b" gives the queue "a", "b". A leading slash yields an empty first
			// segment.
			Queue<string> paths = new Queue<string>(FolderPath.Split('/'));
			return findFolder(paths, RootFolder, CreateIfMissing);
		}
		protected SPFolder findFolder(Queue<string> FolderPath, SPFolder RootFolder, bool CreateIfMissing)
		{
			// An empty queue means every segment has been consumed, so the current folder is the
			// answer.
			if(FolderPath.Count == 0)
			{
				return RootFolder;
			}

			SPFolder returnValue = null;
			string subFolderName = FolderPath.Dequeue();
			foreach(SPFolder subFolder in RootFolder.SubFolders)
			{
				// Names are compared exactly, with case.
				if(subFolder.Name == subFolderName)
				{
					//found
					returnValue = subFolder;
					break;
				}
			}

			//if not found, no create, or already exist
			if(returnValue == null)
			{
				// An empty segment, from a leading, trailing or doubled slash, returns the current
				// folder. The walk stops there, so later segments are not visited.
				if(subFolderName.Length == 0)
				{
					return RootFolder;
				}
				else if(CreateIfMissing)
				{
					returnValue = RootFolder.SubFolders.Add(subFolderName);
				}
				else
				{
					// A missing folder without CreateIfMissing gives null for the whole path.
					return null;
				}
			}
			
			//recursively call self
			return findFolder(FolderPath, returnValue, CreateIfMissing);	
		}

		/// <summary>
		/// Finds the sub folder, creating any folders of the path that are missing.
		/// </summary>
		/// <param name="FolderPath"></param>
		/// <param name="RootFolder"></param>
		/// <returns></returns>
		protected SPFolder createFolder(string FolderPath, SPFolder RootFolder)
		{
			return findFolder(FolderPath, RootFolder, true);
		}

		public SPFolder AddFolder(string FolderPath)
		{
			// The path is resolved from the web's root folder, and missing folders are created.
			return this.createFolder(FolderPath, this.SPWeb.RootFolder);
		}

		#endregion

		/// <summary>
		/// Waits until the current web is provisioned or 120 seconds is reached.
		/// (helper method when building adaptive event layers)
		/// </summary>
		public bool WaitForProvisioned()
		{
			bool returnValue = false;
			// 120000 ms is 120 seconds. If the site cannot be refreshed or the web cannot be
			// opened, web stays null and the method returns false.
			TimeSpan timeOut = new TimeSpan(0, 0, 0, 0, 120000);
			DateTime start = DateTime.Now;
			SPWeb web = null;
			try
			{
				this.Site.RefreshSPSite();
				web = this.Site.SPSite.AllWebs[ID];
			}
			catch{}
			while(web != null && web.Provisioned == false)
			{
				// Polls every 2 seconds. The web is reopened each time so Provisioned is read
				// fresh.
				System.Threading.Thread.Sleep(2000);
				web.Close();
				web = this.Site.SPSite.AllWebs[ID];
				// The timeout is checked after each sleep, so the total wait can pass 120 seconds
				// by up to one poll.
				if( (DateTime.Now - start) > timeOut )
					break;
			}
			if(web != null)
			{
				returnValue = web.Provisioned;
				web.Close();
			}
			return returnValue;
		}

		#region QueueAddEvent for Databases

		public void QueueAddEvent(ReplicationMap Map, List<Server> Servers, bool ForceAdd, string QueueSetName, EventSettings EventSettings, IClassification Classification)
		{
			if(Servers == null)
			{
				throw new ArgumentNullException("Servers");
			}
			// A root web of a path-based site collection is queued through the site. A root web of
			// a host-named site collection queues nothing.
			if(SPWeb.IsRootWeb == true)
			{
				if(!this.Site.SPSite.HostHeaderIsSiteName)
				{
					//if this is a root web of sites then we want it to go through the standard site Queue Add
					this.Site.QueueAddEvent(Map, Servers, ForceAdd, QueueSetName, EventSettings, Classification);
				}
			}
			else
			{
				string serverID = ServerCollection.ConvertServerListToString(Servers);
				ReplicationObjectsDAL rodal = new ReplicationObjectsDAL(Replicator, this.Site.ReplicatorDatabase);
				using(rodal)
				{
					// Reading ParentWeb is safe here because root webs were handled above.
					SPWeb parentWeb = this.ParentWeb.SPWeb;
					if(Map.IsRootMap == true)
					{
						//root map go to the root level of the target
						parentWeb = this.SPWeb;
					}
					// Event type 700 is the same code that lockWeb tests to choose the
					// site-collection parent.
					rodal.AddEvent(Map, serverID, parentWeb,  //SPWeb
						parentWeb.ID,  //ParentSiteCollectionID
						SPWeb.Title,   //ItemName
						SPWeb.ID.ToString(),  //ItemID
						700,  //EventType
						true, //Process Later
						ForceAdd,
						QueueSetName,EventSettings, Classification.InternalId);

				} 
			}
		}
		#endregion

		private string _webTemplateTitle = string.Empty;

		public string WebTemplateTitle
		{
			get
			{
				if(string.IsNullOrEmpty(_webTemplateTitle) && (this != null && SPWeb != null))
				{
					// Built once as "template#configuration", for example "STS" and 0 give
					// "STS#0".
					_webTemplateTitle = SPWeb.WebTemplate.ToString();
					_webTemplateTitle = _webTemplateTitle + "#" + SPWeb.Configuration;
				}
				return _webTemplateTitle;
			}
		}

		private bool _isSupportedTemplateSet = false;
		private bool _IsSupportedTemplate = true;

		public bool IsSupportedTemplate
		{
			get
			{
				if(!_isSupportedTemplateSet && (this != null && SPWeb != null))
				{
					// Computed once and cached. The match ignores case, so "accsrv#1" matches
					// "ACCSRV#1".
					foreach(string v in UNSUPPORTED_SITE_TEMPLATES)
					{
						if(WebTemplateTitle.ToUpper() == v.ToUpper())
						{
							_IsSupportedTemplate = false;
							break;
						}
					}

					_isSupportedTemplateSet = true;
				}

				return _IsSupportedTemplate;
			}
		}

		internal void LockLookAndFeelEvents(IEntityOperationHost OperationHost)
		{
			// Locks navigation and five look-and-feel settings for this web through the operation
			// host.
			SiteNavigationOperations.SiteNavigationLock(OperationHost, this.Entity as IWebEntity, true, false);
			ppSiteTitle.Lock(OperationHost, this, true, false);
			ppSiteTheme.Lock(OperationHost, this, true, false);
			ppSiteTreeView.Lock(OperationHost, this, true, false);
			ppSiteWelcomePage.Lock(OperationHost, this, true, false);
			ppSiteMasterPage.Lock(OperationHost, this, true, false);
		}

		internal string makeParentRelativeUrl(string ChildUrl)
		{
			if(ServerRelativeUrl != "/")
			{
				// Removes every occurrence of this web's path, trimmed of slashes. For "/sites/a"
				// and "/sites/a/b" the result is "//b". The root web ("/") leaves ChildUrl
				// unchanged.
				ChildUrl = ChildUrl.Replace(ServerRelativeUrl.Trim(new char[]{'/'}), string.Empty);
			}
			return ChildUrl;
		}

		internal void lockWeb(ReplicationPackageEvent Event, int EventType, Server Server, bool IgnoreEvent, bool ForceAdded)
		{
			Guid webID = Guid.Empty;
			int remappedEventType = Event.EventType;
			Guid parentSiteCollectionID = Guid.Empty;
			string parentName = string.Empty;
			// A non-negative EventType overrides the event's own type.
			if (EventType > -1)
			{
				remappedEventType = EventType;
			}
			// For type 700 the lock records the site collection ID and this web's title. Other
			// types record this web's ID and an empty name.
			if(remappedEventType == 700)
			{
				parentSiteCollectionID = this.Site.ID;
				parentName = SPWeb.Title;
			}
			else
			{
				parentSiteCollectionID = ID;
			}
			Guid replicationPackageID = Event.ReplicationPackage.LocalFamilyId;

			// Adaptive packages always record the lock as ignored, whatever IgnoreEvent was.
			if(Event.ReplicationPackage.Adaptive == true)
			{
				IgnoreEvent = true;
			}

			if(SPWeb != null)
			{
				string welcomePage = SPWeb.RootFolder.WelcomePage;
				// When the welcome page resolves to a list item, that item gets two locks, for the
				// values 0 and 1.
				SPListItem webPageItem = SPWeb.GetListItem(SPWeb.Url + "/" + welcomePage);

				if(webPageItem != null && webPageItem.ParentList != null)
				{
					ReplicatorListEntity listEntity = new ReplicatorListEntity();
					listEntity.SetSPList(this, webPageItem.ParentList);
					PublishServer.AddItemLock(Event, 0, Server, this.Site.ID, listEntity, webPageItem.Name, true, false);
					PublishServer.AddItemLock(Event, 1, Server, this.Site.ID, listEntity, webPageItem.Name, true, false);
				}

			}

			ReplicationPackagesDAL rpdal = new ReplicationPackagesDAL(this.Replicator, ReplicatorDatabase);
			using(rpdal)
			{
				rpdal.AddItemLock(replicationPackageID , Event.EventID, remappedEventType, this.ID, Server.ServerID, parentSiteCollectionID, parentName,
					IgnoreEvent, Event.OriginEventID, Event.OriginEventCaptureTime, Event.OriginWebApplicationName, Event.QueueSetName, false);
			}
		}

		#region Interface Implementation & Conversion Operators

		public static implicit operator ReplicatorWebEntity(Web Web)
		{
			// A null Web gives null.
			if (Web != null)
				return (ReplicatorWebEntity)Web.Entity;

			return null;
		}

		public IEntity Entity
		{
			get
			{
				// Created once. A root web is parented to the site's entity, and any other web to
				// its parent web's entity.
				if (_entity == null)
				{
					_entity = new ReplicatorWebEntity();
					if(SPWeb.IsRootWeb)
						_entity.SetSPWeb(this.Site.Entity, this);
					else
						_entity.SetSPWeb(this.ParentWeb.Entity, this);
				}
				return _entity;
			}
		}

		public IEntity ParentEntity
		{
			get
			{
				// Not cached, so it is worked out on every read.
				return SPWeb.IsRootWeb ? Site.Entity : ParentWeb.Entity;
			}
		}

		/// <summary>
		/// WebCollection sets this when it creates the Web: "siteID" for a root web,
		/// "siteID;parentWebID" otherwise.
		/// </summary>
		public string ParentRepositoryId { get; set; }

		private string _repositoryId;
		public string RepositoryId
		{
			get { return _repositoryId; }
		}

		private ReplicatorWebEntity _entity;
		#endregion
	}
}
