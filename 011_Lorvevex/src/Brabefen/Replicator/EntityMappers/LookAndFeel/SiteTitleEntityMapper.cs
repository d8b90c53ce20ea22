/*
 * Converts a web entity's title and description to a field table and back. Only the new entity's
 * values are written. On deserialize, they are set on an instance of DeserializedEntityType, which
 * becomes both the old and new entity.
 */
namespace Brabefen.Replicator.EntityMappers.LookAndFeel
{
    using System;
    using System.Collections;
    using Brabefen.Entities;
    using Brabefen.Replicator.Entities;
    using Lorvevex.Replicator.EventHandlers;

    internal class SiteTitleEntityMapper : EntityMapperBase
    {
        private const string TITLE = "_Title";
        private const string DESCRIPTION = "_Description";

        public override string EventTypeName
        {
            get { return "Lorvevex.PresentationPublisher.EventHandlers.SiteTitleUpdateEvent"; }
        }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            ReplicatorWebEntity oldTitle = (ReplicatorWebEntity) Event.OldEntity;
            ReplicatorWebEntity newTitle = (ReplicatorWebEntity) Event.NewEntity;

            // If the new entity is null, nothing is written.
            if (newTitle != null)
            {
                Fields[TITLE] = newTitle.Title;
                Fields[DESCRIPTION] = newTitle.Description;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            IEntity entity = (IEntity) Activator.CreateInstance(DeserializedEntityType);

            // Only the IWebEntity interface is needed here, so any type implementing it can be the
            // target.
            IWebEntity webEntity = (IWebEntity) entity;

            // Title and description are copied as read, with no conversion.
            webEntity.Title = getField<string>(Fields, TITLE);
            webEntity.Description = getField<string>(Fields, DESCRIPTION);

            Event.OldEntity = webEntity;
            Event.NewEntity = webEntity;
        }
    }
}
