/*
 * Wraps one SharePoint site collection for the replicator. It keeps the SPSite it is built on,
 * plus helpers created on first use: the web collection, content database, replicator database and
 * entity. RefreshSPSite can swap out the SPSite by reopening it under a given user's token or
 * under the elevated identity, and it then clears the SharePoint objects cached in the child webs.
 * DetermineWeb resolves a web by ID or URL and maps it to a Web from AllWebs. Update and Delete
 * always throw. Dispose releases the webs, the site and every per-user SPSite opened through
 * GetUserSPSite.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using Brabefen;
using Brabefen.EntityOperations.SOM;
using Brabefen.Licensing;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Brabefen.Entities;
using Lorvevex.Common;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Data;
using Database = Lorvevex.Replicator.Utilities.Databases;

using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Utilities.Settings;
using Lorvevex.Replicator;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// The SPSite and the per-user sites it opens belong to this object and are released in
	/// Dispose.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("Url = {this.Url}")]
	public class Site : DatabaseBaseObject
	{
		#region private class variables
		private bool _disposed;
        private WebCollection _webs;
        [NonSerialized]
		private Brabefen.Replicator.Entities.ReplicatorUserEntity _currentUserContext = null;
		/// <summary>
		/// Replaced by RefreshSPSite and by the first read of Entity, so a reference a caller keeps
		/// from the SPSite property can end up pointing at an older object.
		/// </summary>
		private SPSite _spSite = null;
		private Database.ReplicatorDatabase _replicatorDatabase = null;
		private Database.ContentDatabase _contentDB = null;
		private ReplicatorSiteEntity _entity = null;
		/// <summary>
		/// Per-user SPSite cache keyed by SharePoint user ID. GetUserSPSite fills it, and Dispose
		/// disposes and clears it.
		/// </summary>
		private Dictionary<int, SPSite> _userSPSites = new Dictionary<int, SPSite>();
	    #endregion

		#region public constructor

		public Site(SiteCollection ParentCollection, SPSite SPSite, bool bNewDSRow)
			: base(ParentCollection, null, bNewDSRow)
		{
			_spSite = SPSite;
		}
		#endregion

		#region public properties

		/// <summary>
		/// Reads the publish server from the parent SiteCollection. The setter discards its value.
		/// </summary>
		public SPPublishServer PublishServer
		{
			get { return Sites.PublishServer; }
			internal set { }
		}

	    /// <summary>
	    /// Gets the LogicalContainerType of the entity.
	    /// </summary>
	    public LogicalContainerType Scope
	    {
		    get { return LogicalContainerType.SiteCollection; }
	    }

		#region disposal

		/// <summary>
		/// The body runs only on the first call. base.Dispose runs in the finally even if disposing
		/// a child throws, and managed members are released only when Disposing is true.
		/// </summary>
		protected override void Dispose(bool Disposing)
		{
			if (!_disposed)
			{
				try
				{
					if (Disposing)
					{
                        if (_webs != null)
						{
                            _webs.Dispose();
                            _webs = null;
						}

						if (_spSite != null)
						{
							_spSite.Dispose();
							_spSite = null;
						}

						if (_userSPSites != null)
						{
							foreach (SPSite spSite in _userSPSites.Values)
								spSite.Dispose();
							_userSPSites.Clear();
							_userSPSites = null;
						}
					}
				}
				finally
				{

					// Dispose of base class resources
					base.Dispose(Disposing);

				}
			}
			_disposed = true;
		}

		#endregion

		/// <summary>
		/// Builds the WebCollection on first use. An ApplicationException is rethrown as a
		/// ReplicatorException that keeps the same message and inner exception.
		/// </summary>
		public WebCollection AllWebs
		{
			get
			{
				try
				{
                    if (_webs == null)
                    {
                        _webs = new WebCollection(this.parentCollection.Replicator, this, null, this, false);
                    }
                    return _webs;
				}
				catch (ApplicationException ex)
				{
                    Exception iEx = null;
                    if (ex.InnerException != null)
                    {
                        iEx = ex.InnerException;
                    }
                    throw new Brabefen.Replicator.ReplicatorException(ex.Message, iEx);
				}
			}
		}

		public Guid VirtualServerID
		{
			get { return SPSite.WebApplication.Id; }
		}

		public Guid ID
		{
			get { return SPSite.ID; }
		}

		public Brabefen.Replicator.Entities.ReplicatorUserEntity CurrentUserContext
		{
			get { return _currentUserContext; }
		}
		
		public string Name
		{
			get { return RootWeb.SPWeb.Title; }
		}

		public string Url
		{
			get
			{
				return _spSite.Url;
			}

			// The setter always throws, so Url changes only when a different SPSite is assigned.
			internal set
			{
				throw new ArgumentException();
			}
		}

        public string ServerRelativeUrl
        {
            get
            {
                return this.SPSite.ServerRelativeUrl;
            }
        }

        /// <summary>
        /// Returns the URL that should be matched against the applicable Map Owner column(s) 
        /// when determining the applicable site(s) for a given identifier... i.e. the URL
        /// of the site itself or the server relative URL of the site if the host header
        /// is being used.
        /// </summary>
        public string MapOwnerUrl
        {
            get
            {
                if (this.SPSite.HostHeaderIsSiteName)
                {
                    return Url;
                }
                else
                {
                    return ServerRelativeUrl;
                }
            }
        }

        public string ServerUrl
        {
            get
            {
                StringBuilder sb = new StringBuilder(this.SPSite.Protocol, 512);
                sb.Append("//");
                sb.Append(this.SPSite.HostName);
                if ((this.SPSite.Protocol == "http:" &&
                    this.SPSite.Port != 80) || (this.SPSite.Protocol == "https:" && this.SPSite.Port != 443))
                {
                    sb.Append(":");
                    sb.Append(this.SPSite.Port);
                }
                return sb.ToString();
            }
        }

		public SiteCollection Sites
		{
			get { return (SiteCollection)parentCollection; }
        }

		/// <summary>
		/// A null Site converts to a null SPSite.
		/// </summary>
		public static implicit operator SPSite(Site Site)
		{
			if (Site != null)
				return Site.SPSite;

			return null;
		}

		public SPSite SPSite
		{
			get
			{
				return _spSite;
			}
		}
        
		/// <summary>
		/// Opens an SPSite under the user's token once per user ID and reuses it after that. The
		/// cached site is disposed together with this Site.
		/// </summary>
		internal SPSite GetUserSPSite(SPUser User)
		{
            SPSite userSPSite = null;
			if (_userSPSites.ContainsKey(User.ID)) 
				userSPSite = _userSPSites[User.ID];

            if (userSPSite == null)
            {
                userSPSite = new SPSite(ID, User.UserToken);
                _userSPSites[User.ID] = userSPSite;
            }

            return userSPSite;
		}

		/// <summary>
		/// Closes the current SPSite but leaves the field set.
		/// </summary>
		internal void clearSPSite()
		{
			if (_spSite != null)
			{
				_spSite.Close();
			}
		}

		#endregion

		#region public methods

		public override void Update(bool UpdateChildren)
		{
            throw new ReplicatorException(ResourceText.GetString("OPERATION_NOT_SUPPORTED"));
		}

		public override void Delete()
		{
            throw new ReplicatorException(ResourceText.GetString("OPERATION_NOT_SUPPORTED"));
		}

		public void RefreshSPSite()
		{
			RefreshSPSite(null);
		}

		/// <summary>
		/// Runs elevated. If the open site's current user differs from the one wanted, the site is
		/// closed and reopened. The wanted user is the system account when User is null, and
		/// otherwise is matched by login name against EntityName. Otherwise the site is still
		/// reopened the same way. In both branches the child webs then drop their cached SharePoint
		/// objects.
		/// </summary>
		public void RefreshSPSite(Brabefen.Replicator.Entities.ReplicatorUserEntity User)
		{
			// ID is read before the delegate because _spSite may be closed and set to null inside
			// it.
			Guid existingSiteId = ID;
			SPSecurity.RunWithElevatedPrivileges(delegate()
			{
				if (_spSite != null && _spSite.RootWeb != null && _spSite.SystemAccount != null
					&& (_spSite.RootWeb.CurrentUser == null 
                        || (User == null && _spSite.RootWeb.CurrentUser.ID != _spSite.SystemAccount.ID) 
                        || (User != null && _spSite.RootWeb.CurrentUser.LoginName != User.EntityName)))
				{
                    if (_spSite != null)
                    {
                        _spSite.Close();
                        _spSite = null;
                    }

					if (User != null)
					{
						// Failures in getting the SPUser or opening the site with its token are
						// ignored. _spSite then stays null, and the block below opens it under the
						// elevated identity.
						try
						{
							SPUser adminUser = User.GetSPUser();
							SPSecurity.RunWithElevatedPrivileges(delegate()
							{
								_spSite = new SPSite(existingSiteId, adminUser.UserToken);
							});
						}
						catch { }
					}
					if (_spSite == null)
					{
						SPSecurity.RunWithElevatedPrivileges(delegate()
						{
							_spSite = new SPSite(existingSiteId);
						});
					}
				}
				else
				{
					// Here the new site is opened before the old one is closed, so a failed open
					// leaves the existing site in place.
					if (User != null)
					{
						try
						{
							SPUser adminUser = User.GetSPUser();
							SPSecurity.RunWithElevatedPrivileges(delegate()
							{
								SPSite userSite = new SPSite(existingSiteId, adminUser.UserToken);
								if (_spSite != null)
								{
									_spSite.Close();
								}
								_spSite = userSite;
							});
						}
						catch { }
					}
					else
					{
						SPSecurity.RunWithElevatedPrivileges(delegate()
						{
							if (_spSite != null)
							{
								_spSite.Close();
							}
							_spSite = new SPSite(existingSiteId);

						});
					}

				}

				clearChildSharePointEntities();
			});
			// Set even when opening under the user failed and the site fell back to the elevated
			// identity.
			_currentUserContext = User;
		}

        private void clearChildSharePointEntities()
        {
            AllWebs.clearChildSharePointEntities();
        }

		public Web RootWeb
		{
			get
			{
				// Every call reads SPSite.RootWeb again and looks its ID up in AllWebs.
				Guid webID = SPSite.RootWeb.ID;
				return AllWebs.GetWebByID(webID);
			}
		}

		public bool ShareSiteExists
		{
			get
			{
				try
				{
					// Opens a fresh SPSite by ID and disposes it straight away. Any exception is
					// taken to mean the site no longer exists.
					SPSite test = new SPSite(this.SPSite.ID);
					test.Dispose();
				}
				catch
				{
					return false;
				}
				return true;
			}
		}

		internal Database.ReplicatorDatabase ReplicatorDatabase
		{
			get
			{

				// Created once, from the publish server's connection and this site's content
				// database.
				if (_replicatorDatabase == null)
				{
                    _replicatorDatabase = new Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabaseContent(this.PublishServer.Connection, this.ContentDatabase, Replicator.EnableConnectionPooling);
				}
				return _replicatorDatabase;
			}
		}

        internal List<IEntity> ChildContainers
        {
            get
            {
                List<IEntity> iEs = new List<IEntity>();
                // Only the root web is listed as a child container.
                iEs.Add(RootWeb.Entity);
                return iEs;
            }
        }

		internal Database.ContentDatabase ContentDatabase
		{
			get
			{
				if (_contentDB == null)
				{
					_contentDB = Replicator.SharePointConfigDatabase.GetContentDatabase(SPSite);
				}
				return _contentDB;
			}
		}

	    protected void InstallReplicator()
		{
			try
			{
				// Installs into this site's content database as the admin identity, and the
				// finally block reverts the impersonation even when the install fails.
				Replicator.Impersonator.ImpersonateAdmin();
				PublishServer.installToContentDatabase(true, true, false, ContentDatabase);
			}
			finally
			{
				Replicator.Impersonator.RevertToPreviousIdentity();
			}
		}

        /// <summary>
        /// Gets list report in site
        /// </summary>
        /// <param name="List">replicator list entity</param>
        /// <param name="ReplicationObjectID"></param>
        /// <param name="ListReport"></param>
        /// <param name="ListRelativeUrl">folder relative URL to add to report for list item url value</param>
        /// <param name="ReportOnlySpecifiedFolderFilter"></param>
        public void GetListReport(ReplicatorListEntity List, Guid ReplicationObjectID, ListReportDS ListReport, string ListRelativeUrl, bool ReportOnlySpecifiedFolderFilter)
        {
            ContentDatabase.GetReportItems(List, ReplicationObjectID, ListReport, ListRelativeUrl, ReportOnlySpecifiedFolderFilter);
        }

        public Web DetermineWeb(string DestinationURL, Guid WebID)
        {
            // determine the web
            bool bFound = false;

            Uri uResult = null;
            Uri.TryCreate(DestinationURL,UriKind.RelativeOrAbsolute, out uResult);
        
            string destinationURL = string.Empty;

            if (uResult != null && uResult.IsAbsoluteUri)
            {
                destinationURL = uResult.AbsolutePath;
            }
            else
            {
                destinationURL = DestinationURL;
            }

            SPWeb spWeb = null;
            SPSite elevatedSite = null;
            if (WebID != Guid.Empty)
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        // The web is opened from an elevated instance of its own, so the shared
                        // _spSite keeps its user. That instance is disposed before this method ends.
                        elevatedSite = new SPSite(SPSite.ID);
                        spWeb = elevatedSite.OpenWeb(WebID);
                    });
                    // If the web opened by ID does not exist, bFound stays false. Because spWeb is
                    // set, the URL lookup below is skipped and the method throws.
                    bFound = spWeb.Exists;
                }
                catch (System.IO.FileNotFoundException)
                {
                    if (elevatedSite != null)
                    {
                        elevatedSite.Dispose();
                    }
                    throw new ReplicatorException(ResourceText.GetString("CANT_FIND_WEB_SITE", WebID));
                }
            }

            if (spWeb == null)
            {
                //this bit is necessary because SPSite.OpenWeb is expecting URLs in the form
                //"subsite", "subsite/subsubsite" etc i.e. relative URLs without a leading slash

                if (destinationURL.StartsWith(SPSite.ServerRelativeUrl + "/", StringComparison.InvariantCultureIgnoreCase))
                {
                    destinationURL = destinationURL.Substring(SPSite.ServerRelativeUrl.Length);
                }
                if (destinationURL.StartsWith("/"))
                {
                    destinationURL = destinationURL.Substring(1);
                }


                // A DirectoryNotFoundException from OpenWeb is absorbed and leaves spWeb null, so
                // the not-found error below is thrown.
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        if (String.IsNullOrEmpty(destinationURL))
                        {
                            spWeb = SPSite.RootWeb;
                        }
                        else
                        {
                            spWeb = SPSite.OpenWeb(HttpUtility.UrlDecode(destinationURL));
                        }
                    });
                    bFound = spWeb.Exists;
                }
                catch (DirectoryNotFoundException)
                {
                }
            }
            if (spWeb == null || !bFound)
            {
                if (elevatedSite != null)
                {
                    elevatedSite.Dispose();
                }
                throw new ReplicatorException(ResourceText.GetString("CANT_FIND_WEB_SITE", DestinationURL));
            }
            Web web;
            try
            {
                // Any failure to find the web in AllWebs is rethrown as UNABLE_TO_FIND_WEB. The
                // returned Web comes from AllWebs, not from spWeb.
                web = AllWebs.GetWebByID(spWeb.ID);
            }
            catch
            {
                throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_WEB", destinationURL));
            }
            finally
            {
                // The opened web and the method's own elevated site are released whatever the
                // outcome of the lookup.
                if (spWeb != null)
                {
                    spWeb.Close();
                }
                if (elevatedSite != null)
                {
                    elevatedSite.Dispose();
                }
            }
        
            return web;
	    }

		/// <summary>
		/// Records an item lock for this site. EventType replaces the event's own type when it is
		/// zero or more. Type 800 stores the root web title with an empty site ID, 802 is stored as
		/// -1 with an empty site ID, and any other type stores this site's ID.
		/// </summary>
		internal void lockSite(ReplicationPackageEvent Event, int EventType, Server Server, bool IgnoreEvent, bool ForceAdded)
		{
			Guid objectId = Guid.Empty;
			int eventType = Event.EventType;
			Guid siteId = Guid.Empty;
			string webUrl = string.Empty;

			if (EventType > -1)
				eventType = EventType;

			switch (eventType)
			{
				case 800:
                    webUrl = RootWeb.SPWeb.Title;
					break;

				case 802:
					eventType = -1;
					break;

				default:
					siteId = ID;
					break;
			}

            Guid localFamilyId = Event.ReplicationPackage.LocalFamilyId;
            
            // Locks for adaptive packages are always stored as ignored, whatever the caller
            // passed.
            if (Event.ReplicationPackage.Adaptive)
            {
                IgnoreEvent = true;
            }  
         
            ReplicationPackagesDAL package = new ReplicationPackagesDAL(Replicator,ReplicatorDatabase);
			using (package)
			{
                package.AddItemLock(Guid.Empty, localFamilyId, Event.EventID, eventType, ID, objectId, Guid.Empty, Guid.Empty, Server.ServerID, siteId, webUrl, IgnoreEvent, Event.OriginEventID, Event.OriginEventCaptureTime, Event.OriginWebApplicationName, Event.QueueSetName, Event.ForceAdd);
			}

		}

		internal void addContentWebFeature()
		{
           
            try
            {
				// The feature is added, under elevation, only when the site does not already have
				// it. Any error is ignored.
				SPFeature feature = this.SPSite.Features[FeatureIds.ContentWebAppAdminLinks];

                if (feature == null)
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        SPSite.Features.Add(FeatureIds.ContentWebAppAdminLinks, true);
                    });
                }
            }
            catch
            {
            }
        }

		internal void removeContentWebFeature()
		{
            try
            {
				// Removes the feature with force set. Any error is ignored.
				SPSite.Features.Remove(FeatureIds.ContentWebAppAdminLinks, true);

			}
			catch 
            {
            }
        }

        public void QueueAddEvent(Lorvevex.Replicator.ReplicationMaps.ReplicationMap Map, List<Server> Servers, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Brabefen.Replicator.Interfaces.IClassification Classification)
        {
            // Queues event type 800 through the publish server with this site's URL and entity.
            // Classification must not be null, because its InternalId is read.
            PublishServer.AddEvent(null, Map, Servers, EventGroupIds.WebApplicationEvents,
                800, Url, Entity as ReplicatorSiteEntity, ForceAdd, QueueSetName, EventSettings, Classification.InternalId, null);
        }

	    
        public static implicit operator ReplicatorSiteEntity(Site Site)
		{
			if (Site != null)
				return (ReplicatorSiteEntity)Site.Entity;

			return null;
		}

        public IEntity Entity
		{
          
			get
			{
				

				// On the first read, _spSite is reopened elevated under the same ID before the
				// entity is bound to it, which replaces the SPSite object held so far.
				if (_entity == null)
				{
                    _entity = new ReplicatorSiteEntity();
					SPSecurity.RunWithElevatedPrivileges(delegate()
					{
						_spSite = new SPSite( SPSite.ID );
						
					});
					_entity.SetSPSite(this.PublishServer.Entity, SPSite);
				}

				return _entity;
			}
		}

		#endregion
	}
}
