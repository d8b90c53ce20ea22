/*
 * Adds three document library settings (template URL, template file name and metadata promotion
 * flag) to the list add mapping. The base list fields are handled first, and only the new entity
 * carries the extra values.
 */
using System.Collections;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class DocLibAddEntityMapper : ListAddEntityMapper
    {
        #region Static Fields
        private const string DOC_TEMPLATE_URL = @"_docTemplateURL";
        private const string TEMPLATE_FILE_NAME = @"_templateFileName";
        private const string ENABLE_METADATA_PROMOTION = @"_enableMetadataPromotion";
        #endregion

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            base.Serialize(Event, Fields);

            ReplicatorListEntity newEntity = (ReplicatorListEntity)Event.NewEntity;

            if (newEntity != null)
            {
                Fields[DOC_TEMPLATE_URL] = newEntity.DocumentTemplateURL;
                Fields[TEMPLATE_FILE_NAME] = newEntity.TemplateFileName;
                Fields[ENABLE_METADATA_PROMOTION] = newEntity.EnableMetadataPromotion;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, System.Type DeserializedEntityType)
        {
            // The base call runs first because it places the new entity on the event that these
            // settings are written to.
            base.Deserialize(Event, Fields, DeserializedEntityType);
            ReplicatorListEntity newEntity = (ReplicatorListEntity)Event.NewEntity;

            if (newEntity != null)
            {
                newEntity.DocumentTemplateURL = getField<string>(Fields, DOC_TEMPLATE_URL);
                newEntity.TemplateFileName = getField<string>(Fields, TEMPLATE_FILE_NAME);
                // Values are read with getField under the same keys Serialize wrote, so both
                // methods must keep the key constants in step.
                newEntity.EnableMetadataPromotion = getField<bool>(Fields, ENABLE_METADATA_PROMOTION);
            }
        }

        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.DocLibAddEvent";
            }
        }
    }
}
