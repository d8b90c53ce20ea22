/*
 * Extends document library item mapping for data connection items. After the base fields,
 * Serialize stores the whole new entity under one key. Deserialize reads that stored object and
 * copies its select, update, WSDL and connection-type settings onto the new entity that the base
 * call put on the event.
 */
using System;
using System.Collections;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class DataConnectionLibraryItemEntityMapper : DocLibItemEntityMapper
    {
        #region Static Fields
        private const string DATA_CONNECTION_LIBRARY_ITEM = @"_dataConnectionLibraryItem";
        #endregion

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            base.Serialize(Event, Fields);

            DataConnectionLibraryItemEntity oldEntity = (DataConnectionLibraryItemEntity)Event.OldEntity;
            DataConnectionLibraryItemEntity newEntity = (DataConnectionLibraryItemEntity)Event.NewEntity;

            // This key is written even when the new entity is null, in which case it maps to null.
            Fields[DATA_CONNECTION_LIBRARY_ITEM] = newEntity;
        }

        /// <summary>
        /// The base call must come first, because it puts the entity on the event that the copied
        /// settings are written to.
        /// </summary>
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, System.Type DeserializedEntityType)
        {
            base.Deserialize(Event, Fields, DeserializedEntityType);

            DataConnectionLibraryItemEntity oldEntity = (DataConnectionLibraryItemEntity)Event.OldEntity;
            DataConnectionLibraryItemEntity newEntity = (DataConnectionLibraryItemEntity)Event.NewEntity;
            DataConnectionLibraryItemEntity dataConnectionLibraryItemEntity = getField<DataConnectionLibraryItemEntity>(Fields, DATA_CONNECTION_LIBRARY_ITEM);
            // When the key is missing or null, the new entity keeps only what the base mapper
            // restored. Otherwise the nine settings are copied one by one onto it rather than
            // replacing it, so the base fields already set on it stay intact.
            if (dataConnectionLibraryItemEntity != null)
            {
                newEntity.SelectCommandListTitle = dataConnectionLibraryItemEntity.SelectCommandListTitle;
                newEntity.SelectCommandWebUrl = dataConnectionLibraryItemEntity.SelectCommandWebUrl;
                newEntity.SelectCommandServiceUrl = dataConnectionLibraryItemEntity.SelectCommandServiceUrl;
                newEntity.SelectCommandQuery = dataConnectionLibraryItemEntity.SelectCommandQuery;
                newEntity.UpdateCommandServiceUrl = dataConnectionLibraryItemEntity.UpdateCommandServiceUrl;
                newEntity.UpdateSubmitUrl = dataConnectionLibraryItemEntity.UpdateSubmitUrl;
                newEntity.UpdateFolderName = dataConnectionLibraryItemEntity.UpdateFolderName;
                newEntity.WsdlUrl = dataConnectionLibraryItemEntity.WsdlUrl;
                newEntity.ConnectionType = dataConnectionLibraryItemEntity.ConnectionType;
            }
        }

        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.DataConnectionLibraryItemUpdateEvent";
            }
        }
    }
}
