/*
 * Converts the site entities on a ControllerEvent to and from a Hashtable of named fields for
 * site-add events. Serialize reads the old and new ReplicatorSiteEntity from the event and writes
 * their site and root-web values under the key constants. Deserialize builds a fresh old and new
 * site from the same keys and puts them back on the event, replacing what was there. Both methods
 * must agree on each key string and on the value type stored under it. SiteBackupEntityMapper and
 * SiteUpdateEntityMapper inherit this mapping.
 */
using System;
using System.Collections;

using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

using Brabefen.Replicator;

namespace Brabefen.Replicator.EntityMappers
{
    class SiteAddEntityMapper : EntityMapperBase
    {
        /// <summary>
        /// Key strings shared by Serialize and Deserialize; renaming one means fields written under
        /// the old string are no longer found.
        /// </summary>
        private const string OWNER = "_owner";
        private const string SECONDARDY_OWNER = "_secondaryOwner";
        private const string COMPATIBILITY_LEVEL = "_compatibilityLevel";
        private const string HOST_HEADER_URL = "_hostHeaderURL";
        private const string PORTAL_URL = "_portalUrl";
        private const string PORTAL_NAME = "_portalName";
        private const string UI_VERSION_CONFIGURATION = "_uiVersionConfigurationEnabledSite";

        private const string URL_PATH = "_urlPath";

        private const string SITECOLLECTION_ADMINS = "_siteCollectionAdmins";
        private const string FEATURES = "_siteFeatures";

        /// <summary>
        /// Keys prefixed WEB_ hold values of the site's root web, not of the site itself.
        /// </summary>
        private const string WEB_LCID = "_lcid";
        private const string WEB_LANGUAGE = "_language";
        private const string WEB_TEMPLATE = "_webTemplate";
        private const string WEB_DESCRIPTION = "_webDescription";
        private const string WEB_TITLE = "_webTitle";
        private const string WEB_THEME = "_webTheme";
        private const string WEB_UI_VERSION_CONFIGURATION = "_uiVersionConfigurationEnabled";
        private const string WEB_FEATURES = "_webFeatures";
        private const string WEB_UI_VERSION = "_uiVersion";

        #region Abstract class members

        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.SiteAddEvent"; }
        }

        /// <summary>
        /// The casts throw InvalidCastException if either entity is some other type, but either may
        /// be null.
        /// </summary>
        public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
        {
            ReplicatorSiteEntity oldSPSite = (ReplicatorSiteEntity)Event.OldEntity;
            ReplicatorSiteEntity newSPSite = (ReplicatorSiteEntity)Event.NewEntity;

            // Url, host header and title are taken from the old site, or from the new site when
            // there is no old site.
            if (oldSPSite != null)
            {
                // The old site's RootWeb is read without a null check, so an old site must carry a
                // root web here.
                Fields[URL_PATH] = oldSPSite.Url;
                Fields[HOST_HEADER_URL] = oldSPSite.HostHeaderUrl;
                Fields[WEB_TITLE] = oldSPSite.RootWeb.Title;
            }
            else if (newSPSite != null)
            {
                Fields[URL_PATH] = newSPSite.Url;
                Fields[HOST_HEADER_URL] = newSPSite.HostHeaderUrl;
                if (newSPSite.RootWeb != null)
                {
                    Fields[WEB_TITLE] = newSPSite.RootWeb.Title;
                }
            }

            // Owner, portal, administrator, feature and root-web values come only from the new
            // site; with no new site, at most the URL, host header and title are written.
            if (newSPSite != null)
            {
                Fields[OWNER] = newSPSite.Owner;
                Fields[SECONDARDY_OWNER] = newSPSite.SecondaryOwner;
                Fields[COMPATIBILITY_LEVEL] = newSPSite.CompatibilityLevel;
                Fields[PORTAL_URL] = newSPSite.PortalUrl;
                Fields[PORTAL_NAME] = newSPSite.PortalName;
                Fields[UI_VERSION_CONFIGURATION] = newSPSite.UIVersionConfigurationEnabled;

                // The administrators key is written only for a non-empty array, so Deserialize
                // sees a missing key for both a null and an empty array.
                if (newSPSite.Administrators != null && newSPSite.Administrators.Length > 0)
                {
                    ArrayList column = new ArrayList();
                    // The foreach casts each element to ReplicatorUserEntity, so an element of any
                    // other type throws here.
                    foreach (ReplicatorUserEntity user in newSPSite.Administrators)
                    {
                        column.Add(user);
                    }
                    Fields[SITECOLLECTION_ADMINS] = column;
                }

                if (newSPSite.Features != null)
                {
                    // Copies the feature IDs into an ArrayList, which Deserialize turns back into
                    // a Guid array.
                    ArrayList features = new ArrayList(newSPSite.Features);
                    Fields[FEATURES] = features;
                }

                // Without a root web none of the WEB_ keys below are written.
                if (newSPSite.RootWeb != null)
                {
                    Fields[WEB_LCID] = newSPSite.RootWeb.LCID;
                    Fields[WEB_LANGUAGE] = newSPSite.RootWeb.Language;
                    Fields[WEB_TEMPLATE] = newSPSite.RootWeb.Template;
                    Fields[WEB_DESCRIPTION] = newSPSite.RootWeb.Description;
                    Fields[WEB_THEME] = newSPSite.RootWeb.Theme;
                    Fields[WEB_UI_VERSION_CONFIGURATION] = newSPSite.RootWeb.UIVersionConfigurationEnabled;
                    Fields[WEB_UI_VERSION] = newSPSite.RootWeb.UIVersion;

                    if (newSPSite.RootWeb.Features != null)
                    {
                        ArrayList features = new ArrayList(newSPSite.RootWeb.Features);
                        Fields[WEB_FEATURES] = features;
                    }
                }
            }
        }

        /// <summary>
        /// DeserializedEntityType is not used: the result is always a pair of ReplicatorSiteEntity
        /// objects. Each gets its own root web so the root-web assignments below never dereference
        /// null, and each gets a new random EntityId, so the ID does not survive the round trip.
        /// </summary>
        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            ReplicatorSiteEntity oldSPSite = new ReplicatorSiteEntity();
            ReplicatorSiteEntity newSPSite = new ReplicatorSiteEntity();

            oldSPSite.RootWeb = new ReplicatorWebEntity();
            oldSPSite.EntityId = Guid.NewGuid();

            newSPSite.RootWeb = new ReplicatorWebEntity();
            newSPSite.EntityId = Guid.NewGuid();

            // The old site gets back only the URL, host header and title, the same values
            // Serialize took from the old site.
            oldSPSite.Url = this.getField<string>(Fields, URL_PATH);
            oldSPSite.HostHeaderUrl = this.getField<bool>(Fields, HOST_HEADER_URL);
            oldSPSite.RootWeb.Title = this.getField<string>(Fields, WEB_TITLE);

            newSPSite.Url = this.getField<string>(Fields, URL_PATH);
            newSPSite.HostHeaderUrl = this.getField<bool>(Fields, HOST_HEADER_URL);
            newSPSite.Owner = this.getField<ReplicatorUserEntity>(Fields, OWNER);
            newSPSite.CompatibilityLevel = this.getField<int>(Fields, COMPATIBILITY_LEVEL);
            newSPSite.PortalUrl = this.getField<string>(Fields, PORTAL_URL);
            newSPSite.PortalName = this.getField<string>(Fields, PORTAL_NAME);
            newSPSite.UIVersionConfigurationEnabled = this.getField<bool>(Fields, UI_VERSION_CONFIGURATION);

            newSPSite.SecondaryOwner = this.getField<ReplicatorUserEntity>(Fields, SECONDARDY_OWNER);
            // Administrators stay unset when the list is missing or empty; ToArray with an element
            // type throws InvalidCastException if any item is not a ReplicatorUserEntity.
            ArrayList fieldColumn = this.getField<ArrayList>(Fields, SITECOLLECTION_ADMINS);
            if (fieldColumn != null && fieldColumn.Count > 0)
            {
                newSPSite.Administrators = (ReplicatorUserEntity[])fieldColumn.ToArray(typeof(ReplicatorUserEntity));
            }

            // Site features are restored only for a non-empty list and must all be Guid values for
            // ToArray to succeed.
            ArrayList features = getField<ArrayList>(Fields, FEATURES);
            if (features != null && features.Count > 0)
            {
                newSPSite.Features = (Guid[])features.ToArray(typeof(Guid));
            }

            newSPSite.RootWeb.Title = this.getField<string>(Fields, WEB_TITLE);
            newSPSite.RootWeb.LCID = getField<uint>(Fields, WEB_LCID);
            newSPSite.RootWeb.Language = getField<uint>(Fields, WEB_LANGUAGE);
            newSPSite.RootWeb.Template = this.getField<string>(Fields, WEB_TEMPLATE);
            newSPSite.RootWeb.Description = this.getField<string>(Fields, WEB_DESCRIPTION);
            newSPSite.RootWeb.Theme = this.getField<string>(Fields, WEB_THEME);
            newSPSite.RootWeb.UIVersionConfigurationEnabled = this.getField<bool>(Fields, WEB_UI_VERSION_CONFIGURATION);
            newSPSite.RootWeb.UIVersion = this.getField<int>(Fields, WEB_UI_VERSION);
            // A UI version of 0 is stored as int.MinValue instead; for example a field holding 0
            // ends up as int.MinValue, while 4 stays 4.
            if (newSPSite.RootWeb.UIVersion == 0)
            {
                newSPSite.RootWeb.UIVersion = int.MinValue;
            }
            ArrayList webFeatures = this.getField<ArrayList>(Fields, WEB_FEATURES);
            if (webFeatures != null && webFeatures.Count > 0)
            {
                newSPSite.RootWeb.Features = (Guid[])webFeatures.ToArray(typeof(Guid));
            }

            // Both entities on the event are replaced by the newly built ones.
            Event.OldEntity = oldSPSite;
            Event.NewEntity = newSPSite;
        }
        #endregion
    }
}
