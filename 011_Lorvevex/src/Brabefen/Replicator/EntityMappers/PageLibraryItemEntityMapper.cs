/*
 * Carries page library item updates through the Hashtable field set, on top of the document
 * library item mapping done by the base class. Serialize adds the wiki flag and, when the page has
 * a web part page, wraps that page in a surrogate entity. Deserialize unwraps the surrogate,
 * stamps source platform versions onto the page and its web parts, and attaches the web part page
 * to the new entity.
 */
using System;
using System.Collections;

using Lorvevex.Replicator.EventHandlers;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator;
using LookAndFeel = Brabefen.Replicator.Entities.LookAndFeel;
using PPWebPartPageWrapperSurrogateEntity = Brabefen.Replicator.Serialization.Surrogates.SurrogateEntities.PPWebPartPageWrapperSurrogateEntity;

namespace Brabefen.Replicator.EntityMappers
{
    internal class PageLibraryItemEntityMapper : DocLibItemEntityMapper
    {
        #region Members

        private const String IS_WIKI = "_isWiki";
        /// <summary>
        /// This key is written only when the page has a web part page, so on Deserialize the
        /// wrapper may be absent and is checked for null.
        /// </summary>
        private const String WEB_PART_PAGE_FILE = "DocLibItemEvent+_WebPartPageFile";

        #endregion

        #region Methods
        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            base.Serialize(Event, Fields);
            PageLibraryItemEntity page = (PageLibraryItemEntity)Event.NewEntity;
            if (page != null)
            {
                Fields[IS_WIKI] = page.IsWiki;
                var wrapper = new Serialization.Surrogates.SurrogateEntities.PPWebPartPageWrapperSurrogateEntity();
                if (page.WebPartPageFile != null)
                {
                    // The unsupported web part setting is copied onto the wrapper next to the page
                    // itself.
                    wrapper.ProcessUnSupportedWebPartsOutbound = page.WebPartPageFile.ProcessUnSupportedWebParts;
                    wrapper.WebPartPage = page.WebPartPageFile;
                    Fields[WEB_PART_PAGE_FILE] = wrapper;
                }
            }
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            base.Deserialize(Event, Fields, DeserializedEntityType);
            PageLibraryItemEntity page = (PageLibraryItemEntity)Event.NewEntity;
          
            if (page != null)
            {
                page.IsWiki = getField<bool>(Fields, IS_WIKI);
                var webPartPageWrapper = getField<PPWebPartPageWrapperSurrogateEntity>(Fields, WEB_PART_PAGE_FILE);
                if (webPartPageWrapper != null && webPartPageWrapper.WebPartPage.WebPartListOrdered != null)
                {
                    foreach (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity webPart in webPartPageWrapper.WebPartPage.WebPartListOrdered)
                    {
                        // A web part that already names its origin version keeps it; only empty
                        // ones are filled from the event's source version.
                        if (string.IsNullOrEmpty(webPart.OriginPlatformVersion) && Event.SourceSharePointVersion != null)
                        {
                            webPart.OriginPlatformVersion = Event.SourceSharePointVersion.ToString();
                        }
                    }
                    // These flags are reset on the received page before it is assigned to the
                    // entity, whatever values the sender had.
                    webPartPageWrapper.WebPartPage.CheckOutPage = false;
                    webPartPageWrapper.WebPartPage.ClearPage = true;
                    webPartPageWrapper.WebPartPage.IsPageView = false;
                    page.WebPartPageFile = webPartPageWrapper.WebPartPage;
                }

                // The page's own origin version is overwritten from the event whenever the event
                // has one, unlike the web parts, which keep a non-empty value.
                if (Event != null && Event.SourceSharePointVersion != null)
                {
                    page.OriginPlatformVersion = Event.SourceSharePointVersion.ToString();
                }
            }
        }

        #endregion

        #region Properties
        #region EventTypeName
        public override string EventTypeName
		{
            get { return "Lorvevex.Replicator.EventHandlers.PageLibraryItemUpdateEvent"; }
		}
        #endregion
        #endregion
    }
}
