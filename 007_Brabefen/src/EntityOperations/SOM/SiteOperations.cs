/*
 * Maps SharePoint site collections between a replication source and destination: it finds a
 * matching destination site collection, fills an entity from a live SPSite, and creates, updates,
 * deletes, locks and cascades site collections. The connection's publish server, web application
 * and managed-path check are reached through reflection on types loaded by assembly name.
 * CreateEntity serialises creation with a named mutex, checks the managed path and picks a web
 * template with determineWebTemplate. It then provisions through addSite or createPersonalSite and
 * writes the new site's locks through lockEntity. UpdateEntity calls setOwners before syncing
 * administrators, because the owner and secondary contact that setOwners assigns are the accounts
 * the sync keeps. Work on root webs and users is handed to WebOperations and UserOperations built
 * on the same operation host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Reflection;
using System.Text;
using System.Threading;
using System.DirectoryServices;

using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Utility = Lorvevex.Replicator.Utilities;

using Brabefen.Entities;
using Brabefen.Connections;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities;

using Brabefen.EntityOperations.SOM.Utilities;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Brabefen.EntityOperations.SOM
{
    /// <summary>
    /// Defines how sites are added to a destination
    /// </summary>
    /// <seealso cref="Brabefen.EntityOperations.OperationBase" />
	public class SiteOperations : OperationBase
	{

        /// <summary>
        /// When set through Connection, FindEntity and FillEntity use this connection instead of
        /// OperationHost.Connection. Creation, update, personal-site and managed-path code always
        /// read the host's connection. The field is excluded from serialisation.
        /// </summary>
        [NonSerialized]
        private IConnection _connection = null;

        /// <summary>
        /// Holds the custom mutex
        /// </summary>
        [NonSerialized]
        private Mutex _siteCollectionCreationMutex = null;

		/// <summary>
		/// Initializes a new instance of the <see cref="SiteOperations"/> class.
		/// </summary>
		public SiteOperations()
		{
		}

		/// <summary>
		/// Write-only; the only reads of the stored value are the null checks in FindEntity and
		/// FillEntity.
		/// </summary>
		public IConnection Connection
		{
			set
			{
				_connection = value;
			}
		}

        /// <summary>
        /// Lazily opens or creates a named mutex on first access, so every instance that opens the
        /// same name shares one lock. If construction throws, the field stays null, the next access
        /// tries again, and CreateEntity proceeds without serialising.
        /// </summary>
        internal Mutex SiteCollectionCreationMutex
        {
            get
            {
                if(_siteCollectionCreationMutex == null)
                {
                    try
                    {
                        // initiallyOwned is false, so this call does not take ownership;
                        // CreateEntity acquires the mutex with WaitOne.
                        _siteCollectionCreationMutex = new Mutex(false, "LorvevexReplicator_siteCollectionCreationMutex");
                    }
                    catch{} // if the mutex existed or unable to create it, drop in and execute normal code...
                }
                // Returns null when creating the mutex failed.
                return _siteCollectionCreationMutex;
            }
        }

        #region OperationBase Overrides

            /// <summary>
            /// Searches for a SPSite in the current connection
            /// </summary>
            /// <param name="ParentEntity">What site context to search in</param>
            /// <param name="OldEntity">The site to search for</param>
            /// <param name="NewEntity">Not used</param>
            /// <returns>The equivalent IEntity, or optionally null if there isn't one</returns>
		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
            // OldEntity must be a site entity; the cast throws otherwise.
            ISiteEntity site = (ISiteEntity)OldEntity;
            ReplicatorSiteEntity ReturnValue = null;

            // A parent that is itself a site is taken as the match and returned before any lookup,
            // so no lock point is set on this path.
            if (ParentEntity is ISiteEntity)
                return ParentEntity;

            // Prefers the injected connection and falls back to the host's connection.
            IConnection connection = (_connection != null) ? _connection : this.OperationHost.Connection;

            // PublishServer
            Type ServerManagerType = Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.SOM.Connection");
            // Types and values fetched by reflection are null-checked, and a null at any of those
            // checks leaves ReturnValue null.
            if (ServerManagerType != null)
            {
                // GetValue is called on the concrete connection type's property, so a connection
                // of an unrelated type makes reflection throw TargetException.
                object objServerManager = ServerManagerType.GetProperty("PublishServer").GetValue(connection, null);
                if (objServerManager != null)
                {
                    Type PublishServerType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.SPPublishServer");
                    if (PublishServerType != null)
                    {
                        // The URL lookup runs only when the source site has a URL; the
                        // repository-ID lookup below is tried either way when nothing was found.
                        if (site.Url != null)
                        {
                            // The destination's site collection container; the same property is
                            // read again for the ID lookup below.
                            object objDestPublishSvrSitesCollection = PublishServerType.GetProperty("Sites").GetValue(objServerManager, null);
                            if (objDestPublishSvrSitesCollection != null)
                            {
                                Type SiteCollectionsType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.SiteCollection");
                                if (SiteCollectionsType != null)
                                {
                                    // GetMethod needs an overload taking exactly (string, bool);
                                    // if none exists it returns null and the URL lookup is
                                    // skipped.
                                    try
                                    {
                                        //First try and get the site by URL
                                        MethodInfo SiteCollections_GetSiteEntityByURL = SiteCollectionsType.GetMethod("GetSiteEntityByURL", new Type[] { typeof(string), typeof(bool) });
                                        if (SiteCollections_GetSiteEntityByURL != null)
                                        {
                                            try
                                            {
                                                // Passes the source URL and its UrlTargetsSite flag;
                                                // the result must be a ReplicatorSiteEntity or the
                                                // cast throws inside the try.
                                                ReturnValue = (ReplicatorSiteEntity)SiteCollections_GetSiteEntityByURL.Invoke(objDestPublishSvrSitesCollection,
                                                                                                                                  new object[] { site.Url, site.UrlTargetsSite });
                                            }
                                            catch (TargetInvocationException ex)
                                            {
                                                // Invoke wraps errors from the called method in
                                                // TargetInvocationException. The inner message is
                                                // rethrown as a ReplicatorException, which the outer
                                                // catch discards, so a failed URL lookup just moves
                                                // on to the ID lookup.
                                                if (ex.InnerException != null)
                                                    throw new ReplicatorException(ex.InnerException.Message);
                                                else
                                                    throw new ReplicatorException(ex.Message);
                                            }
                                        }
                                    }
                                    catch (ReplicatorException rEx)
                                    {
                                        //Swallow exceptions from trying to locate the site.  Sometimes the SiteCollection gets unhappy and this prevents us from finding the site
                                        // later on in the code.
                                    }
                                }
                            }
                        }
                            //Don't even try to find the site if we have a site, but it's the spwebapplication
                        if(ReturnValue == null && !String.IsNullOrEmpty(site.RepositoryId))
                        {
                            // The leading GUID of RepositoryId; Guid.Empty when it does not parse,
                            // which skips the ID lookup entirely.
                            Guid siteId = getSiteId(site.RepositoryId);
                            if (siteId != Guid.Empty)
                            {
                                try
                                {
                                    object objDestPublishSvrSitesCollection = PublishServerType.GetProperty("Sites").GetValue(objServerManager, null);

                                    if (objDestPublishSvrSitesCollection != null)
                                    {
                                        Type SiteCollectionsType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.SiteCollection");
                                        if (SiteCollectionsType != null)
                                        {
                                            MethodInfo SiteCollections_GetSPSiteByID = SiteCollectionsType.GetMethod("GetSPSiteByID", new Type[] { typeof(Guid) });
                                            if (SiteCollections_GetSPSiteByID != null)
                                            {
                                                try
                                                {
                                                    // Fills the still-null ReturnValue with the site
                                                    // found by its GUID.
                                                    ReturnValue = (ReplicatorSiteEntity)SiteCollections_GetSPSiteByID.Invoke(objDestPublishSvrSitesCollection, new object[] { siteId });
                                                }
                                                catch (TargetInvocationException ex)
                                                {
                                                    // The inner exception is rethrown as is. A
                                                    // KeyNotFoundException escapes FindEntity through
                                                    // the catch below, a ReplicatorException is
                                                    // discarded, and other types propagate. Without an
                                                    // inner exception the failure is dropped and
                                                    // ReturnValue stays null.
                                                    if (ex.InnerException != null)
                                                        throw ex.InnerException;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (System.Collections.Generic.KeyNotFoundException)
                                {
                                    throw;
                                }
                                catch (ReplicatorException rEx)
                                {
                                    //Swallow exceptions from trying to locate the site.  Sometimes the SiteCollection gets unhappy and this prevents us from finding the site
                                    // later on in the code.
                                }
                            }
                        }
                    }
                }
            }

            // A found site becomes the host's lock point; when nothing matched, no lock point is
            // set and null is returned.
            if (ReturnValue != null && this.OperationHost != null)
                this.OperationHost.SetLockPoint(ReturnValue);

            return ReturnValue;
		}

            /// <summary>
            /// Pulls a GUID out of the repository ID
            /// </summary>
            /// <param name="RepositoryId">A string that likely begins with a GUID</param>
            /// <returns>The GUID that the repository ID begins with, or Guid.Empty</returns>
        private Guid getSiteId(string RepositoryId)
        {
            // Guid.Empty is what callers get for any repository ID that does not start with a
            // GUID.
            Guid retVal = Guid.Empty;
            // Split always returns at least one element, so parts[0] is the text before the first
            // ';', or the whole string when there is none; for "X;Y" it is "X".
            string[] parts = RepositoryId.Split(new char[] { ';' });

            if (parts.Length != 0)
            {
                try
                {
                    // new Guid throws FormatException for text that is not a GUID, and the empty
                    // catch turns that into Guid.Empty.
                    retVal = new Guid(parts[0]);
                }
                catch { }
            }
            return retVal;
        }

            /// <summary>
            /// Loads information from an SPSite into an entity
            /// </summary>
            /// <param name="Entity">The SiteEntity to load data into</param>
            /// <param name="FillLevel">The fill level</param>
            /// <param name="EntityCustomFillLevelFlag">The content fill level</param>
            /// <param name="AdditionalData">Unused</param>
		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			// The requested levels are recorded before any loading, even when no SPSite is found
			// and nothing else gets filled.
			Entity.FillLevel = FillLevel;
			Entity.ContentFillLevel = EntityCustomFillLevelFlag;

			// Only ReplicatorSiteEntity instances can be filled; the cast throws for other entity
			// types.
			ReplicatorSiteEntity site = (ReplicatorSiteEntity)Entity;

			// With no live SPSite attached, the site is located by EntityId on the publish server,
			// using the same reflection chain as FindEntity.
			if (site.GetSPSite() == null)
			{
                IConnection connection = (_connection != null) ? _connection : this.OperationHost.Connection;

                // PublishServer
                Type ServerManagerType = Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.SOM.Connection");
                if (ServerManagerType != null)
                {
                    object objServerManager = ServerManagerType.GetProperty("PublishServer").GetValue(connection, null);
                    if (objServerManager != null)
                    {
                        Type PublishServerType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.SPPublishServer");
                        if (PublishServerType != null)
                        {
                            object objDestPublishSvrSitesCollection = PublishServerType.GetProperty("Sites").GetValue(objServerManager, null);
                            if (objDestPublishSvrSitesCollection != null)
                            {
                                //Call Into SiteCollection
                                Type SiteCollectionsType = Assembly.Load("Lorvevex.Replicator").GetType("Lorvevex.Replicator.SiteCollection");
                                if (SiteCollectionsType != null)
                                {
                                        //Try and get by ID (if possible)
                                    MethodInfo SiteCollections_GetSPSiteByID = SiteCollectionsType.GetMethod("GetSPSiteByID", new Type[] { typeof(Guid) });
                                    if (SiteCollections_GetSPSiteByID != null)
                                    {
                                            ReplicatorSiteEntity rSite = null;
                                            // An empty EntityId skips the lookup, and the entity
                                            // then keeps only its fill levels.
                                            if (site.EntityId != Guid.Empty)
                                            {
                                                try
                                                {
                                                    rSite = (ReplicatorSiteEntity)SiteCollections_GetSPSiteByID.Invoke(objDestPublishSvrSitesCollection, new object[] {site.EntityId});
                                                }
                                                catch (TargetInvocationException ex)
                                                {
                                                    if (ex.InnerException != null)
                                                    {
                                                        // A missing ID is turned into a ReplicatorException
                                                        // built with a second argument of false. Other inner
                                                        // exceptions propagate unchanged, and an invocation
                                                        // failure without an inner exception is dropped.
                                                        if (ex.InnerException is System.Collections.Generic.KeyNotFoundException)
                                                            throw new ReplicatorException(ex.InnerException.Message, false);
                                                        else
                                                            throw ex.InnerException;
                                                    }
                                                }
                                            }
                                            // Attaches the found SPSite and its parent to the
                                            // entity being filled, so the checks below see it.
                                            if (rSite != null)
                                                site.SetSPSite(rSite.ParentEntity, rSite.GetSPSite());
                                    }
                                }
                            }
                        }
                    }
                }
			}

			// Everything below needs an attached SPSite; without one the method ends here.
			if (site.GetSPSite() != null)
			{
				// An existing Url is kept; only an empty one is filled from the server-relative
				// URL, for example "/sites/team".
				if (string.IsNullOrEmpty(site.Url))
					site.Url = site.GetSPSite().ServerRelativeUrl;
				site.HostHeaderUrl = site.GetSPSite().HostHeaderIsSiteName;

                // Owners, UI version setting, administrators and features are loaded only when the
                // fill level asks for contents.
                if (TestFillContents(FillLevel))
                {
                    // Each user is wrapped in an entity tied to this site and fully filled through
                    // UserOperations, so owners carry the same data as other replicated users.
                    UserOperations userOperations = new UserOperations(this.OperationHost);
                    ReplicatorUserEntity user = new ReplicatorUserEntity();
                    user.SetSPUser(site, site.GetSPSite().Owner);
                    userOperations.FillEntity(user, EntityFillLevel.Contents, ContentEntityFillLevel.Full, null);
                    site.Owner = user;

                    // The secondary contact is optional; SecondaryOwner stays unset when the site
                    // has none.
                    if (site.GetSPSite().SecondaryContact != null)
                    {
                        ReplicatorUserEntity secondaryUser = new ReplicatorUserEntity();
                        secondaryUser.SetSPUser(site, site.GetSPSite().SecondaryContact);
                        userOperations.FillEntity(secondaryUser, EntityFillLevel.Contents, ContentEntityFillLevel.Full, null);
                        site.SecondaryOwner = secondaryUser;
                    }

                    // UIVersionConfigurationEnabled is read by property name through
                    // WSSVersionHelper and is skipped on the WSS30 version.
                    if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
                        site.UIVersionConfigurationEnabled = WSSVersionHelper.GetPropertyValue<bool>(site.GetSPSite(), "UIVersionConfigurationEnabled");

                    // Administrators are read from the root web unless the
                    // IgnorePermissionPackaging setting is true; an empty list leaves
                    // Administrators unset instead of storing an empty array.
                    if (!OperationHost.GetConfiguration<bool>("Replicator.Settings.ReplicationEvents.IgnorePermissionPackaging"))
                    {
                        List<ReplicatorUserEntity> admins = new List<ReplicatorUserEntity>();
                        foreach (SPUser admin in site.GetSPSite().RootWeb.SiteAdministrators)
                        {
                            ReplicatorUserEntity adminUser = new ReplicatorUserEntity();
                            adminUser.SetSPUser(site, admin);
                            userOperations.FillEntity(adminUser, EntityFillLevel.Contents, ContentEntityFillLevel.Full, null);
                            admins.Add(adminUser);
                        }
                        if (admins.Count > 0)
                            site.Administrators = admins.ToArray();
                    }

                    // Unless the site add event's ExcludeFeatures setting is on, the definition
                    // IDs of activated, non-hidden features are recorded; features with no
                    // definition are skipped, and none found leaves Features unset.
                    if (!OperationHost.TestSetting(false, "Lorvevex.Replicator.EventHandlers.SiteAddEvent", Constants.SiteEventSettings.ExcludeFeatures.ToString()))
                    {
                        List<Guid> features = new List<Guid>();
                        foreach (SPFeature feature in site.GetSPSite().Features)
                        {
                            if (feature.Definition != null && !feature.Definition.Hidden)
                                features.Add(feature.DefinitionId);
                        }
                        if (features.Count > 0)
                            site.Features = features.ToArray();
                    }
                }

				// Portal data and the root web are gathered only when the site has a root web.
				if (site.GetSPSite().RootWeb != null)
				{
					site.PortalName = site.GetSPSite().PortalName;
					site.PortalUrl = site.GetSPSite().PortalUrl;

					// The portal URL is also kept as a URL entity parented to a root web wrapper,
					// which UpdateEntity later re-parents to the destination root web before
					// calling UpdateUrl.
					SPUrlEntity portalUrlField = new SPUrlEntity();

					ReplicatorWebEntity portalWeb = new ReplicatorWebEntity();
					portalWeb.SetSPWeb(site, site.GetSPSite().RootWeb);
	
					portalUrlField.ParentEntity = portalWeb;
					portalUrlField.SetUrl(site.GetSPSite().PortalUrl);

					site.PortalUrlField = portalUrlField;

					// A new web entity carrying only the root web ID and this site as parent is
					// filled by WebOperations at the same fill level, always with
					// ContentEntityFillLevel.Full whatever custom level was passed here.
					site.RootWeb = new ReplicatorWebEntity();
					site.RootWeb.EntityId = site.GetSPSite().RootWeb.ID;
					site.RootWeb.ParentEntity = site;
                    new WebOperations(this.OperationHost).FillEntity(site.RootWeb, FillLevel, ContentEntityFillLevel.Full, string.Empty);

					// The display name is "Title - Url", for example "Team Site - /sites/team".
					site.EntityName = string.Format("{0} - {1}", site.GetSPSite().RootWeb.Title, site.Url);
				}

				// The root web becomes the single child container when TestFill passes for the
				// Contents or ChildContainers mask.
				if (TestFill((EntityFillLevel.Contents | EntityFillLevel.ChildContainers), FillLevel))
				{
					site.ChildContainers = new IEntity[] {site.RootWeb};
				}
			}
		}

            /// <summary>
            /// Defines how conflicts are checked for
            /// </summary>
            /// <returns>Always returns false</returns>
		public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
		{
			// No site-level conflict detection is done, so callers always proceed.
			return false;
		}

            /// <summary>
            /// Defines how a subset of entries for a given event are locked
            /// </summary>
            /// <param name="EventId">The ID of the event lock (See EventIds.SiteEvents)</param>
            /// <param name="ParentEntity">Not used</param>
            /// <param name="OldEntity">The source site</param>
            /// <param name="NewEntity">The updated source site</param>
            /// <param name="TargetEntity">The destination site</param>
            /// <param name="IgnoreEvent">Whether locks should be removed for this entity type after this event</param>
            /// <param name="ForceAdded">Whether the item was force added after sync</param>        
        public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
        {
            // An event ID of 800 becomes 801 whenever a target site is given; other IDs pass
            // through unchanged.
            if (EventId == 800 && TargetEntity != null)
                EventId = 801;

			// IgnoreEvent is passed as true here whatever the caller supplied.
			lockEntity(EventId, OldEntity, NewEntity, TargetEntity, true, ForceAdded);
		}

            /// <summary>
            /// Defines how a subset of entries for a given event are locked, happens once after all the entities have been locked
            /// </summary>
            /// <param name="EventId">The ID of the event lock (See EventIds.SiteEvents)</param>
            /// <param name="OldEntity">The source site</param>
            /// <param name="NewEntity">The updated source site</param>
            /// <param name="TargetEntity">The destination site</param>
            /// <param name="IgnoreEvent">Whether locks should be removed for this entity type after this event</param>
            /// <param name="ForceAdded">Whether the item was force added after sync</param>
		protected void lockEntity(int EventId, IEntity OldEntity, IEntity NewEntity,IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{
			// The casts accept null; any non-null argument must be a ReplicatorSiteEntity.
			ReplicatorSiteEntity oldSite = (ReplicatorSiteEntity)OldEntity;
			ReplicatorSiteEntity newSite = (ReplicatorSiteEntity)NewEntity;
			ReplicatorSiteEntity targetSite = (ReplicatorSiteEntity)TargetEntity;

			// With no target, a lock with empty IDs and -1 is registered on the host instead of
			// any per-site lock.
			if (targetSite == null)
				this.OperationHost.LockEntity(Guid.Empty, -1, Guid.Empty, string.Empty, true, false, string.Empty);
			else
			{
				// Locks the destination site collection's ID for this event.
				this.OperationHost.LockEntity(EventId, targetSite.EntityId, string.Empty, IgnoreEvent, ForceAdded);
				// The root web lock is delegated to WebOperations with event -1, using the old
				// root web when an old site exists.
				if (targetSite.RootWeb != null && newSite != null)
					new WebOperations(this.OperationHost).LockEntity(-1, targetSite, oldSite != null ? oldSite.RootWeb : null, newSite.RootWeb, targetSite.RootWeb, IgnoreEvent, ForceAdded);

				// The old site's root web title and its URL without leading slashes are locked
				// under SiteCollectionAdd; "/sites/team" becomes "sites/team", and a null Url
				// locks an empty string.
				if (oldSite != null)
				{
					if (oldSite.RootWeb != null)
						this.OperationHost.LockEntity((int)EventIds.SiteEvents.SiteCollectionAdd, Guid.Empty, oldSite.RootWeb.Title, IgnoreEvent, ForceAdded);
					
					string siteUrl = oldSite.Url != null ? oldSite.Url.TrimStart(new char[]{'/'}) : string.Empty;
					this.OperationHost.LockEntity((int)EventIds.SiteEvents.SiteCollectionAdd, Guid.Empty, siteUrl, IgnoreEvent, ForceAdded);
				}
            }

            //if we are deleting the site then remove the destination lock as we don't need this IDs mappings after this site is deleted
            if (EventId == EventIds.SiteEvents.SiteCollectionDelete.GetHashCode())
                this.OperationHost.LockEntity(-1, Guid.Empty, string.Empty, IgnoreEvent, ForceAdded);
		}

            /// <summary>
            /// Creates a new SPSite on the destination to match the provided source site
            /// </summary>
            /// <param name="OldEntity">The source SPSite</param>
            /// <param name="NewEntity">The newly filled source SPSite we have put irrelavant paramaters into</param>
            /// <param name="ParentEntity">Not used</param>
            /// <returns>An added SiteEntity</returns>
		public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
		{
            // Creation is serialised through the named mutex, waiting up to 600000 ms, which is
            // ten minutes.
            Mutex creationMutex = SiteCollectionCreationMutex;
            // A null mutex means no waiting here and no release in the finally block.
            if (creationMutex != null)
                creationMutex.WaitOne(600000, false);
			// Both arguments must be site entities; NewEntity supplies every value used for
			// provisioning.
			ISiteEntity oldSite = (ISiteEntity)OldEntity;
			ISiteEntity newSite = (ISiteEntity)NewEntity;
			ReplicatorSiteEntity targetSite = null;

            try
            {
                // Ensure the custom managed path exists
                if (!containsManagedPath(newSite))
                    throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_MANAGED_PATH"));

                // The owner must be a ReplicatorUserEntity; it is remapped and then normalised
                // against the host connection before its login is used.
                ReplicatorUserEntity owner = (ReplicatorUserEntity)newSite.Owner;

                // Remap & attempt to normalize the site collection owner
                UserOperations.RemapLoginName(owner, this.OperationHost.Connection);
                UserOperations.NormalizeLogonName(owner, this.OperationHost.Connection);

                string ownerDisplayName = owner.DisplayName;
                string loginName = owner.UpdatedLoginName;

                // When remapping leaves no updated login, the account running this process becomes
                // the owner login.
                if (string.IsNullOrEmpty(loginName))
                {
                    using (WindowsIdentity user = WindowsIdentity.GetCurrent())
                    {
                        loginName = user.Name;
                    }
                }

                string ownerEmail = newSite.Owner.EmailAddress;
                // Starts as the source template and is replaced by whatever determineWebTemplate
                // resolves.
                var sourceWebTemplate = newSite.RootWeb.Template;

                // load template information
                try
                {
                    // LCID and Language are taken as uint, and a null LCID throws here. Any failure
                    // in this block other than a ReplicatorException is wrapped as
                    // ERROR_CREATING_SC.
                    sourceWebTemplate = determineWebTemplate(newSite.RootWeb.Template, newSite.RootWeb.LCID.Value, (uint)newSite.RootWeb.Language);
                    // create site
                    try
                    {
                        // Off WSS30, a template whose name contains "SPSPERS" is provisioned as
                        // the owner's personal site; addSite runs when that path is skipped or
                        // returns null.
                        if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30 && sourceWebTemplate.Contains("SPSPERS"))
                        {
                            targetSite = createPersonalSite(ParentEntity, newSite);
                        }
                        
                        if (targetSite == null)
                        {
                            // Regular provisioning with the resolved template and owner login, not
                            // yet using the system account.
                            targetSite = addSite(ParentEntity, newSite, sourceWebTemplate, loginName, false);
                        }
                    }
                    catch (SPException ex)
                    {
                        // An SPException whose inner exception is a COMException triggers one
                        // retry with UseSystemAccount true, so the current Windows account owns
                        // the site. Other SPExceptions, and a failed retry, go to the wrapper
                        // below.
                        if (ex.InnerException is COMException)
                            targetSite = addSite(ParentEntity, newSite, sourceWebTemplate, loginName, true);
                        else
                            throw;
                    }

                    // Unlock followed by SetLockPoint moves the host's lock point to the created
                    // site before lockEntity records its locks under SiteCollectionUpdate.
                    this.OperationHost.Unlock();
                    this.OperationHost.SetLockPoint(targetSite);

                    // Create any site locks that we'll need
                    lockEntity((int)EventIds.SiteEvents.SiteCollectionUpdate, oldSite, newSite, targetSite, true, false);
                }
                catch (ReplicatorException)
                {
                    // ReplicatorException passes through unchanged, including the missing-profile
                    // error from createPersonalSite.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a null LCID or a failed SPSite creation, is
                    // wrapped as ERROR_CREATING_SC with the URL, source template, login and
                    // original message, keeping the original as inner exception.
                    throw new ReplicatorException(ResourceText.GetString("ERROR_CREATING_SC",
                                                                         newSite.Url,
                                                                         newSite.RootWeb.Template,
                                                                         loginName,
                                                                         ex.Message),
                                                                         ex);
                }

                ((ReplicatorWebEntity)targetSite.RootWeb).WaitForProvisioned(targetSite);

                // Do some cleanup work on the new root web
                ReplicatorWebEntity newRootWeb = new ReplicatorWebEntity();
                // A fresh web entity wraps the new root web for the cleanup steps that follow
                // provisioning.
                newRootWeb.SetSPWeb(targetSite, targetSite.GetSPSite().RootWeb);

                WebOperations webOps = new WebOperations(this.OperationHost);
                // Look-and-feel events on the new root web are locked before the theme and locale
                // are changed.
                webOps.LockLookAndFeelEvents(newRootWeb);

                // Applies the source root web's theme name to the new root web.
                newRootWeb.GetSPWeb().ApplyTheme(newSite.RootWeb.Theme);

                // LCID already passed .Value above, so the nullable cast succeeds here; 1033, for
                // example, sets the locale to en-US.
                newRootWeb.GetSPWeb().Locale = new System.Globalization.CultureInfo((int)newSite.RootWeb.LCID);

                // UI version values are copied only off WSS30, and the UI version itself only when
                // the source value is present and not -32768.
                if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
                {
                    if (newSite.RootWeb.UIVersion != null)
                    {

                        if (newSite.RootWeb.UIVersion != -32768)
                        {
                            try
                            {
                                // Set by property name through WSSVersionHelper. An
                                // ArgumentException from the setter, or a failure without an inner
                                // exception, is ignored, while other TargetInvocationExceptions
                                // are rethrown.
                                WSSVersionHelper.SetPropertyValue<int>(newRootWeb.GetSPWeb(), "UIVersion", newSite.RootWeb.UIVersion.Value);
                            }
                            catch (TargetInvocationException ex)
                            {
                                if (ex.InnerException != null && !(ex.InnerException is ArgumentException))
                                    throw;
                            }
                        }
                    }

                    if (newSite.RootWeb.UIVersionConfigurationEnabled != null)
                    {
                        // Copies the root web's UI version configuration flag only when the source
                        // has a value.
                        WSSVersionHelper.SetPropertyValue<bool>(newRootWeb.GetSPWeb(), "UIVersionConfigurationEnabled", newSite.RootWeb.UIVersionConfigurationEnabled.Value);
                    }
                }

                // Persists the locale and UI version properties set above on the new root web.
                newRootWeb.GetSPWeb().Update();
            }
            finally
            {
                // Released in finally, so a failed creation also frees the mutex for the next
                // caller.
                if (creationMutex != null)
                    creationMutex.ReleaseMutex();
            }
			return targetSite;
		}

            /// <summary>
            /// Updates the information on the target site to match the provided source site
            /// </summary>
            /// <param name="OldEntity">The source SPSite</param>
            /// <param name="NewEntity">The newly filled source SPSite we have put irrelavant paramaters into</param>
            /// <param name="TargetEntity">The site collection to update</param>
            /// <param name="IsNew">Whether the site collection was created</param>
            /// <returns>An updated SiteEntity</returns>
		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			// OldEntity is cast but only NewEntity and TargetEntity drive the update; TargetEntity
			// must be a ReplicatorSiteEntity with an attached SPSite.
			ISiteEntity oldSite = (ISiteEntity)OldEntity;
			ISiteEntity newSite = (ISiteEntity)NewEntity;
			ReplicatorSiteEntity targetSite = (ReplicatorSiteEntity)TargetEntity;

			// Wraps the target root web; it is used for administrator edits, web feature
			// activation and as the new parent of the portal URL field.
			ReplicatorWebEntity webEntity = new ReplicatorWebEntity();
			webEntity.SetSPWeb(targetSite, targetSite.GetSPSite().RootWeb);

			UserOperations userOperations = new UserOperations(this.OperationHost);

			// Owners are set first; the administrator removal below keeps whichever accounts are
			// owner and secondary contact after this call.
			setOwners(newSite, targetSite);
			
			//If the flag are not ignore portal url connection only  then only set the portal connection
            object ignorePortalconnection = null;
            // The portal connection is copied only when the host's test of the site event's
            // IncludePortalConnection setting passes, with true passed as its first argument.
            if (this.OperationHost.TestSetting(true,
                                               "Lorvevex.Replicator.Eventhandlers.SiteEvent",
                                               Constants.SiteEventSettings.IncludePortalConnection.ToString(),
                                               out ignorePortalconnection))
            {
                // NewEntity must be a ReplicatorSiteEntity on this path or the cast throws.
                ReplicatorSiteEntity newReplicatorSite = (ReplicatorSiteEntity)NewEntity;
                if (newReplicatorSite.PortalUrlField != null)
                {
                    // The field is re-parented to the destination root web before UpdateUrl is
                    // called, and the resulting Url is copied together with the source portal
                    // name.
                    newReplicatorSite.PortalUrlField.ParentEntity = webEntity;
                    newReplicatorSite.PortalUrlField.UpdateUrl();

                    targetSite.GetSPSite().PortalUrl = newReplicatorSite.PortalUrlField.Url;
                    targetSite.GetSPSite().PortalName = newSite.PortalName;
                }
                else if (!string.IsNullOrEmpty(newSite.PortalUrl))
                {
                    // Without a URL field, the portal URL is fetched as a site collection and its
                    // own PortalUrl and PortalName are copied; the fetched SPSite is disposed
                    // afterwards.
                    ReplicatorSiteEntity portalSite = OperationHost.Connection.FetchEntityByURL(null,
                                                                                                newSite.PortalUrl,
                                                                                                LogicalContainerType.SiteCollection,
                                                                                                false) as ReplicatorSiteEntity;
                    if (portalSite != null)
                    {
                        targetSite.GetSPSite().PortalUrl = portalSite.PortalUrl;
                        targetSite.GetSPSite().PortalName = portalSite.PortalName;
                        portalSite.GetSPSite().Dispose();
                    }
                }
            }
            
            //If the flag are not ignore permission changes then only set the permission
            if (newSite.Administrators != null && !OperationHost.GetConfiguration<bool>("Replicator.Settings.ReplicationEvents.IgnorePermissionChanges"))
            {
                // Remove users if we overwrote an existing site collection
                for (var i = webEntity.GetSPWeb().SiteAdministrators.Count - 1; i >= 0; i--)
                {
                    // Each current admin is read by index from a freshly fetched collection and
                    // locked before any change; walking backwards keeps the unvisited lower
                    // indexes valid if demotions shrink the collection.
                    SPUser currentAdmin = webEntity.GetSPWeb().SiteAdministrators[i];
                    var sourceUser = new ReplicatorUserEntity();
                    sourceUser.SetSPUser(targetSite, currentAdmin);
                    userOperations.LockEntity(-1, targetSite, null, sourceUser, null, true, false);
                        
                    // Admins matching the owner or secondary contact by ID keep their flag and
                    // everyone else is demoted and saved; with no secondary contact only the owner
                    // is kept.
                    if (currentAdmin.ID != targetSite.GetSPSite().Owner.ID && (targetSite.GetSPSite().SecondaryContact == null || currentAdmin.ID != targetSite.GetSPSite().SecondaryContact.ID))
                    {
                        currentAdmin.IsSiteAdmin = false;
                        currentAdmin.Update();
                    }
                }
                
                // Update admins
                foreach (var admin in newSite.Administrators)
                {
                    var replAdmin = (ReplicatorUserEntity)admin;
                    // Each source admin is matched on the target site, and the pair is locked even
                    // when no match exists yet.
                    var targetAdmin = (ReplicatorUserEntity)userOperations.FindEntity(targetSite, replAdmin, null);
                    userOperations.LockEntity(-1, targetSite, null, replAdmin, targetAdmin, true, false);
    				
                    if (targetAdmin == null)
                    {
                        try
                        {
                            // Creation failures are swallowed; targetAdmin then stays null and the
                            // fallback below decides.
                            targetAdmin = (ReplicatorUserEntity)userOperations.CreateEntity(replAdmin, replAdmin, targetSite);
                        }
                        catch
                        {
                        }
                    }
    				
                    // Fallback order: the matched or created user, then the site owner when the
                    // host remaps unknown users to the container owner, otherwise CANT_FIND_SP_USR
                    // aborts the update while demotions already saved above stay in place.
                    SPUser spAdmin = null;
                    if (targetAdmin != null)
                        spAdmin = targetAdmin.GetSPUser();
                    else if(targetAdmin == null && this.OperationHost.ReMapUserToContainerOwner)
                        spAdmin = targetSite.GetSPSite().Owner;
                    else
                        throw new ReplicatorException(ResourceText.GetString("CANT_FIND_SP_USR", replAdmin.EntityName));
    				
                    try
                    {
                        // Only ReplicatorException is caught here, so SharePoint errors from
                        // Update propagate.
                        spAdmin.IsSiteAdmin = true;
                        spAdmin.Update();
                    }
                    catch (ReplicatorException ex)
                    {
                    }
                }
            }
            
            // Site collection features missing on the target are activated with force true; the
            // site is refreshed before each Add, and any failure only skips that feature.
            if (newSite.Features != null)
			{
				foreach (Guid feature in newSite.Features)
				{
					try
					{
						if (targetSite.GetSPSite().Features[feature] == null)
						{
							targetSite.Refresh();
							targetSite.GetSPSite().Features.Add(feature, true);
						}
					}
					catch
					{
                    }
				}
			}

			// Root web features are checked through the site's RootWeb but added through webEntity
			// after its Refresh; failures skip just that feature.
			if (newSite.RootWeb != null && newSite.RootWeb.Features != null)
			{
				foreach (Guid feature in newSite.RootWeb.Features)
				{
					try
					{
						if (targetSite.GetSPSite().RootWeb.Features[feature] == null)
						{
							webEntity.Refresh();
							webEntity.GetSPWeb().Features.Add(feature, true);
						}
					}
					catch
					{
					}
				}
			}

            // Returns the same TargetEntity instance that was passed in.
            return TargetEntity;
		}
           
            /// <summary>
            /// Deletes the provided SPSite
            /// </summary>
            /// <param name="OldEntity">Not used</param>
            /// <param name="TargetEntity">The SPSite to delete</param>
        public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
        {
            // A null target is ignored; otherwise the SPSite is deleted without any lock changes
            // here.
            ReplicatorSiteEntity site = (ReplicatorSiteEntity)TargetEntity;

            if (site != null)
			{			
				site.GetSPSite().Delete();
			}
		}

            /// <summary>
            /// Defines how a site collection's entities are queued up for replication. This is called once per site collection
            /// </summary>
            /// <param name="EventId">The event ID for the site collection-level event</param> 
        public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, System.Guid ClassificationId)
        {
            // Any host lock still held is released before the cascade locks are written.
            this.OperationHost.Unlock();

            ReplicatorSiteEntity oldSite = (ReplicatorSiteEntity)OldEntity;
			ReplicatorSiteEntity targetSite = (ReplicatorSiteEntity)TargetEntity;
            // Locks the target by its live SPSite ID with IgnoreEvent false, so targetSite must be
            // non-null with an SPSite attached.
            this.OperationHost.LockEntity(EventId, targetSite.GetSPSite().ID, string.Empty, false, ForceAdd);

			// Writes the same old-site title and URL locks as lockEntity, but with IgnoreEvent
			// false.
			if (oldSite != null)
			{
				if (oldSite.RootWeb != null)
					this.OperationHost.LockEntity((int)EventIds.SiteEvents.SiteCollectionAdd, Guid.Empty, oldSite.RootWeb.Title, false, ForceAdd);
					
				string siteUrl = oldSite.Url != null ? oldSite.Url.TrimStart(new char[]{'/'}) : string.Empty;
				this.OperationHost.LockEntity((int)EventIds.SiteEvents.SiteCollectionAdd, Guid.Empty, siteUrl, false, ForceAdd);
			}

			// Only SiteCollectionAdd events carry the target URL as additional data; other events
			// pass an empty string.
			string additionalData = (EventId == (int)EventIds.SiteEvents.SiteCollectionAdd) ? targetSite.Url : string.Empty;
			// Queues the event in the web application event group with the caller's queue set and
			// classification.
			this.OperationHost.AddEvent(OldEntity, TargetEntity, Lorvevex.Replicator.EventGroupIds.WebApplicationEvents, EventId, additionalData, ForceAdd, QueueSetName, ClassificationId);
		}

		#endregion

        /// <summary>
        /// Creates a new non-PersonalSpace site collection
        /// </summary>
        /// <param name="ParentEntity">The parent entity, unused</param>
        /// <param name="NewSite">The source site</param>
        /// <param name="WebTemplate">The web template to use for the new site - this is configured in CreateEntity</param>
        /// <param name="LoginName">The owner of the new site</param>
        /// <param name="UseSystemAccount">Whether the current Windows account should be used as the owner</param>
        /// <returns>The replicator entity for the site collection</returns>
        protected virtual ReplicatorSiteEntity addSite(IEntity ParentEntity, ISiteEntity NewSite, string WebTemplate, string LoginName, bool UseSystemAccount)
		{
            // Stays null when the web application cannot be read, so the caller receives null.
            ReplicatorSiteEntity siteEntity = null;

			// With UseSystemAccount, the passed login is replaced by the current Windows identity
			// name.
			if (UseSystemAccount)
			{
                using (WindowsIdentity user = WindowsIdentity.GetCurrent())
                    LoginName = user.Name;
			}

            // Create the site
            SPWebApplication webApp = null;
            // The destination web application comes from the connection's SPWebApplication
            // property, read through reflection.
            Type type = Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.SOM.Connection");
            if (type != null)
            {
                PropertyInfo info = type.GetProperty("SPWebApplication");
                if (info != null)
                {
                    webApp = (SPWebApplication)info.GetValue(this.OperationHost.Connection, null);
                }
            }

            if (webApp != null)
            {
                // Secondary contact login, name and email are passed as null, so no secondary
                // contact is set at creation; Language.Value throws when the source root web has
                // no language, and HostHeaderUrl selects host-header naming.
                SPSite site = webApp.Sites.Add(NewSite.Url, NewSite.RootWeb.Title, NewSite.RootWeb.Description, NewSite.RootWeb.Language.Value, WebTemplate, LoginName, NewSite.Owner.DisplayName, NewSite.Owner.EmailAddress, null, null, null, NewSite.HostHeaderUrl);
                try
                {
                    // Off WSS30, copies the source site collection's UIVersionConfigurationEnabled
                    // flag onto the new site.
                    if(WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
                        WSSVersionHelper.SetPropertyValue<bool>(site, "UIVersionConfigurationEnabled", NewSite.UIVersionConfigurationEnabled);

                    siteEntity = new ReplicatorSiteEntity();
                    // The entity holds the SPSite obtained from webApp.Sites by the new relative
                    // URL, not the object returned by Add, which is disposed in finally.
                    siteEntity.SetSPSite(OperationHost.Connection.RepositoryEntity, webApp.Sites[site.ServerRelativeUrl]);
                }
                finally
                {
                    if (site != null) site.Dispose();
                }
            }

			return siteEntity;
		}

            /// <summary>
            /// Determines the correct web template to use when provisioning a new site
            /// </summary>
            /// <param name="WebTemplate">The web template from the source site (a string defining general SharePoint template type, like STS, MPS, etc)</param>
            /// <param name="LocaleID">The LCID to use to search for a similar web template if the WebTemplate of the source site is not available</param>
            /// <param name="Language">The language to use to search for a similar web template if the WebTemplate of the source site is not available</param>
            /// <returns>The template name for the web template to be used, like STS#3</returns>
		protected string determineWebTemplate(string WebTemplate, uint LocaleID, uint Language)
		{
            // Trace output is written only while TraceInfo is on; it does not change the result.
            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
            {
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Apply Event", "Start - SiteAddEvent.determineWebTemplate", string.Empty, string.Empty, string.Empty);
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Apply Event", "SiteAddEvent.determineWebTemplate", "LocaleID=" + LocaleID, string.Empty, string.Empty);
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Apply Event", "SiteAddEvent.determineWebTemplate", "Language=" + Language, string.Empty, string.Empty);
            }

			// The default result is the source template name unchanged.
			string newWebTemplateName = WebTemplate;
			SPWebTemplateCollection WebTemplates = null;
			SPWebTemplate webTemplate = null;

			// try using destination LocaleID
			try
			{
                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Apply Event", "SiteAddEvent.determineWebTemplate", "Find using LocaleID=" + LocaleID, string.Empty, string.Empty);

				// Stage one searches templates for LocaleID. Names compare case-insensitively by
				// upper-casing both sides and the first match wins; an exception in a stage is
				// swallowed and counts as no match.
				WebTemplates = getWebTemplates(LocaleID);
				if (WebTemplates != null && WebTemplates.Count > 0)
				{
					foreach (SPWebTemplate webver in WebTemplates)
					{
						if (webver.Name.ToUpper() == newWebTemplateName.ToUpper())
						{
							webTemplate = webver;
							break;
						}
					}
				}
			}
			catch { }

			// Stage two runs only when nothing matched, Language differs from LocaleID and
			// Language is not 0.
			if (webTemplate == null && LocaleID != Language && Language != 0)
			{
				// try using source Language
                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Apply Event", "SiteAddEvent.determineWebTemplate", "Find using Language=" + Language, string.Empty, string.Empty);
				try
				{
					// Same case-insensitive name match, this time against the templates of the
					// source language.
					WebTemplates = getWebTemplates(Language);
					if (WebTemplates != null && WebTemplates.Count > 0)
					{
						foreach (SPWebTemplate webver in WebTemplates)
						{
							if (webver.Name.ToUpper() == newWebTemplateName.ToUpper())
							{
								webTemplate = webver;
								break;
							}
						}
					}
				}
				catch { }
			}

			// Stage three scans every language installed in the farm, stopping at the first
			// language that yields a match.
			if (webTemplate == null)
			{
                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Apply Event", "SiteAddEvent.determineWebTemplate", "Find using All Languages.", string.Empty, string.Empty);

				try
				{
					// try using any language on the destination
					foreach (SPLanguage lang in SPRegionalSettings.GlobalInstalledLanguages)
					{
						try
						{
							// Each language's templates are fetched separately; a failure for one
							// language moves on to the next.
							WebTemplates = getWebTemplates((uint)lang.LCID);
							if (WebTemplates != null && WebTemplates.Count > 0)
							{
                                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Apply Event", "SiteAddEvent.determineWebTemplate", "Find using lang.LCID=" + lang.LCID, string.Empty, string.Empty);

								foreach (SPWebTemplate webver in WebTemplates)
								{
									if (webver.Name.ToUpper() == newWebTemplateName.ToUpper())
									{
										webTemplate = webver;
										break;
									}
								}
							}
						}
						catch { }

						if (webTemplate != null)
							break;
					}
				}
				catch { }
			}

            // On a match the template's own Name is returned, so a source "sts#0" found as "STS#0"
            // yields "STS#0".
            if (webTemplate != null)
            {
                newWebTemplateName = webTemplate.Name;
            }
            else
            {
                if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                    Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Apply Event", "SiteAddEvent.determineWebTemplate", "No Template found, reading config file for default.", string.Empty, string.Empty);

                object tempObj = null;
                // Without any match, the site add event's MissingWebTemplateDefault setting is
                // used when present; otherwise the source name is returned unchanged.
                if (this.OperationHost.TestSetting(false, "Lorvevex.Replicator.EventHandlers.SiteAddEvent", Constants.SiteEventSettings.MissingWebTemplateDefault.ToString(), out tempObj))
                    newWebTemplateName = (string)tempObj;
            }

            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
            {
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Apply Event", "SiteAddEvent.determineWebTemplate", "newWebTemplateName=" + newWebTemplateName, string.Empty, string.Empty);
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Apply Event", "SiteAddEvent.determineWebTemplate", "End");
            }

			return newWebTemplateName;
		}

            /// <summary>
            /// Returns a collection of all web templates applicable to the LocaleID
            /// </summary>
            /// <param name="LocaleId">The LCID to find web templates for</param>
            /// <returns>A list of web templates to be used for site collection provisioning</returns>
		private SPWebTemplateCollection getWebTemplates(uint LocaleId)
		{
            // Templates for the LCID are read from the first site collection of the farm's central
            // administration web application; every caller wraps this call in a try, so a failure
            // there counts as no match.
            return SPAdministrationWebApplication.GetInstanceLocalToFarm(SPFarm.Local).Sites[0].GetWebTemplates(LocaleId);
		}


            /// <summary>
            /// Updates the owners of a site collection
            /// </summary>
            /// <param name="NewSite">The source site collection we're updating from</param>
            /// <param name="TargetSite">The site to be updated</param>
		protected void setOwners(ISiteEntity NewSite, ReplicatorSiteEntity TargetSite)
		{
			// Owner and secondary owner are handled in separate try blocks, so a failure with the
			// owner still lets the secondary contact be set.
			UserOperations userOps = new UserOperations(OperationHost);
            try
            {
                // Any exception in this block is swallowed, leaving the current owner in place.
                if (NewSite.Owner != null)
                {
                    ReplicatorUserEntity owner = (ReplicatorUserEntity)NewSite.Owner;

                    // The source owner is matched on the target site and that pair is locked.
                    ReplicatorUserEntity targetOwner = (ReplicatorUserEntity)userOps.FindEntity(TargetSite, owner, null);
                    userOps.LockEntity(-1, TargetSite, owner, null, targetOwner, true, false);

                    // The owner being replaced is locked as well before the new owner is assigned.
                    if (TargetSite.GetSPSite().Owner != null)
                    {
                        ReplicatorUserEntity currentOwner = new ReplicatorUserEntity();
                        currentOwner.SetSPUser(TargetSite, TargetSite.GetSPSite().Owner);
                        userOps.LockEntity(-1, TargetSite, null, currentOwner, null, true, false);
                    }

                    //Can't write the properly mapped owner back to the source entity because the new owner is the destination SPUser, which throws an exception with a serialization issue
                    TargetSite.GetSPSite().Owner = (SPUser)targetOwner.PlatformEntity;
                }
            }
            catch{}

			if (NewSite.SecondaryOwner != null)
			{
                try
                {
                    ReplicatorUserEntity secondaryOwner = (ReplicatorUserEntity)NewSite.SecondaryOwner;

                    ReplicatorUserEntity targetSecondaryOwner = (ReplicatorUserEntity)userOps.FindEntity(TargetSite, secondaryOwner, null);
                    // When no matching user exists on the target site, ExtensionMethods.FindUser
                    // is tried next with the flags shown.
                    if (targetSecondaryOwner == null)
                    {
                        //Try to find it in AD
                        targetSecondaryOwner = ExtensionMethods.FindUser(secondaryOwner, OperationHost, TargetSite, true, false, false, false);
                    }
                    // Locks the source secondary owner against its target match, then locks the
                    // contact being replaced.
                    userOps.LockEntity(-1, TargetSite, null, secondaryOwner, targetSecondaryOwner, true, false);

                    if (TargetSite.GetSPSite().SecondaryContact != null)
                    {
                        ReplicatorUserEntity currentSecondaryOwner = new ReplicatorUserEntity();
                        currentSecondaryOwner.SetSPUser(TargetSite, TargetSite.GetSPSite().SecondaryContact);
                        userOps.LockEntity(-1, TargetSite, null, currentSecondaryOwner, null, true, false);
                    }

                    // Any failure here, including no target user being found, is swallowed and
                    // leaves the existing secondary contact unchanged.
                    TargetSite.GetSPSite().SecondaryContact = (SPUser)targetSecondaryOwner.PlatformEntity;
                }
                catch { }
			}
		}

        /// <summary>
        /// Checks whether the managed path of the site being provisioned exists on the destination.
        /// </summary>
        /// <param name="NewSiteEntity">Site under construction</param>
        /// <returns>Whether the managed path exists</returns>
        private bool containsManagedPath(ISiteEntity NewSiteEntity)
        {
            // Ensures a trailing slash; "/sites/team" becomes "/sites/team/".
            string RelativeSitePath = NewSiteEntity.Url.EndsWith("/") ? NewSiteEntity.Url : NewSiteEntity.Url + "/";
            if (NewSiteEntity.HostHeaderUrl || NewSiteEntity.Url.ToLower().StartsWith("http://") || NewSiteEntity.Url.ToLower().StartsWith("https://"))
            {
                Uri u = new Uri(RelativeSitePath);
                RelativeSitePath = u.AbsolutePath;
            }

            // For "/sites/team/" this yields "sites"; for "/team/" it yields "team".
            string managedPath = getManagedPath(RelativeSitePath);

            Type type = Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.SOM.Connection");
            if (type != null)
            {
                MethodInfo info = type.GetMethod("ContainsManagedPath", new Type[] { typeof(string) });
                if (info != null)
                {
                    // The connection's ContainsManagedPath decides; if the type or method cannot
                    // be found the result is false and CreateEntity throws
                    // UNABLE_TO_FIND_MANAGED_PATH.
                    return (bool)info.Invoke(OperationHost.Connection, new object[] { managedPath });
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the requested managed path by removing everything Located to the right
        /// of the last slash mark(/)
        /// </summary>
        /// <param name="SiteRelativePath">Relative path of site being provisioned</param>
        private string getManagedPath(string SiteRelativePath)
        {
            // Outer slashes are removed first; "/sites/team/" becomes "sites/team" and "/" becomes
            // an empty string.
            SiteRelativePath = SiteRelativePath.Trim(new char[] { '/' });

            string sitePath = string.Empty;
            if (SiteRelativePath.Contains("/"))
            {
                // Keeps everything before the last slash, so "sites/team" gives "sites" and
                // "a/b/c" gives "a/b".
                sitePath = SiteRelativePath.Substring(0, SiteRelativePath.LastIndexOf('/'));
            }
            else
            {
                // A single segment such as "team" is returned whole, treated as the managed path
                // itself.
                sitePath = SiteRelativePath;
            }
            
            // Lowercased before being passed to ContainsManagedPath.
            return sitePath.ToLower();
        }

        /// <summary>
        /// Creates or reuses the personal site of the source owner's user profile and wraps it as
        /// the destination site entity; returns null when the web application cannot be read.
        /// </summary>
        private ReplicatorSiteEntity createPersonalSite(IEntity ParentEntity, ISiteEntity NewSiteEntity)
        {
            ReplicatorSiteEntity siteEntity = null;

            // Create the site
            SPSite personalSite = null;
            SPWebApplication webApp = null;
            Type type = Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.SOM.Connection");
            if (type != null)
            {
                PropertyInfo info = type.GetProperty("SPWebApplication");
                if (info != null)
                {
                    webApp = (SPWebApplication)info.GetValue(this.OperationHost.Connection, null);
                }
            }

            if (webApp != null)
            {

                // Runs under elevated privileges; an exception thrown inside the delegate, such as
                // the missing-profile error, propagates to CreateEntity.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // The profile manager is bound to the server context of the web application's
                    // default-zone URL, and that site is disposed when the block ends.
                    using (SPSite parentSite = new SPSite(webApp.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.ToString()))
                    {
                        Microsoft.Office.Server.UserProfiles.UserProfileManager upm = new Microsoft.Office.Server.UserProfiles.UserProfileManager(Microsoft.Office.Server.ServerContext.GetContext(parentSite));
                        ReplicatorUserEntity repUser = (ReplicatorUserEntity)NewSiteEntity.Owner;

                        // The owner's updated login must already have a user profile, or creation
                        // fails with SPSPERS_SC_CREATE_ERR_PROFILE_NOT_FOUND.
                        if (!upm.UserExists(repUser.UpdatedLoginName))
                        {
                            throw new ReplicatorException(ResourceText.GetString("SPSPERS_SC_CREATE_ERR_PROFILE_NOT_FOUND", repUser.UpdatedLoginName));
                        }
                        else
                        {
                            Microsoft.Office.Server.UserProfiles.UserProfile up = upm.GetUserProfile(repUser.UpdatedLoginName);
                            
                            // An existing personal site is reused; otherwise one is created using
                            // the source root web's LCID.
                            if (up.PersonalSite == null)
                                up.CreatePersonalSite((int)NewSiteEntity.RootWeb.LCID.Value);

                            try
                            {
                                personalSite = up.PersonalSite;
                                siteEntity = new ReplicatorSiteEntity();
                                // The entity holds the SPSite fetched from webApp.Sites by
                                // relative URL, while the profile's site object is disposed in
                                // finally.
                                siteEntity.SetSPSite(OperationHost.Connection.RepositoryEntity, webApp.Sites[personalSite.ServerRelativeUrl]);
                            }
                            finally
                            {
                                if (personalSite != null) personalSite.Dispose();
                            }
                        }

                    }
                });
            }
            // Null when the web application was not found, which makes CreateEntity fall back to
            // addSite.
            return siteEntity;

        }	
	}
}
