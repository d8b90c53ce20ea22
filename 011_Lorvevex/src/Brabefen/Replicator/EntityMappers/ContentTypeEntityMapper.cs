/*
 * Maps content type events through a Hashtable. The old entity is reduced to its name and content
 * type id, while the new entity is stored whole as one object under a single key. Deserialize
 * builds a fresh old entity of the requested type holding those two values, and puts the stored
 * new object back on the event as it is.
 */
using System;
using System.Collections;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class ContentTypeEntityMapper : EntityMapperBase
    {
        #region Static Fields
        private const string OLD_NAME = @"ContentTypeEvent+_oldName";
        private const string CONTENT_TYPE_ID_STRING = @"ContentTypeEvent+_SPContentTypeIDString";
        private const string CONTENT_TYPE_EVENT = @"ContentTypeEvent+_contentType";
        #endregion

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            Brabefen.Entities.IContentTypeEntity oldEntity = (Brabefen.Entities.IContentTypeEntity)Event.OldEntity;
            Brabefen.Entities.IContentTypeEntity newEntity = (Brabefen.Entities.IContentTypeEntity)Event.NewEntity;


            if (oldEntity != null)
            {
                // Store information we need from old entity
                Fields[OLD_NAME] = oldEntity.EntityName;
                Fields[CONTENT_TYPE_ID_STRING] = oldEntity.ContentTypeId;
            }
            if (newEntity != null)
            {
                Fields[CONTENT_TYPE_EVENT] = newEntity;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, System.Type DeserializedEntityType)
        {
            // Activator.CreateInstance needs DeserializedEntityType to have a public parameterless
            // constructor, and the cast needs that type to implement IContentTypeEntity; otherwise
            // this line throws.
            Brabefen.Entities.IContentTypeEntity oldEntity = (Brabefen.Entities.IContentTypeEntity)Activator.CreateInstance(DeserializedEntityType);
            Brabefen.Entities.IContentTypeEntity newEntity = (Brabefen.Entities.IContentTypeEntity)Activator.CreateInstance(DeserializedEntityType);
            Brabefen.Entities.IContentTypeEntity entity = getField<Brabefen.Entities.IContentTypeEntity>(Fields, CONTENT_TYPE_EVENT);

            if (oldEntity != null)
            {
                oldEntity.EntityName = getField<string>(Fields, OLD_NAME);
                oldEntity.ContentTypeId = getField<string>(Fields, CONTENT_TYPE_ID_STRING);
            }
            // An old entity is set on the event even when Fields holds none of the old-entity
            // keys.
            Event.OldEntity = oldEntity;
            Event.NewEntity = entity;
        }

        public override string EventTypeName
        {
            // The base content type mapper has no event type; the subclasses supply it.
            get { throw new NotImplementedException(); }
        }
    }
}
