/*
 * Extends the site-add mapping for site-update events. Serialize and Deserialize run the base
 * mapping first, then write the URL and portal values again and add the portal URL field. The
 * private constants repeat the base class's key strings, because those are private there, so both
 * classes read and write the same keys.
 */
using System;

using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using System.Collections;

namespace Brabefen.Replicator.EntityMappers
{
    class SiteUpdateEntityMapper : SiteAddEntityMapper
    {
        private const string PORTAL_URL = "_portalUrl";
        private const string PORTAL_NAME = "_portalName";
        private const string URL_PATH = "_urlPath";
        /// <summary>
        /// The only key here that the base mapping does not handle.
        /// </summary>
        private const string PORTAL_URL_FIELD = "_portalUrlField";

        #region Abstract class members

        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.SiteUpdateEvent"; }
        }

        public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
        {
            // Runs after the base, so values written here replace the base's; with no old site,
            // the URL the base took from the new site remains.
            base.Serialize(Event, Fields);
            ReplicatorSiteEntity oldSPSite = (ReplicatorSiteEntity)Event.OldEntity;
            ReplicatorSiteEntity newSPSite = (ReplicatorSiteEntity)Event.NewEntity;

            if (oldSPSite != null)
            {
                Fields[URL_PATH] = oldSPSite.Url;
            }

            if (newSPSite != null)
            {
                Fields[PORTAL_URL] = newSPSite.PortalUrl;
                Fields[PORTAL_NAME] = newSPSite.PortalName;
                // Portal URL and name repeat what the base wrote; the portal URL field is added
                // only here.
                Fields[PORTAL_URL_FIELD] = newSPSite.PortalUrlField;
            }
        }

        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            // The base always sets non-null ReplicatorSiteEntity objects on the event, so the
            // casts and assignments below cannot hit null.
            base.Deserialize(Event, Fields, DeserializedEntityType);
            ReplicatorSiteEntity oldSPSite = (ReplicatorSiteEntity)Event.OldEntity;
            ReplicatorSiteEntity newSPSite = (ReplicatorSiteEntity)Event.NewEntity;

            oldSPSite.Url = this.getField<string>(Fields, URL_PATH);

            newSPSite.Url = this.getField<string>(Fields, URL_PATH);
            newSPSite.PortalUrl = this.getField<string>(Fields, PORTAL_URL);
            newSPSite.PortalName = this.getField<string>(Fields, PORTAL_NAME);
            newSPSite.PortalUrlField = this.getField<SPUrlEntity>(Fields, PORTAL_URL_FIELD);

            Event.OldEntity = oldSPSite;
            Event.NewEntity = newSPSite;
        }
        #endregion
    }
}
