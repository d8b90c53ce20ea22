/*
 * Adds list-rollup settings to the list item field mapping. After the base ListItemEntityMapper
 * has handled the common item fields, the new entity's master URL, site URL, master list name, URL
 * and name lists, column list and XML query are stored under extra keys and read back onto it. The
 * old entity contributes nothing beyond what the base records.
 */
using System.Collections;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class BambooListRollupListItemEntityMapper : ListItemEntityMapper
    {

        #region Static Fields

        private const string PPURLFIELD_LMASTER_URL = @"_ppUrlFieldLMasterURL";
        private const string PPURLFIELD_LR_SITE_URL = @"_ppUrlFieldLRSiteURL";
        private const string MASTER_LIST_NAME = @"_MasterListName";
        private const string EXCLUDE_LIST_URLS = @"_ExcludeListURLs";
        private const string LIST_NAMES = @"_ListNames";
        private const string LOAD_EXCLUDE_URLS = @"_LoadExcludeUrls";
        private const string LR_COLUMNS = @"_LRColumns";
        private const string XML_QUERY = @"_XMLQuery";

        #endregion

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            // The base runs first, so the common item fields are already in Fields before the
            // rollup keys are added.
            base.Serialize(Event, Fields);
            // Both casts require the event's entities to be BambooListRollupListItemEntity or
            // null; any other type throws InvalidCastException.
            BambooListRollupListItemEntity oldEntity = (BambooListRollupListItemEntity)Event.OldEntity;
            BambooListRollupListItemEntity newEntity = (BambooListRollupListItemEntity)Event.NewEntity;

            if (newEntity != null)
            {
                Fields[PPURLFIELD_LMASTER_URL] = newEntity.UrlFieldLMasterURL;
                Fields[PPURLFIELD_LR_SITE_URL] = newEntity.UrlFieldLRSiteURL;
                Fields[MASTER_LIST_NAME] = newEntity.MasterListName;
                Fields[EXCLUDE_LIST_URLS] = newEntity.ExcludeListURLs;
                Fields[LIST_NAMES] = newEntity.ListNames;
                Fields[LOAD_EXCLUDE_URLS] = newEntity.LoadExcludeUrls;
                Fields[LR_COLUMNS] = newEntity.LRColumns;
                Fields[XML_QUERY] = newEntity.XMLQuery;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, System.Type DeserializedEntityType)
        {
            // The entities read below are the ones on the event after the base call, so this call
            // must come first for the rollup fields to land on the deserialized entity.
            base.Deserialize(Event, Fields, DeserializedEntityType);
            BambooListRollupListItemEntity oldEntity = (BambooListRollupListItemEntity)Event.OldEntity;
            BambooListRollupListItemEntity newEntity = (BambooListRollupListItemEntity)Event.NewEntity;

            if (newEntity != null)
            {
                newEntity.UrlFieldLMasterURL = getField<SPUrlEntity>(Fields, PPURLFIELD_LMASTER_URL);
                newEntity.UrlFieldLRSiteURL = getField<SPUrlEntity>(Fields, PPURLFIELD_LR_SITE_URL);
                newEntity.MasterListName = getField<string>(Fields, MASTER_LIST_NAME);
                // The four lists are stored and restored as ArrayList values, each under its own
                // key.
                newEntity.ExcludeListURLs = getField<System.Collections.ArrayList>(Fields, EXCLUDE_LIST_URLS);
                newEntity.ListNames = getField<System.Collections.ArrayList>(Fields, LIST_NAMES);
                newEntity.LoadExcludeUrls = getField<System.Collections.ArrayList>(Fields, LOAD_EXCLUDE_URLS);
                newEntity.LRColumns = getField<System.Collections.ArrayList>(Fields, LR_COLUMNS);
                newEntity.XMLQuery = getField<string>(Fields, XML_QUERY);
            }
        }

        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.BambooListRollupListItemUpdateEvent";
            }
        }
    }
}
