/*
 * Extends the document library item mapping with the form's relink flag, which is written after
 * the base fields and read back after the base entities are built. The new entity must be a
 * FormLibraryItemEntity or null, because it is cast directly. A missing flag reads as false.
 */
using System;
using System.Collections;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.EntityMappers
{
    internal class FormLibraryItemEntityMapper : DocLibItemEntityMapper
    {
        private const string RELINK_FORM = "_relinkForm";

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            base.Serialize(Event, Fields);
            FormLibraryItemEntity newFormLibItem = (FormLibraryItemEntity)Event.NewEntity;

            if (newFormLibItem != null)
            {
                Fields[RELINK_FORM] = newFormLibItem.RelinkForm;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            base.Deserialize(Event, Fields, DeserializedEntityType);

            FormLibraryItemEntity newEntity = (FormLibraryItemEntity)Event.NewEntity;

            if (newEntity != null)
            {
                newEntity.RelinkForm = getField<bool>(Fields, RELINK_FORM);
            }
        }
    }
}
