/*
 * Maps replication map and map family events to and from a Hashtable of fields, with four mappers
 * covering the update, delete, family and family-delete event types. The update and family mappers
 * store the whole object under one key and, on reading, assign it to both OldEntity and NewEntity.
 * The delete mappers store only identifying values and, on reading, build a bare object carrying
 * them as OldEntity. Serialize takes the family mapper's object from NewEntity and the other three
 * mappers' objects from OldEntity.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.ReplicationMaps;

namespace Brabefen.Replicator.EntityMappers
{
    internal class ReplicationMapEntityMapper: EntityMapperBase
    {
        // Members
        private const String MAP = "_repMap";
        private const String MAP_ID = "_replicationMapID";

        #region Methods

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            // Nothing is written when OldEntity is null, leaving the field set empty for this
            // mapper.
            ReplicationMap map = (ReplicationMap)Event.OldEntity;
            if (map != null)
            {
                Fields[MAP] = map;
                Fields[MAP_ID] = map.ID;
            }
        }

        // Deserialize
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // Both entities are filled from the same key, so after reading, old and new describe
            // the same map.
            Event.OldEntity = getField<ReplicationMap>(Fields, MAP);
            Event.NewEntity = getField<ReplicationMap>(Fields, MAP);
        }
        #endregion

        #region Properties
        #region EventTypeName
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.ReplicationMapUpdateEvent"; }
        }
        #endregion
        #endregion
    }

    internal class ReplicationMapFamilyDeleteEntityMapper : EntityMapperBase
    {
        // Members
        private const String FAMILY_ID = "_mapFamilyId";

        #region Methods
        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
           ReplicationMapFamily abandonedDelete = (ReplicationMapFamily)Event.OldEntity;

           if (abandonedDelete != null)
           {
               // Only the family id travels for a delete; the rest of the family object is not
               // written.
               Fields[FAMILY_ID] = abandonedDelete.Id;
           }
        }

        // Deserialize
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
           // GetSafeUninitializedObject creates the family without running any constructor, so
           // only the Id set next carries a value and every other field keeps its type default.
           ReplicationMapFamily fam = (ReplicationMapFamily)FormatterServices.GetSafeUninitializedObject(typeof(ReplicationMapFamily));
           fam.Id = getField<Guid>(Fields, FAMILY_ID);
           Event.OldEntity = fam;
        }
        #endregion

        #region Properties
        #region EventTypeName
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.ReplicationMapFamilyDeleteEvent"; }
        }
        #endregion
        #endregion
    }

    internal class ReplicationMapFamilyEntityMapper : EntityMapperBase
    {
        // Members
        private const String FAMILY = "_family";
        private const String SOURCE_LOCAL_FAMLIY_ID = "_sourceLocalFamilyId";

        #region Methods
        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            ReplicationMapFamily abandonedRest = (ReplicationMapFamily)Event.NewEntity;
            if (abandonedRest != null)
            {
               Fields[FAMILY] = abandonedRest;
               // The local family id is also stored on its own and written back onto NewEntity
               // after reading, so it takes precedence over whatever the stored family holds.
               Fields[SOURCE_LOCAL_FAMLIY_ID] = abandonedRest.LocalFamilyId;
            }
        }

        // Deserialize
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            Event.OldEntity = getField<ReplicationMapFamily>(Fields, FAMILY);
            Event.NewEntity = getField<ReplicationMapFamily>(Fields, FAMILY);
            ((ReplicationMapFamily)Event.NewEntity).LocalFamilyId = getField<Guid>(Fields, SOURCE_LOCAL_FAMLIY_ID);
        }
        #endregion

        #region Properties
        #region EventTypeName
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.ReplicationMapFamilyEvent"; }
        }
        #endregion
        #endregion
    }

    internal class ReplicationMapDeleteEntityMapper : EntityMapperBase
    {
        // Members
        private const String MAP_TYPE = "_repMapType";
        private const String MAP_ID = "_replicationMapID";

        #region Methods
        #region Protected
        // Serialize
        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            ReplicationMap ownedItem = (ReplicationMap)Event.OldEntity;
            if (ownedItem != null)
            {
                // The map type is kept so the reader can choose the concrete map class; the id is
                // the only other value carried.
                Fields[MAP_TYPE] = ownedItem.Type;
                Fields[MAP_ID] = ownedItem.ID;
            }
        }

        // Deserialize
        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            ReplicationMap.ReplicationMapType curType = this.getField<ReplicationMap.ReplicationMapType>(Fields, MAP_TYPE);
            ReplicationMap mapRef = null;
            // Each of the five map types maps to one subclass, e.g. SiteCollection gives a
            // SiteReplicationMap; the new object gets only ID and Type.
            switch (curType)
            {
                case ReplicationMap.ReplicationMapType.WebApplication:
                    mapRef = new VirtualServerReplicationMap();
                    break;
                case ReplicationMap.ReplicationMapType.SiteCollection:
                    mapRef = new SiteReplicationMap();
                    break;
                case ReplicationMap.ReplicationMapType.WebSite:
                    mapRef = new WebReplicationMap();
                    break;
                case ReplicationMap.ReplicationMapType.List:
                    mapRef = new ListReplicationMap();
                    break;
                case ReplicationMap.ReplicationMapType.Folder:
                    mapRef = new FolderReplicationMap();
                    break;
            }

            mapRef.ID = this.getField<Guid>(Fields, MAP_ID);
            // Type is set explicitly as well, so the rebuilt map reports the type read from the
            // fields.
            mapRef.Type = curType;
            Event.OldEntity = mapRef;
        }
        #endregion
        #endregion

        #region Properties
        #region EventTypeName
        public override string EventTypeName
        {
            get { return "Lorvevex.Replicator.EventHandlers.ReplicationMapDeleteEvent"; }
        }
        #endregion
        #endregion
    }
}
