using System;
using System.Data;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// A queue classification of a publish server, held in a row of <see cref="ClassificationsDS"/>
    /// and kept by its <see cref="ClassificationCollection"/>.
    /// </summary>
    [Serializable]
    public class Classification : DatabaseBaseObject, IClassification
    {
        private const int MAXNAMELENGTH = 50;

        private Guid _internalId = Guid.Empty;
        private Guid _connectionId = Guid.Empty;
        private int _id = -1;
        private string _name = string.Empty;
        private int _queueNumber = -1;
        private bool _useSecondaryUrl = false;
        private bool _default = false;
        [NonSerialized]
        private PublishServer _publishServer;

        /// <summary>
        /// Wraps a classifications row; with bNewDSRow the row is not in the database yet.
        /// </summary>
        public Classification(PublishServer PublishServer, BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
            _publishServer = PublishServer;
        }

        internal ClassificationsDS.ClassificationsRow Row
        {
            get { return (ClassificationsDS.ClassificationsRow)this.row; }
        }

        /// <summary>
        /// Gets the publish server (connection) this classification belongs to.
        /// </summary>
        public PublishServer PublishServer
        {
            get { return _publishServer; }
        }

        /// <summary>
        /// Gets the names of the map families, system ones aside, that use this classification,
        /// separated by ", "; empty when none does.
        /// </summary>
        public string MapFamiliesUsingClassification
        {
            get
            {
                System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
                foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily family in _publishServer.AllReplicationMapFamilies)
                {
                    if (family.Type != MapFamilyType.System && family.Classification != null && family.Classification.InternalId == this.InternalId)
                        names.Add(family.Name);
                }
                return string.Join(", ", names.ToArray());
            }
        }

        /// <summary>
        /// Gets whether a system map family uses this classification.
        /// </summary>
        public bool SystemMapFamilyUsingClassification
        {
            get
            {
                foreach (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily family in _publishServer.AllReplicationMapFamilies)
                {
                    if (family.Type == MapFamilyType.System && family.Classification != null && family.Classification.InternalId == this.InternalId)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets the unique id of this classification.
        /// </summary>
        [ExportSettings]
        public Guid InternalId
        {
            get { return _internalId; }
        }

        /// <summary>
        /// Gets the id of the web application (connection) the classification belongs to.
        /// </summary>
        public Guid ConnectionId
        {
            get { return _connectionId; }
        }

        /// <summary>
        /// Gets or sets the numeric id of this classification (0 to 99).
        /// </summary>
        [ExportSettings]
        public int Id
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    if (value < 0 || value > 99)
                    {
                        throw new ReplicatorException(ResourceText.GetString("INVALID_CLASSIFICATION_VALUE"));
                    }
                    _id = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of this classification.
        /// </summary>
        [ExportSettings]
        public string Name
        {
            get { return _name; }
            set
            {
                value = value.Trim();
                if (value == string.Empty)
                {
                    throw new ReplicatorException(ResourceText.GetString("INVALID_CLASSIFICATION_NAME"));
                }
                if (value.Length > MAXNAMELENGTH)
                {
                    throw new InvalidOperationException(ResourceText.GetString("STRING_TOO_LONG", MAXNAMELENGTH));
                }
                _name = value;
            }
        }

        /// <summary>
        /// Gets or sets the queue number the classification's packages go to.
        /// </summary>
        [ExportSettings]
        public int QueueNumber
        {
            get { return _queueNumber; }
            set { _queueNumber = value; }
        }

        /// <summary>
        /// Gets or sets whether packages of this classification use the secondary url.
        /// </summary>
        [ExportSettings]
        public bool UseSecondaryUrl
        {
            get { return _useSecondaryUrl; }
            set { _useSecondaryUrl = value; }
        }

        /// <summary>
        /// Gets or sets whether this is the default classification of the connection.
        /// </summary>
        [ExportSettings]
        public bool Default
        {
            get { return _default; }
            set { _default = value; }
        }

        internal override void loadDBState()
        {
            _internalId = Row.InternalId;
            _connectionId = Row.WebApplicationId;
            _id = (int)Row.Id;
            _name = Row.Name;
            _queueNumber = Row.QueueNumber;
            _useSecondaryUrl = Row.UseSecondaryUrl;
            _default = Row.DefaultClassification;
        }

        internal override void saveDBState()
        {
            Row.Id = _id;
            Row.Name = _name;
            Row.QueueNumber = _queueNumber;
            Row.UseSecondaryUrl = _useSecondaryUrl;
            Row.DefaultClassification = _default;
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
