/*
 * Keeps a serializable snapshot of a replicator list entity's general settings: loadListSettings
 * copies twelve values into private fields and saveListSettings writes the same twelve back. The
 * fields start at empty strings, false, DateTime.MinValue and -1, so an instance that was never
 * loaded saves those defaults. The template and send-to strings are normalized so that null
 * becomes empty, and the nullable DefaultItemOpen is held as an int where -1 means no value.
 */
using System;
using System.Collections.Generic;
using Brabefen;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using Brabefen.Licensing;
namespace Lorvevex.Replicator.SharePointEntities
{
    [Serializable()]
    class List
    {
        #region Constructor
        #region New
        public List(){}
        #endregion
        #endregion

        #region Data

        /// <summary>
        /// Expects a non-null entity. Null or empty template and send-to strings are stored as
        /// string.Empty, so a null DocumentTemplateURL is written back out as "" rather than null;
        /// the title is copied as is.
        /// </summary>
        internal void loadListSettings(ReplicatorListEntity ListEntity)
        {
            #region General Settings

            _listTitle = ListEntity.Title;
            _created = ListEntity.Created;
            _onQuickLaunch =  ListEntity.OnQuickLaunch;
            _documentTemplateUrl = string.IsNullOrEmpty(ListEntity.DocumentTemplateURL) ? string.Empty : ListEntity.DocumentTemplateURL;
            _sendToLocationName = string.IsNullOrEmpty(ListEntity.SendToLocationName) ? string.Empty : ListEntity.SendToLocationName;
            _sendToLocationUrl = string.IsNullOrEmpty(ListEntity.SendToLocationUrl) ? string.Empty : ListEntity.SendToLocationUrl;
            // No value becomes the -1 sentinel. Because saveListSettings maps -1 back to null, an
            // entity whose DefaultItemOpen really is -1 also comes back with no value; any other
            // number, such as 2, round-trips unchanged.
            _defaultItemOpen =  ListEntity.DefaultItemOpen.HasValue ? ListEntity.DefaultItemOpen.Value : -1;
            _noCrawl =  ListEntity.NoCrawl;
            _excludeFromOfflineClient =  ListEntity.ExcludeFromOfflineClient;
            _isSiteAssetLibrary =  ListEntity.IsSiteAssetsLibrary;
            _disableGridEditing = ListEntity.DisableGridEditing;
            _navigateForFormsPages = ListEntity.NavigateForFormsPages;
                
            #endregion
        }

        /// <summary>
        /// Writes the stored settings back to the entity. A DefaultItemOpen of -1 is
        /// written back as no value.
        /// </summary>
        internal void saveListSettings(ReplicatorListEntity ListEntity)
        {
            ListEntity.Title                      =  _listTitle;
            ListEntity.Created                    =  _created;
            ListEntity.OnQuickLaunch              =   _onQuickLaunch;
            ListEntity.DocumentTemplateURL        =   _documentTemplateUrl;
            ListEntity.SendToLocationName         =   _sendToLocationName;
            ListEntity.SendToLocationUrl          =   _sendToLocationUrl;
            ListEntity.DefaultItemOpen            =   _defaultItemOpen == -1 ? null : _defaultItemOpen;
            ListEntity.NoCrawl                    =   _noCrawl;
            ListEntity.ExcludeFromOfflineClient   =   _excludeFromOfflineClient;
            ListEntity.IsSiteAssetsLibrary        =   _isSiteAssetLibrary;
            ListEntity.DisableGridEditing = _disableGridEditing;
            ListEntity.NavigateForFormsPages = _navigateForFormsPages;
        }

        #region general settings
        private string _documentTemplateUrl = string.Empty;
        private string _sendToLocationName = string.Empty;
        private string _sendToLocationUrl = string.Empty;
        /// <summary>
        /// -1 stands for an unset DefaultItemOpen, as read by loadListSettings and written by
        /// saveListSettings.
        /// </summary>
        private int _defaultItemOpen = -1;    
        private bool _noCrawl = false;
        private bool _onQuickLaunch = false;
        private bool _excludeFromOfflineClient = false;
        private bool _isSiteAssetLibrary = false;
        private bool _navigateForFormsPages = false;
        private bool _disableGridEditing = false;
        private DateTime _created =  DateTime.MinValue;
        private string _listTitle = string.Empty;
        #endregion

        #endregion
    }
}
