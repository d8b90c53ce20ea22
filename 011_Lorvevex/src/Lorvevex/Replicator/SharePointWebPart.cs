using System;
using Brabefen.Entities.SOM.LookAndFeel;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The stored settings of a web part in a SharePoint content database (its view, base view,
    /// zone, order and flags). Built on a content database it reads and writes those settings
    /// through the presentation publisher procedures of that database; built on a row it holds the
    /// settings of one web part.
    /// </summary>
    [Serializable]
    [DataBound]
    public class SharePointWebPart : DatabaseBaseObject, ISPWebPart
    {
        [DataBound]
        private Guid _siteID;
        [DataBound]
        private Guid _webPartID;
        [DataBound]
        private int _baseViewID;
        [DataBound]
        private string _view = string.Empty;
        [DataBound]
        private string _zoneID = string.Empty;
        [DataBound]
        private int _partOrder;
        [DataBound]
        private int _userID;
        [DataBound]
        private int _flags;
        [DataBound]
        private int _level;

        [NonSerialized]
        private readonly Replicator _replicator;
        [NonSerialized]
        private readonly SharePointDatabase _contentDatabase;
        private bool _isValid;

        internal SharePointWebPart(SharePointWebPartCollection ParentCollection, SharePointWebPartsDS.SharePointWebPartsRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
            _isValid = true;
        }

        /// <summary>
        /// Web part settings of the given content database.
        /// </summary>
        public SharePointWebPart(Replicator Replicator, string ContentDatabaseName, string DatabaseServer, bool EnableConnectionPooling)
            : base()
        {
            _replicator = Replicator;
            _contentDatabase = new SharePointDatabase(ContentDatabaseName, DatabaseServer, EnableConnectionPooling);
        }

        private SharePointWebPart(SharePointWebPartsDS.SharePointWebPartsRow Row)
            : base()
        {
            _siteID = Row.IsSiteIDNull() ? Guid.Empty : Row.SiteID;
            _webPartID = Row.IsWebPartIDNull() ? Guid.Empty : Row.WebPartID;
            _baseViewID = Row.IsBaseViewIDNull() ? 0 : Row.BaseViewID;
            _view = Row.IsViewNull() ? string.Empty : Row.View;
            _zoneID = Row.IsZoneIDNull() ? string.Empty : Row.ZoneID;
            _partOrder = Row.IsPartOrderNull() ? 0 : Row.PartOrder;
            _userID = Row.IsUserIDNull() ? 0 : Row.UserID;
            _flags = Row.IsFlagsNull() ? 0 : Row.Flags;
            _level = Row.IsLevelNull() ? 0 : Row.Level;
            _isValid = true;
        }

        public string View
        {
            get { return _view; }
        }

        public int BaseViewID
        {
            get { return _baseViewID; }
        }

        /// <summary>
        /// The content database keeps no display name with the web part settings.
        /// </summary>
        public string DisplayName
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// The content database keeps no type with the web part settings.
        /// </summary>
        public int Type
        {
            get { return 0; }
        }

        public string ZoneID
        {
            get { return _zoneID; }
        }

        public int PartOrder
        {
            get { return _partOrder; }
        }

        public int Flags
        {
            get { return _flags; }
        }

        public int UserID
        {
            get { return _userID; }
        }

        public int Level
        {
            get { return _level; }
        }

        /// <summary>
        /// True when the settings were found (or come from a row).
        /// </summary>
        public bool IsValid
        {
            get { return _isValid; }
        }

        /// <summary>
        /// Writes the settings of a web part of the web's site collection.
        /// </summary>
        public void SetWebPartProperties(ReplicatorWebEntity Web, Guid WebPartID, int BaseViewId, string ViewText, string ZoneID, int PartOrder, int UserID, int Flags, int Level)
        {
            using (SharePointWebPartsDAL dal = new SharePointWebPartsDAL(_replicator, _contentDatabase))
            {
                dal.UpdateWebPartProperties(Web.GetSPWeb().Site.ID, WebPartID, BaseViewId, ViewText, ZoneID, PartOrder, UserID, Flags, Level);
            }
        }

        /// <summary>
        /// Reads the settings of a web part of the web's site collection; the result is not valid
        /// when the web part has none at that level.
        /// </summary>
        public ISPWebPart GetWebPartProperties(ReplicatorWebEntity Web, Guid WebPartID, int Level)
        {
            SharePointWebPartsDS ds;
            using (SharePointWebPartsDAL dal = new SharePointWebPartsDAL(_replicator, _contentDatabase))
            {
                ds = dal.GetWebPartProperties(Web.GetSPWeb().Site.ID, WebPartID, Level);
            }
            if (ds == null || ds.SharePointWebParts.Count == 0)
                return new SharePointWebPart(_replicator, _contentDatabase.Name, _contentDatabase.ServerName, false);
            return new SharePointWebPart(ds.SharePointWebParts[0]);
        }
    }
}
