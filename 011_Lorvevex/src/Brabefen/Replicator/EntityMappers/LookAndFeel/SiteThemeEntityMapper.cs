/*
 * Converts a web entity's site theme to a field table and back. Serialize stores both the theme
 * object and its name. Deserialize restores the object into an entity built from
 * DeserializedEntityType, and assigns the result to both sides of the event.
 */
namespace Brabefen.Replicator.EntityMappers.LookAndFeel
{
    using System;
    using System.Collections;
    using Brabefen.Entities;
    using Brabefen.Replicator.Entities;
    using Brabefen.Replicator.Entities.LookAndFeel;
    using Lorvevex.Replicator.EventHandlers;

    internal class SiteThemeEntityMapper : EntityMapperBase
    {
        private const string THEME = "_Theme";
        private const string PP_SITE_THEME = "_ppSiteTheme";

        public override string EventTypeName
        {
            get { return "Lorvevex.PresentationPublisher.EventHandlers.SiteThemeUpdateEvent"; }
        }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            ReplicatorWebEntity oldSiteTheme = (ReplicatorWebEntity) Event.OldEntity;
            ReplicatorWebEntity newSiteTheme = (ReplicatorWebEntity) Event.NewEntity;

            // Writes nothing when the new entity or its theme is missing.
            if (newSiteTheme != null && newSiteTheme.SiteTheme != null)
            {
                Fields[THEME] = newSiteTheme.SiteTheme.EntityName;
                // The whole theme object is stored, not only its name.
                Fields[PP_SITE_THEME] = newSiteTheme.SiteTheme;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // DeserializedEntityType must create a ReplicatorWebEntity, or the cast below throws.
            IEntity entity = (IEntity) Activator.CreateInstance(DeserializedEntityType);

            ReplicatorWebEntity webEntity = (ReplicatorWebEntity) entity;

            webEntity.SiteTheme = getField<SiteThemeEntity>(Fields, PP_SITE_THEME);

            // The stored name is only a fallback. It fills EntityName when the restored theme has
            // none, and it is ignored when no theme object was restored.
            if (webEntity.SiteTheme != null && String.IsNullOrEmpty(webEntity.SiteTheme.EntityName))
            {
                webEntity.SiteTheme.EntityName = getField<string>(Fields, THEME);
            }

            // Both sides of the event refer to the same entity.
            Event.OldEntity = webEntity;
            Event.NewEntity = webEntity;
        }
    }
}
