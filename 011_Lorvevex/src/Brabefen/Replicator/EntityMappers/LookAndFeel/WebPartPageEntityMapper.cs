/*
 * Converts a web part page's location, level, contents and user to a field table and back.
 * Serialize takes the location keys from the old page, and the level, whole page object and user
 * from the new page. Deserialize builds separate old and new pages from DeserializedEntityType,
 * and both get the same location. The new page then gets the level, the stored page's contents and
 * connections, and fixed checkout, clear and page-view flags.
 */
namespace Brabefen.Replicator.EntityMappers.LookAndFeel
{
    using System;
    using System.Collections;
    using Brabefen.Entities;
    using Brabefen.Replicator.Entities.LookAndFeel;
    using Lorvevex.Replicator.EventHandlers;

    internal class WebPartPageEntityMapper : EntityMapperBase
    {
        private const string WEB_RELATIVE_URL = "_WebRelativeUrl";
        private const string FILE_LEVEL = "_FileLevel";
        private const string FILE_NAME = "_FileName";
        private const string DIR_NAME = "_DirName";
        private const string WEB_PART_PAGE_FILE = "_WebPartPageFile";
        private const string PAGE_USER = "_PageUser";

        public override string EventTypeName
        {
            get { return "Lorvevex.PresentationPublisher.EventHandlers.WebPartPageUpdateEvent"; }
        }

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            WebPartPageEntity oldWebPartPageFile = (WebPartPageEntity) Event.OldEntity;
            WebPartPageEntity newWebPartPageFile = (WebPartPageEntity) Event.NewEntity;

            // Location comes only from the old page. If there is no old page, these keys are not
            // written.
            if (oldWebPartPageFile != null)
            {
                Fields[WEB_RELATIVE_URL] = oldWebPartPageFile.WebRelativeUrl;
                Fields[FILE_NAME] = oldWebPartPageFile.FileName;
                Fields[DIR_NAME] = oldWebPartPageFile.DirName;
            }
            if (newWebPartPageFile != null)
            {
                Fields[FILE_LEVEL] = newWebPartPageFile.FileLevel;
                // The whole new page is stored so Deserialize can copy its web part list,
                // connections and settings.
                Fields[WEB_PART_PAGE_FILE] = newWebPartPageFile;
                Fields[PAGE_USER] = newWebPartPageFile.User;
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // DeserializedEntityType must be a WebPartPageEntity type. Old and new are distinct
            // instances.
            IEntity oldEntity = (IEntity) Activator.CreateInstance(DeserializedEntityType);
            IEntity newEntity = (IEntity) Activator.CreateInstance(DeserializedEntityType);

            WebPartPageEntity oldWebPartPageEntity = (WebPartPageEntity) oldEntity;
            WebPartPageEntity newWebPartPageEntity = (WebPartPageEntity) newEntity;

            if (oldWebPartPageEntity != null)
            {
                oldWebPartPageEntity.WebRelativeUrl = getField<string>(Fields, WEB_RELATIVE_URL);
                oldWebPartPageEntity.FileName = getField<string>(Fields, FILE_NAME);
                oldWebPartPageEntity.DirName = getField<string>(Fields, DIR_NAME);
                // EntityName is taken from the file name.
                oldWebPartPageEntity.EntityName = oldWebPartPageEntity.FileName;
            }
            if (newWebPartPageEntity != null)
            {
                // The new page also takes the location written from the old page, so both sides
                // share one URL, file and directory.
                newWebPartPageEntity.WebRelativeUrl = getField<string>(Fields, WEB_RELATIVE_URL);
                newWebPartPageEntity.FileName = getField<string>(Fields, FILE_NAME);
                newWebPartPageEntity.DirName = getField<string>(Fields, DIR_NAME);
                newWebPartPageEntity.EntityName = newWebPartPageEntity.FileName;
                // The level is read as an int.
                newWebPartPageEntity.FileLevel = getField<int>(Fields, FILE_LEVEL);

                // The stored page is copied property by property instead of being assigned as the
                // new entity.
                WebPartPageEntity scriptWebPartp = getField<WebPartPageEntity>(Fields, WEB_PART_PAGE_FILE);

                if (scriptWebPartp != null)
                {
                    newWebPartPageEntity.ProcessUnSupportedWebParts = scriptWebPartp.ProcessUnSupportedWebParts;
                    newWebPartPageEntity.WarningMessages = scriptWebPartp.WarningMessages;
                    newWebPartPageEntity.IsWikiPage = scriptWebPartp.IsWikiPage;
                    newWebPartPageEntity.WebPartScope = scriptWebPartp.WebPartScope;
                    // These three flags are copied here but overwritten with fixed values after
                    // the web part loop.
                    newWebPartPageEntity.CheckOutPage = scriptWebPartp.CheckOutPage;
                    newWebPartPageEntity.ClearPage = scriptWebPartp.ClearPage;
                    newWebPartPageEntity.IsPageView = scriptWebPartp.IsPageView;
                    newWebPartPageEntity.FileEntity = scriptWebPartp.FileEntity;
                    newWebPartPageEntity.WebPartListOrdered = scriptWebPartp.WebPartListOrdered;

                    // The list can be null here, so it is checked before enumerating.
                    if (newWebPartPageEntity.WebPartListOrdered != null)
                    foreach (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity webpartEntity in newWebPartPageEntity.WebPartListOrdered)
                    {
                        // Stamps the event's source platform version on web parts that lack an
                        // origin version. Existing values are kept.
                        if (String.IsNullOrEmpty(webpartEntity.OriginPlatformVersion) &&
                            Event.SourceSharePointVersion != null)
                        {
                            webpartEntity.OriginPlatformVersion = Event.SourceSharePointVersion.ToString();
                        }
                    }

                    newWebPartPageEntity.WebPartConnections = scriptWebPartp.WebPartConnections;
                    newWebPartPageEntity.CheckOutPage = true;
                    newWebPartPageEntity.ClearPage = true;
                    // A page converted here is not a view page, unlike one attached by
                    // ViewEntityMapper, which sets IsPageView to true.
                    newWebPartPageEntity.IsPageView = false;
                }
                // The user is read even when no stored page was found.
                newWebPartPageEntity.User = getField<IUserEntity>(Fields, PAGE_USER);
            }
            // The old page keeps only location fields; the new page carries the content.
            Event.OldEntity = oldEntity;
            Event.NewEntity = newEntity;
        }
    }
}
