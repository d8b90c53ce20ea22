using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Microsoft.SharePoint;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Settings;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// Summary description for WebCollection.
	/// </summary>
	public class WebCollection : BaseCollection
	{
		#region Constructors

		internal WebCollection(Replicator Replicator, Site Site, Web ParentWeb, BaseObject ParentObject, bool Detached) : base(Replicator, ParentObject)
		{
			_site = Site;
			_parentWeb = ParentWeb;
			// Detached is stored as the refreshed flag, so a detached collection is not loaded on
			// enumeration.
			_refreshed = Detached;
		}

		#endregion

		protected Dictionary<Guid, Web> collection
		{
			get
			{
				return (Dictionary<Guid, Web>)collectionContainer;
			}
		}

		protected override ICollection createCollectionContainer()
		{
			return new Dictionary<Guid,Web>();
		}

		public Web this[Guid WebID]
		{
			get
			{
				return GetWebByID(WebID);
			}
		}

		internal override void saveState()
		{
			base.saveState();
		}

		internal override void loadArray()
		{
			SPWebCollection childWebs = null;
			bool findSubSites = false;
			// An exact Site parent enumerates every web in the site collection. A Web parent
			// enumerates only its direct children.
			if(_ParentObject.GetType() == typeof(Site))
			{
				Site parentSite = (Site)_ParentObject;
				childWebs = parentSite.SPSite.AllWebs;
			}
			else
			{
				Web parentWeb = (Web)_ParentObject;
				childWebs = parentWeb.SPWeb.Webs;
			}
			findSubSites = false;
			try
			{
				// A failing Count is treated as having no children.
				if(childWebs.Count > 0)
				{
					findSubSites = true;
				}
			}
			catch{}

			if (findSubSites)
			{
				foreach (SPWeb childSPWeb in childWebs)
				{
					// Webs loaded here own their SPWeb and dispose it.
					Web objectWeb = new Web(this.Site, this.ParentWeb, childSPWeb, this, true, false);
					if(objectWeb.SPWeb.IsRootWeb)
					{
						objectWeb.Entity.ParentEntity = this.Site.Entity;
						// A root web's parent id is the site ID alone. Other webs use
						// "siteId;parentWebId", which matches the parent's RepositoryId.
						objectWeb.ParentRepositoryId = string.Format("{0}", this.Site.ID);
					}
					else
					{
						objectWeb.ParentRepositoryId = string.Format("{0};{1}", this.Site.ID, objectWeb.SPWeb.ParentWeb.ID);
					}
					this.addObject(objectWeb);
				}
			}
		}

		internal override void addObject(BaseObject Object)
		{
			Web tempWeb = (Web)Object;
			// Keyed by web ID. A duplicate is dropped and the existing entry is kept.
			if(!collection.ContainsKey(tempWeb.SPWeb.ID))
			{
				collection.Add(tempWeb.SPWeb.ID, tempWeb);
				if(tempWeb.Webs == null)
				{
					tempWeb.Webs = this;
				}
			}
		}

		/// <summary>
		/// Gets the number of <see cref="Web"/> objects in the collection.
		/// </summary>
		public override int Count
		{
			get
			{
				// Every read of Count reloads the collection first.
				Refresh();
				return collection.Count;
			}
		}

		private Site _site;
		public Site Site
		{
			get
			{
				return _site;
			}
			internal set
			{
				_site = value;
			}
		}

		public PublishServer PublishServer
		{
			get { 
				return (this.Site.Sites.PublishServer); 
				}
		}

		private Web _parentWeb = null;
		public Web ParentWeb
		{
			get
			{
				return _parentWeb;
			}
		}

		public Web Add(Guid WebID)
		{
			SPWeb webTemp = null;
			try
			{
				// The web is opened first under elevated privileges. A FileNotFoundException here
				// falls through to a second attempt with the site's own SPSite.
				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					// The site stays open because the returned web depends on it.
					webTemp = new SPSite(this.Site.ID).OpenWeb(WebID);
				});
				webTemp.Lists.IncludeRootFolder = true;
			}
			catch(System.IO.FileNotFoundException)
			{
			}

			if(webTemp == null)
			{
				this.Site.RefreshSPSite();
				try
				{
					webTemp = this.Site.SPSite.OpenWeb(WebID);
					webTemp.Lists.IncludeRootFolder = true;
				}
				catch(System.IO.FileNotFoundException ex)
				{
					//the web has been deleted
					throw new KeyNotFoundException(ex.Message);
				}
			}
			Web newWeb = new Web(this.Site, this._parentWeb, webTemp, this, true, false); 
			if(newWeb.SPWeb.IsRootWeb)
			{
				newWeb.ParentRepositoryId = string.Format("{0}", this.Site.ID);
			}
			else
			{
				newWeb.ParentRepositoryId = string.Format("{0};{1}", this.Site.ID, newWeb.SPWeb.ParentWeb.ID);
			}
			addObject(newWeb);
			return newWeb;
		}
		
		public Web Add(SPWeb spWeb, bool Dispose)
		{
			Web web = new Web(this.Site, this._parentWeb, spWeb, this, Dispose, false);
			addObject(web);
			return web;
		}

		public Web GetWebRelativeUrl(string WebUrl)
		{
			SPWeb tempWeb = null;
			Guid ID = Guid.Empty;
			// An empty url resolves to the parent web itself.
			if(string.IsNullOrEmpty(WebUrl)) { return this.ParentWeb; }
			try
			{
				tempWeb = this.ParentWeb.SPWeb.Webs[WebUrl];
				ID = tempWeb.ID;
			}
			catch{}
			// Only the ID is kept. The temporary SPWeb is disposed before the cached Web is
			// returned.
			if(tempWeb != null){ tempWeb.Dispose(); }
			if(ID == Guid.Empty)
			{
				throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_WEB", WebUrl));
			}
			return GetWebByID(ID);
		}

		/// <param name="WebURL">
		/// This string can be either a full url (e.g. http://site/web)
		/// or a server relative url (e.g. /web)
		/// </param>
		public Web GetWebByURL(string WebURL)
		{
			SPWeb tempWeb = null;
			Guid ID = Guid.Empty;
				
			//Check if it is a full URL
			if(!(WebURL.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                || WebURL.StartsWith("/")))
			{
				WebURL = "/" + WebURL;
			}
			try
			{
				UriBuilder uriBuilder = new UriBuilder(WebURL);

				using(SPSite siteTemp = new SPSite(WebURL))
				{
                    tempWeb = siteTemp.OpenWeb();
					ID = tempWeb.ID;
				}
			}
			catch{}

			//try and get web relative to the web application root
			if(tempWeb == null)
			{
				try
				{
					tempWeb = this.Site.SPSite.OpenWeb(WebURL);
					ID = tempWeb.ID;
				}
				catch{}
			}

			if(tempWeb != null){ tempWeb.Dispose(); }
			if(ID == Guid.Empty)
			{
				throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_WEB", WebURL));
			}
			return GetWebByID(ID);
		}
		/// <summary>
		/// Gets <see cref="Web"/> object by passed ID parameter.
		/// </summary>
		/// <param name="WebID">ID of the web to get.</param>
		/// <returns>The <see cref="Web"/> object, if the ID exists, otherwise null.</returns>
		public Web GetWebByID(Guid WebID)
		{
			// An empty ID is rejected. A web that is not yet cached is opened and added, and a
			// deleted one throws KeyNotFoundException from Add.
			if(WebID == Guid.Empty)
			{
				throw new ReplicatorException(ResourceText.GetString("INVALID_WEB_ID"));
			}
			Web web = null;
			try
			{
				web = collection[WebID];
			}
			catch(KeyNotFoundException)
			{
			}
			if(web != null)
			{
				return web;
			}
			return Add(WebID);
		}

		/// <summary>
		/// Gets the array enumerator.
		/// </summary>
		/// <returns>The enumerator.</returns>
		public override IEnumerator GetEnumerator()
		{
            // Loads the collection only on the first enumeration, and never for a detached
            // collection.
            if (!_refreshed) { Refresh(); }
			return collection.Values.GetEnumerator();
		}

		/// <summary>
		/// Calling this method on a web collection is not supported
		/// and will always throw an exception.
		/// </summary>
		public override void Clear()
		{
			throw new NotSupportedException();
		}

		internal void clearChildSharePointEntities()
		{
			foreach(Web web in collection.Values)
			{
				web.clearChildSharePointEntities();
			}
		}
	}
}
