/*
 * Maps site-column add events by storing the column's internal name and field definition.
 * Deserialize first lets the base mapper create the column entity with its ID and name, then fills
 * in the internal name and field. SiteColumnUpdateEntityMapper inherits this mapping.
 */
using System;

using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;
using System.Collections;

namespace Brabefen.Replicator.EntityMappers
{
    class SiteColumnAddEntityMapper : SiteColumnEntityMapper
    {
        private const string INTERNAL_NAME = "_internalName";
        private const string FIELD = "_field";

        /// <summary>
        /// Replaces the base Serialize instead of extending it; the internal name is taken from the
        /// old column, and from the new column only when there is no old one.
        /// </summary>
        public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
        {
            SiteColumnEntity oldSPSiteColumn = (SiteColumnEntity)Event.OldEntity;
            SiteColumnEntity newSPSiteColumn = (SiteColumnEntity)Event.NewEntity;

            if (oldSPSiteColumn != null)
            {
                Fields[INTERNAL_NAME] = oldSPSiteColumn.InternalName;
            }

            if (newSPSiteColumn != null)
            {
                if (oldSPSiteColumn == null)
                    Fields[INTERNAL_NAME] = newSPSiteColumn.InternalName;

                Fields[FIELD] = newSPSiteColumn.Field;
            }
        }

        public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
        {
            // The base places one instance on both OldEntity and NewEntity, so the two blocks
            // below write the same object.
            base.Deserialize(Event, Fields, DeserializedEntityType);

            SiteColumnEntity oldSPSiteColumn = (SiteColumnEntity)Event.OldEntity;
            SiteColumnEntity newSPSiteColumn = (SiteColumnEntity)Event.NewEntity;

            Brabefen.Entities.IMetadataEntity spColumn = this.getField<Brabefen.Entities.IMetadataEntity>(Fields, FIELD);
            // A stored value that is not a Field becomes null here.
            Brabefen.EntityOperations.SOM.FieldTypes.Field field = spColumn is Brabefen.EntityOperations.SOM.FieldTypes.Field ? (Brabefen.EntityOperations.SOM.FieldTypes.Field)spColumn : null;

            string internalName = this.getField<string>(Fields, INTERNAL_NAME);
            // Fallback name when no internal name was stored: the field's internal name, else its
            // Name; for example an empty internal name and a field named "Title" give "Title", and
            // no field gives an empty string.
            string columnName = field != null ? !string.IsNullOrEmpty(field.InternalName) ? field.InternalName : field.Name : string.Empty;

            if (oldSPSiteColumn != null)
            {
                oldSPSiteColumn.InternalName = !string.IsNullOrEmpty(internalName)
                    ? internalName
                    : columnName;
                oldSPSiteColumn.Field = field;
            }
            if (newSPSiteColumn != null)
            {
                newSPSiteColumn.InternalName = !string.IsNullOrEmpty(internalName)
                    ? internalName
                    : columnName;
                newSPSiteColumn.Field = field;
            }
        }

        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.SiteColumnAdd";
            }
        }
    }
}
