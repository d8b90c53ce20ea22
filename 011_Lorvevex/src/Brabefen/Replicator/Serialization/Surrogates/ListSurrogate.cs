/*
 * Writes a ReplicatorListEntity as twelve named values under the legacy list type and assembly
 * names, and reads those values back into a newly built entity. The string constants are the keys
 * shared by both methods, so a key changed on one side breaks reading on the other. Eight keys are
 * required on read, but the remaining four may be absent, so streams that lack those settings
 * still load.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    /// <summary>
    /// Writes a ReplicatorListEntity under the legacy Lorvevex List type name and reads it back
    /// into a new entity.
    /// </summary>
    internal class ListSurrogate : ISerializationSurrogate
    {
        private const string DOCUMENT_TEMPLATE_URL = "_documentTemplateUrl";
        private const string SEND_TO_LOCATION_NAME = "_sendToLocationName";
        private const string SEND_TO_LOCATION_URL = "_sendToLocationUrl";
        private const string DEFAULT_ITEM_OPEN = "_defaultItemOpen";
        private const string NO_CRAWL = "_noCrawl";
        private const string EXCLUDE_FROM_OFFLINE_CLIENT = "_excludeFromOfflineClient";
        /// <summary>
        /// Readers match on this exact key string, which differs from the property name, so
        /// renaming it would break reading of streams already written with it.
        /// </summary>
        private const string IS_SITE_ASSETS_LIBRARY = "_isSiteAssetLibrary";
        private const string NAVIGATE_FOR_FORMS_PAGES = "_navigateForFormsPages";
        private const string DISABLE_GRID_EDITING = "_disableGridEditing";
        private const string ON_QUICK_LAUNCH = "_onQuickLaunch";
        private const string CREATED = "_created";
        private const string LIST_TITLE = "_listTitle";


        #region ISerializationSurrogate Members

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            // Type and assembly names are overridden so readers see the legacy Lorvevex list type.
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.List";
            info.AssemblyName = "Lorvevex.Replicator";
            // SerializationInfo looks values up by key on read, so the order of these AddValue
            // calls does not matter.
            Entities.ReplicatorListEntity list = (Entities.ReplicatorListEntity)obj;

            info.AddValue(DOCUMENT_TEMPLATE_URL, list.DocumentTemplateURL);
            info.AddValue(SEND_TO_LOCATION_NAME, list.SendToLocationName);
            info.AddValue(SEND_TO_LOCATION_URL, list.SendToLocationUrl);
            info.AddValue(DEFAULT_ITEM_OPEN, list.DefaultItemOpen);
            info.AddValue(NO_CRAWL, list.NoCrawl);
            info.AddValue(ON_QUICK_LAUNCH, list.OnQuickLaunch);
            info.AddValue(CREATED, list.Created);
            info.AddValue(LIST_TITLE, list.Title);
            info.AddValue(EXCLUDE_FROM_OFFLINE_CLIENT, list.ExcludeFromOfflineClient);
            info.AddValue(IS_SITE_ASSETS_LIBRARY, list.IsSiteAssetsLibrary);
            info.AddValue(NAVIGATE_FOR_FORMS_PAGES, list.NavigateForFormsPages);
            info.AddValue(DISABLE_GRID_EDITING, list.DisableGridEditing);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // The obj argument is ignored; a new entity is built and returned, and the formatter
            // uses the returned object as the result.
            Entities.ReplicatorListEntity list = new Entities.ReplicatorListEntity();


            list.DocumentTemplateURL = info.GetString(DOCUMENT_TEMPLATE_URL);
            list.SendToLocationName = info.GetString(SEND_TO_LOCATION_NAME);
            list.SendToLocationUrl = info.GetString(SEND_TO_LOCATION_URL);
            // DefaultItemOpen is read as a nullable int, so a null written by GetObjectData comes
            // back as null.
            list.DefaultItemOpen = (int?)info.GetValue(DEFAULT_ITEM_OPEN, typeof(int?));
            list.NoCrawl = info.GetBoolean(NO_CRAWL);
            list.OnQuickLaunch = info.GetBoolean(ON_QUICK_LAUNCH);
            list.Created = info.GetDateTime(CREATED);
            list.Title = info.GetString(LIST_TITLE);
            // A missing key makes SerializationInfo throw SerializationException; catching it here
            // leaves the property at the value the new entity starts with. The eight reads above
            // have no such guard, so if any of those keys is missing the whole read fails.
            try { list.ExcludeFromOfflineClient = info.GetBoolean(EXCLUDE_FROM_OFFLINE_CLIENT); }
            catch (SerializationException) { }
            try { list.IsSiteAssetsLibrary = info.GetBoolean(IS_SITE_ASSETS_LIBRARY); }
            catch (SerializationException) { }
            try { list.DisableGridEditing = info.GetBoolean(DISABLE_GRID_EDITING); }
            catch (SerializationException) { }
            try { list.NavigateForFormsPages = info.GetBoolean(NAVIGATE_FOR_FORMS_PAGES); }
            catch (SerializationException) { }
            return list;
        }

        #endregion
    }
}
