/*
 * Carries a site's theme settings for replication. These are the theme name and URL entities for
 * the theme, master page, colour palette, font scheme and image. The entity also holds an image
 * file name, the themed CSS folder URL, raw background image bytes, and flags for customization,
 * inheritance and sharing. All of these are plain get/set properties, so the code that fills and
 * reads them decides their meaning. Lock writes the same pair of locks as the other site entities,
 * under code 9019, and AddEvent defers to the site base.
 */
namespace Lorvevex.Replicator.SharePointEntities
{
    using System;
    using System.Collections.Generic;
    using Lorvevex.Replicator.ReplicationMaps;
    using Lorvevex.Replicator.Utilities;
    using Lorvevex.Replicator.Utilities.Settings;
    using Lorvevex.Replicator.Utilities.Databases;
    using Lorvevex.Replicator.EventHandlers;
    using Lorvevex.Replicator.SharePointEvents;
    using Brabefen.Licensing;
    using Microsoft.SharePoint;
    using Brabefen.Replicator.Entities;
    using Brabefen.Entities;
    [Serializable()]
    public class ppSiteTheme : ppSite
    {
        #region Private Members

        private string _ThemeName = string.Empty;
        private SPUrlEntity _ThemeUrl;
        private bool _themeCustomized = false;
        private bool _IsInheritting = false;
        /// <summary>
        /// Starts as Version 0.0; the getter falls back to 12.0 only when the field is null.
        /// </summary>
        private Version _sourceSharePointVersion = new Version();
        /// <summary>
        /// Not serialized, so it has to be set again after a serialized entity is restored.
        /// </summary>
        [NonSerialized()]
        private Web _DestinationWeb;

        private SPUrlEntity _MasterUrl;

        private SPUrlEntity _ColorPaletteUrl;

        private SPUrlEntity _FontSchemeUrl;

        private SPUrlEntity _ImageUrl;
        
        private string _ImageFileName = String.Empty;
        
        private string _ThemedCssFolderUrl = String.Empty;

        /// <summary>
        /// Null means that no background image bytes are held.
        /// </summary>
        private byte[] _BackgroundImageFile = null;

        /// <summary>
        /// Defaults to true for a new instance.
        /// </summary>
        private bool _ThemeShared = true;
        #endregion

        #region Constructors

        public ppSiteTheme(Web Web)
            : base(Web)
        {
            _web = Web;
        }

        public ppSiteTheme()
            : base()
        {
        }

        #endregion

        #region Public Properties

        public string ThemeName
        {
            get { return _ThemeName; }
            set { _ThemeName = value; }
        }

        public SPUrlEntity ThemeUrl
        {
            get { return _ThemeUrl; }
            set { _ThemeUrl = value; }
        }

        public bool ThemeCustomized
        {
            get { return _themeCustomized; }
            set { _themeCustomized = value; }
        }

        public bool IsInheritting
        {
            get { return _IsInheritting; }
            set { _IsInheritting = value; }
        }

        public Version SourceSharePointVersion
        {
            get 
            {
                // Example: after SourceSharePointVersion is set to null, the next read stores and
                // returns 12.0, so callers never get null from this getter.
                if (_sourceSharePointVersion == null)
                {
                    _sourceSharePointVersion = new Version(12, 0);
                }
                return _sourceSharePointVersion; 
            }
            set { _sourceSharePointVersion = value; }
        }

        public Web DestinationWeb
        {
            get { return _DestinationWeb; }
            set { _DestinationWeb = value; }
        }

        public SPUrlEntity MasterUrl
        {
            get { return _MasterUrl; }
            set { _MasterUrl = value; }
        }

        public SPUrlEntity ColorPaletteUrl
        {
            get { return _ColorPaletteUrl; }
            set { _ColorPaletteUrl = value; }
        }

        public SPUrlEntity FontSchemeUrl
        {
            get { return _FontSchemeUrl; }
            set { _FontSchemeUrl = value; }
        }

        public SPUrlEntity ImageUrl
        {
            get { return _ImageUrl; }
            set { _ImageUrl = value; }
        }

        public string ImageFileName
        {
            get
            {
                return _ImageFileName;
            }
            set
            {
                _ImageFileName = value;
            }
        }

        public string ThemedCssFolderUrl
        {
            get
            {
                return _ThemedCssFolderUrl;
            }
            set
            {
                _ThemedCssFolderUrl = value;
            }
        }

        public byte[] BackgroundImageFile
        {
            get { return _BackgroundImageFile; }
            set { _BackgroundImageFile = value; }
        }

        public bool ThemeShared
        {
            get { return _ThemeShared; }
            set { _ThemeShared = value; }
        }

        #endregion

        /// <summary>
        /// Host-based overload: it locks by the wrapper's ID, first with an empty name and then
        /// with the web title. Failures are swallowed, and a throw on the first call skips the
        /// second.
        /// </summary>
        internal static void Lock(Brabefen.Connections.IEntityOperationHost OperationHost, Web DestinationWeb, bool IgnoreEvent, bool ForceAdded)
        {
            try
            {
                OperationHost.LockEntity(9019, DestinationWeb.ID, "", IgnoreEvent, ForceAdded);
                OperationHost.LockEntity(9019, DestinationWeb.ID, DestinationWeb.SPWeb.Title.ToString(), IgnoreEvent, ForceAdded);

            }
            catch
            {
                //Do nothing we tried.
            }
        }

        /// <summary>
        /// Publish-server overload: both locks carry the site-collection and web IDs plus the
        /// target server, and exceptions do not reach the caller.
        /// </summary>
        public static void Lock(ReplicationPackageEvent RepEvent, Web DestinationWeb, Server Server, bool IgnoreEvent, bool ForceAdded)
        {
            try
            {
 
               RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb, "", DestinationWeb.SPWeb.ID, IgnoreEvent, 9019, ForceAdded);
                
                RepEvent.PublishServer.AddItemLock(RepEvent, Server, DestinationWeb.Site.SPSite.ID, DestinationWeb, DestinationWeb.SPWeb.Title.ToString(), DestinationWeb.SPWeb.ID, IgnoreEvent, 9019, ForceAdded);

            }
            catch
            {
                //Do nothing we tried.
            }
        }

        public override void AddEvent(SPPublishServer PublishServer, ReplicationMap Map, List<Server> Servers, Guid EventGroupId, int EventId, bool AddIfExists, bool ForceAdd, string QueueSetName, EventSettings EventSettings, Guid ClassificationId)
        {
            base.AddEvent(PublishServer, Map, Servers, EventGroupId, EventId, AddIfExists, ForceAdd, QueueSetName, EventSettings, ClassificationId);
        }
    }
}
