/*
 * Turns the master-page and alternate-CSS settings of a web entity into a field table and back.
 * Serialize copies each property of the new entity's SiteMasterPage into Fields under the private
 * key constants. Deserialize reads them back into a fresh SiteMasterPageEntity wrapped in a new
 * ReplicatorWebEntity, and assigns that one object as both the event's old and new entity.
 */
namespace Brabefen.Replicator.EntityMappers.LookAndFeel
{
    using System;
    using System.Collections;
    using Brabefen.Entities;
    using Brabefen.Replicator.Entities;
    using Brabefen.Replicator.Entities.LookAndFeel;
    using Lorvevex.Replicator.EventHandlers;

    internal class SiteMasterPageEntityMapper : EntityMapperBase
    {
        /// <summary>
        /// These key strings are what is written to and read from Fields. Serialize and Deserialize
        /// must use the same set, and renaming one breaks reading of fields written with the old
        /// name.
        /// </summary>
        private const string SITE_URL = "_sourceSiteUrl";
        private const string MASTER_PAGE_URL = "_SourceMasterPageUrl";
        private const string INHERITS_CUSTOM_MASTER_URL = "_InheritsCustomMasterUrl";
        private const string INHERITS_MASTER_URL = "_InheritsMasterUrl";
        private const string ALTERNATE_CSS_URL_USES_ROOT_WEB = "_AlternateCssUrlUsesRootWeb";
        private const string INHERITS_ALTERNATE_CSS_URL = "_InheritsAlternateCssUrl";
        private const string ALTERNATE_CSS_URL_USES_PARENT_WEB = "_AlternateCssUrlUsesParentWeb";
        private const string ALTERNATE_CSS_URL_USES_CURRENT_WEB = "_AlternateCssUrlUsesCurrentWeb";
        private const string CUSTOM_USES_ROOT_WEB = "_CustomUsesRootWeb";
        private const string CUSTOM_USES_PARENT_WEB = "_CustomUsesParentWeb";
        private const string CUSTOM_USES_CURRENT_WEB = "_CustomUsesCurrentWeb";
        private const string USES_CURRENT_WEB = "_UsesCurrentWeb";
        private const string USES_PARENT_WEB = "_UsesParentWeb";
        private const string USES_ROOT_WEB = "_UsesRootWeb";
        private const string ALTERNATE_CSS_URL = "_AlternateCssUrl";
        private const string CUSTOM_MASTER_URL = "_CustomMasterUrl";
        private const string MASTER_URL = "_MasterUrl";

        /// <summary>
        /// Names the event type this mapper converts.
        /// </summary>
        public override string EventTypeName
        {
            get { return "Lorvevex.PresentationPublisher.EventHandlers.SiteMasterPageUpdateEvent"; }
        }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            // Both OldEntity and NewEntity must be non-null ReplicatorWebEntity instances here,
            // because SiteMasterPage is read from each. A different type throws
            // InvalidCastException.
            SiteMasterPageEntity oldSiteMasterPage = ((ReplicatorWebEntity) Event.OldEntity).SiteMasterPage;
            SiteMasterPageEntity newSiteMasterPage = ((ReplicatorWebEntity) Event.NewEntity).SiteMasterPage;

            // With no master-page data on the new entity, nothing is written and Fields is left as
            // it was.
            if (newSiteMasterPage != null)
            {
                Fields[SITE_URL] = newSiteMasterPage.SiteUrl;
                Fields[MASTER_PAGE_URL] = newSiteMasterPage.MasterPageUrl;
                // The flags go in as bool values; Deserialize reads them back through
                // getField<string> and converts the text.
                Fields[INHERITS_CUSTOM_MASTER_URL] = newSiteMasterPage.InheritsCustomMasterUrl;
                Fields[INHERITS_MASTER_URL] = newSiteMasterPage.InheritsMasterUrl;
                Fields[ALTERNATE_CSS_URL_USES_ROOT_WEB] = newSiteMasterPage.AlternateCssUrlUsesRootWeb;
                Fields[INHERITS_ALTERNATE_CSS_URL] = newSiteMasterPage.InheritsAlternateCssUrl;
                Fields[ALTERNATE_CSS_URL_USES_PARENT_WEB] = newSiteMasterPage.AlternateCssUrlUsesParentWeb;
                Fields[ALTERNATE_CSS_URL_USES_CURRENT_WEB] = newSiteMasterPage.AlternateCssUrlUsesCurrentWeb;
                Fields[CUSTOM_USES_ROOT_WEB] = newSiteMasterPage.CustomUsesRootWeb;
                Fields[CUSTOM_USES_PARENT_WEB] = newSiteMasterPage.CustomUsesParentWeb;
                Fields[CUSTOM_USES_CURRENT_WEB] = newSiteMasterPage.CustomUsesCurrentWeb;
                Fields[USES_CURRENT_WEB] = newSiteMasterPage.UsesCurrentWeb;
                Fields[USES_PARENT_WEB] = newSiteMasterPage.UsesParentWeb;
                Fields[USES_ROOT_WEB] = newSiteMasterPage.UsesRootWeb;
                Fields[ALTERNATE_CSS_URL] = newSiteMasterPage.AlternateCssUrl;
                Fields[CUSTOM_MASTER_URL] = newSiteMasterPage.CustomMasterUrl;
                Fields[MASTER_URL] = newSiteMasterPage.MasterUrl;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // DeserializedEntityType must have a public parameterless constructor and implement
            // IEntity, or this line throws.
            IEntity createdEntity = (IEntity) Activator.CreateInstance(DeserializedEntityType);
            SiteMasterPageEntity entity = new SiteMasterPageEntity();
            ReplicatorWebEntity webEntity = new ReplicatorWebEntity();
            entity.SiteUrl = getField<string>(Fields, SITE_URL);
            entity.MasterPageUrl = getField<string>(Fields, MASTER_PAGE_URL);
            // Convert.ToBoolean(string) gives false for null, accepts "True" or "False" in any
            // case, and throws FormatException for other text such as "1".
            entity.InheritsCustomMasterUrl = Convert.ToBoolean(getField<string>(Fields, INHERITS_CUSTOM_MASTER_URL));
            entity.InheritsMasterUrl = Convert.ToBoolean(getField<string>(Fields, INHERITS_MASTER_URL));
            entity.AlternateCssUrlUsesRootWeb = Convert.ToBoolean(getField<string>(Fields, ALTERNATE_CSS_URL_USES_ROOT_WEB));
            entity.InheritsAlternateCssUrl = Convert.ToBoolean(getField<string>(Fields, INHERITS_ALTERNATE_CSS_URL));
            entity.AlternateCssUrlUsesParentWeb = Convert.ToBoolean(getField<string>(Fields, ALTERNATE_CSS_URL_USES_PARENT_WEB));
            entity.AlternateCssUrlUsesCurrentWeb = Convert.ToBoolean(getField<string>(Fields, ALTERNATE_CSS_URL_USES_CURRENT_WEB));
            entity.CustomUsesRootWeb = Convert.ToBoolean(getField<string>(Fields, CUSTOM_USES_ROOT_WEB));
            entity.CustomUsesParentWeb = Convert.ToBoolean(getField<string>(Fields, CUSTOM_USES_PARENT_WEB));
            entity.CustomUsesCurrentWeb = Convert.ToBoolean(getField<string>(Fields, CUSTOM_USES_CURRENT_WEB));
            entity.UsesCurrentWeb = Convert.ToBoolean(getField<string>(Fields, USES_CURRENT_WEB));
            entity.UsesParentWeb = Convert.ToBoolean(getField<string>(Fields, USES_PARENT_WEB));
            entity.UsesRootWeb = Convert.ToBoolean(getField<string>(Fields, USES_ROOT_WEB));
            entity.AlternateCssUrl = getField<string>(Fields, ALTERNATE_CSS_URL);
            entity.CustomMasterUrl = getField<string>(Fields, CUSTOM_MASTER_URL);
            entity.MasterUrl = getField<string>(Fields, MASTER_URL);

            webEntity.SiteMasterPage = entity;
            // Old and new are the same instance, so a change made through either one shows in
            // both.
            Event.OldEntity = webEntity;
            Event.NewEntity = webEntity;
        }
    }
}
