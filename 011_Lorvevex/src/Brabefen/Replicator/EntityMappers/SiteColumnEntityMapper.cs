/*
 * Base mapping for site-column events, round-tripping only the column name under one key.
 * Deserialize creates a single entity of the requested type and places it on both OldEntity and
 * NewEntity; subclasses call it first and extend it.
 */
using System;

using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using System.Collections;

namespace Brabefen.Replicator.EntityMappers
{
    class SiteColumnEntityMapper : EntityMapperBase
    {
        /// <summary>
        /// Protected so subclasses can use the same key.
        /// </summary>
        protected const string NAME = "SiteColumnEvent+_name";

        public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
        {
            SiteColumnEntity oldSPSiteColumn = (SiteColumnEntity)Event.OldEntity;

            if (oldSPSiteColumn != null)
            {
                Fields[NAME] = oldSPSiteColumn.EntityName;
            }
        }

        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            // The entity ID comes from the event's EventID, not from a serialized field.
            IEntity spSiteColumn = (IEntity)Activator.CreateInstance(DeserializedEntityType);

            // An instance of another type is still put on the event, only without ID or name.
            if (spSiteColumn is SiteColumnEntity)
            {
                SiteColumnEntity column = (SiteColumnEntity)spSiteColumn;

                column.EntityId = Event.EventID;
                column.EntityName = this.getField<string>(Fields, NAME);
            }

            Event.OldEntity = spSiteColumn;
            Event.NewEntity = spSiteColumn;
        }


        public override string EventTypeName
        {
            get { throw new NotImplementedException(); }
        }
    }
}
