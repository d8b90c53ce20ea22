/*
 * Converts a web entity's default page URL to a field table and back. On deserialize, the URL is
 * set on an instance of DeserializedEntityType, which is assigned as both the old and new entity.
 */
namespace Brabefen.Replicator.EntityMappers.LookAndFeel
{
    using System;
    using System.Collections;
    using Brabefen.Entities;
    using Brabefen.Replicator.Entities;
    using Lorvevex.Replicator.EventHandlers;

    internal class SiteWelcomePageEntityMapper : EntityMapperBase
    {
        private const string DEFAULT_PAGE_URL = "_DefaultPageUrl";

        public override string EventTypeName
        {
            get { return "Lorvevex.PresentationPublisher.EventHandlers.SiteWelcomePageUpdateEvent"; }
        }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            ReplicatorWebEntity oldWelcomePage = (ReplicatorWebEntity) Event.OldEntity;
            ReplicatorWebEntity newWelcomePage = (ReplicatorWebEntity) Event.NewEntity;

            // If the new entity is null, no URL is written.
            if (newWelcomePage != null)
            {
                Fields[DEFAULT_PAGE_URL] = newWelcomePage.DefaultPageUrl;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            IEntity entity = (IEntity) Activator.CreateInstance(DeserializedEntityType);

            // DeserializedEntityType must create a ReplicatorWebEntity, or this cast throws.
            ReplicatorWebEntity webEntity = (ReplicatorWebEntity) entity;

            webEntity.DefaultPageUrl =getField<string>(Fields, DEFAULT_PAGE_URL);

            // Old and new refer to one entity.
            Event.OldEntity = webEntity;
            Event.NewEntity = webEntity;
        }
    }
}
