/*
 * Holds the transport configurations of one publish server or one server, kept as rows of a typed
 * dataset and as TransportConfiguration objects in a dictionary keyed by TransportID.
 * retrieveRowsFromDB fills the dataset according to the parent type, loadArray turns each row into
 * an object, and Add/AddCopy build new rows the same way. saveState writes the dataset back.
 * Enumeration refreshes the collection on first use. CreateSendPackage and CreateReceivePackage
 * try configurations in dictionary order until one returns a non-empty ID, and remember the
 * transport they used as the current transport.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lorvevex.Replicator;
using System.Data;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using System.Xml;
using System.Collections;
using Brabefen.Replicator.Transports.Configurations.Interfaces;
using Brabefen.Replicator.Transports.Interfaces;
using Brabefen.Replicator.Transports.Notifications.Interfaces;
using Brabefen.Replicator.Transports.ProtocolConfigurations;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.Transports
{
    public class TransportCollection : DatabaseCollection
    {
        /// <summary>
        /// Typed dataset that backs the collection. It is filled by retrieveRowsFromDB, created on
        /// demand by createNewRow for new rows, and replaced by the dataset UpdateTransports
        /// returns in saveState.
        /// </summary>
        TransportsDS _dsTransports;
        /// <summary>
        /// Transport last used by CreateSendPackage or CreateReceivePackage. When neither has set
        /// it, CurrentTransport fills it with the first configuration.
        /// </summary>
        TransportConfiguration _currentTransportConfiguration;
        /// <summary>
        /// Starts at Int32.MaxValue, so HighestPriority returns that value when no configuration
        /// has a positive priority.
        /// </summary>
        int _highestPriority = Int32.MaxValue;

        internal TransportCollection(Lorvevex.Replicator.Replicator Replicator, Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase Database, BaseObject ParentObject)            
            : base(Replicator, Database, ParentObject)
        {   
        }

        /// <summary>
        /// The smallest positive Priority counts as highest. The field is only ever lowered and is
        /// never reset, so a value found on an earlier call stays even after that transport is
        /// gone. For example, priorities 3, 0 and 2 give 2; zero and negative values are ignored.
        /// </summary>
        public int HighestPriority
        {
            get 
            {
                foreach (TransportConfiguration trans in this)
                {
                    if ((trans.Priority > 0) && (trans.Priority < _highestPriority))
                        _highestPriority = trans.Priority;
                }

                return _highestPriority;
            }
        }

        /// <summary>
        /// The container is a Dictionary keyed by TransportID, so each ID can appear only once and
        /// iteration follows the dictionary's enumeration order.
        /// </summary>
        protected override ICollection createCollectionContainer()
        {
            return new Dictionary<Guid, TransportConfiguration>();
        }

        protected Dictionary<Guid, TransportConfiguration> collection
        {
            get { return (Dictionary<Guid, TransportConfiguration>)collectionContainer; }
        }

        /// <summary>
        /// The parent must be a PublishServer or a Server. Any other parent fails at the cast in
        /// the else branch.
        /// </summary>
        protected override void retrieveRowsFromDB()
        {
            TransportsDAL transportsDAL = new TransportsDAL(Replicator, ReplicatorDatabase);

            using (transportsDAL)
            {
                //check parent object type and retrieve data
                if (_ParentObject is PublishServer)
                {
                    //return a list of the transports used to communicate with that publish server
                    PublishServer _publishServer = (PublishServer)_ParentObject;
                    // For a publish server, the lookup uses only the publish server ID.
                    _dsTransports = transportsDAL.GetAllTransports(_publishServer.ID);
                }
                else
                {
                    //if sub-collection then assume a SOM.Server and return the transports used to connect with that server                    
                    Server _server = (Server)_ParentObject;
                    // For a server, the lookup uses both the owning publish server ID and the
                    // server ID.
                    _dsTransports = transportsDAL.GetAllTransportsForServer(_server.PublishServerID, _server.ServerID);
                }
            }
        }

        /// <summary>
        /// The base call runs first, before _dsTransports is read here. Each row is wrapped with
        /// the flag false, whereas internalAdd passes true for new rows.
        /// </summary>
        internal override void loadArray()
        {
            base.loadArray();

            foreach (TransportsDS.TransportsRow row in _dsTransports.Transports)
            {
                //create new ProtocolConfiguration of appropriate derived type based on value of TransportMode
                TransportConfiguration transportConfiguration = new TransportConfiguration(this, row, false);

                //add object and update transport collection
                addObject(transportConfiguration);
            }
        }

        internal override void addObject(BaseObject Object)
        {
            TransportConfiguration newTransport = (TransportConfiguration)Object;
            // Dictionary.Add throws on a TransportID that is already present, so two rows with the
            // same ID cannot both be loaded.
            collection.Add(newTransport.TransportID, newTransport);
        }

        internal override void deleteObject(object Object)
        {
            TransportConfiguration trans = (TransportConfiguration)Object;
            // Removal is by TransportID only. An ID that is not present is ignored by
            // Dictionary.Remove.
            collection.Remove(trans.TransportID);
        }

        public override IEnumerator GetEnumerator()
        {
            // Any enumeration, including the foreach loops in this class, triggers Refresh the
            // first time. Later calls reuse the loaded dictionary.
            if (!_refreshed)
            {
                Refresh();
            }

            return collection.Values.GetEnumerator();
        }

        /// <summary>
        /// Builds a new row and wraps it, but does not register it. AddCopy adds it to the
        /// dictionary afterwards.
        /// </summary>
        protected TransportConfiguration internalAdd(TransportConfiguration Transport)
        {
            TransportsDS.TransportsRow newRow = (TransportsDS.TransportsRow)createNewRow();

            TransportConfiguration retVal;

            // A null argument means a fresh transport. The row is tied to the parent: a publish
            // server sets only VirtualServerID, while a server sets both VirtualServerID and
            // ServerID.
            if (Transport == null)
            {
                //check to see if parent object is a server
                //initialise values
                if (_ParentObject is PublishServer)
                {
                    PublishServer pubServ = (PublishServer)_ParentObject;
                    newRow.VirtualServerID = pubServ.ID;
                }
                else
                {
                    Server server = (Server)_ParentObject;
                    newRow.VirtualServerID = server.PublishServerID;
                    newRow.ServerID = server.ServerID;                    
                }
                // The defaults are FileCopy transport, web service notification and configuration,
                // priority 1, fast expected speed, unknown actual speed, and log interpreting off.
                newRow.RemoteVirtualServerID = Guid.Empty;
                newRow.TransportMode = (short)TransportMode.FileCopy;
                newRow.NotificationType = (short)NotificationType.WebService;
                newRow.ConfigurationType = (short)ConfigurationType.WebService;
                newRow.Priority = 1;
                newRow.ExpectedSpeed = (int)TransportSpeed.Fast;
                newRow.ActualSpeed = (int)ActualTransportSpeed.Unknown;
                newRow.EnableLogInterpreting = false;
                newRow.LogImportPath = string.Empty;
                newRow.LogInterpreterAssemblyQualifiedName = string.Empty;
                // Starts with an empty Configuration element as the protocol configuration.
                newRow.ProtocolConfiguration = "<Configuration />";
            }
            else
            {
                //create a copy of the properties
                newRow.ServerID = Transport.ServerID;
                newRow.RemoteVirtualServerID = Transport.RemoteVirtualServerID;
                newRow.VirtualServerID = Transport.PublishServerID;
                newRow.TransportMode = (short)Transport.TransportMode;
                newRow.NotificationType = (short)Transport.NotificationType;
                newRow.ConfigurationType = (short)Transport.ConfigurationType;
                newRow.Priority = Transport.Priority;
                newRow.ExpectedSpeed = Transport.ExpectedSpeed;
                newRow.ActualSpeed = Transport.ActualSpeed;
                newRow.EnableLogInterpreting = Transport.EnableLogInterpreting;
                newRow.LogImportPath = Transport.LogImportPath;
                newRow.LogInterpreterAssemblyQualifiedName = Transport.LogInterpreterAssemblyQualifiedName;
                newRow.ProtocolConfiguration = Transport.ProtocolConfiguration.ProtocolConfigurationString;
            }

            // A new GUID is assigned in both branches, so a copy never shares the source's key in
            // the dictionary.
            newRow.TransportID = Guid.NewGuid();

            retVal = new TransportConfiguration(this, newRow, true);

            return retVal;
        }

        internal override DataRow createNewRow()
        {
            // Creates the dataset when nothing has been loaded yet, so new transports can be built
            // for a collection that was never retrieved.
            if (_dsTransports == null)
                _dsTransports = new TransportsDS();

            return _dsTransports.Transports.NewTransportsRow();
        }

        /// <summary>
        /// Reads _dsTransports directly, so it needs the dataset to have been retrieved or created
        /// by createNewRow first.
        /// </summary>
        internal override DataTable Table
        {
            get
            {
                return _dsTransports.Transports;
            }
        }

        /// <summary>
        /// Builds a transport with the FileCopy defaults and then switches its mode. ImportSettings
        /// uses this path to add transports of a parsed mode.
        /// </summary>
        public TransportConfiguration Add(TransportMode TransportMode)
        {
            TransportConfiguration t = Add();
            t.TransportMode = TransportMode;
            return t;
        }

        public TransportConfiguration Add()
        {
            return AddCopy(null);
        }

        /// <summary>
        /// Passing null creates a transport with default settings; passing an existing
        /// configuration duplicates it under a new TransportID.
        /// </summary>
        public TransportConfiguration AddCopy(TransportConfiguration Transport)
        {   
            TransportConfiguration newTransportConfiguration = internalAdd(Transport);
            addObject(newTransportConfiguration);   
            return newTransportConfiguration; 
        }

        /// <summary>
        /// Delegates to the configuration's own Delete rather than removing the entry from the
        /// dictionary here.
        /// </summary>
        public void Remove(TransportConfiguration TransportConfiguration)
        {
            TransportConfiguration.Delete();
        }

        /// <summary>
        /// Writes the dataset only when one exists, then always runs the base save.
        /// </summary>
        internal override void saveState()
        {
            if (_dsTransports != null)
            {
                TransportsDAL transportsDAL = new TransportsDAL(Replicator, ReplicatorDatabase);

                using (transportsDAL)
                {
                    // The dataset returned by the data layer replaces the local one, so later
                    // reads see the saved state.
                    _dsTransports = transportsDAL.UpdateTransports(_dsTransports);
                }
            }

            base.saveState();
        }

        /// <summary>
        /// Returns null instead of throwing for an unknown ID. ImportSettings relies on this to
        /// decide when to add a new transport.
        /// </summary>
        public TransportConfiguration this[Guid TransportId]
        {
            get
            {
                TransportConfiguration retVal = null;
                try
                {
                    retVal = collection[TransportId];
                }
                catch (KeyNotFoundException)
                {
                }
                return retVal;
            }
        }

        /// <summary>
        /// Walks the enumeration and counts up to index, so positions follow dictionary order and
        /// each lookup costs up to Count steps.
        /// </summary>
        public TransportConfiguration this[int index]
        {
            get
            {
                int i = 0;
                // A negative index passes this check but never matches i, so it also ends at the
                // exception.
                if (index < Count)
                {
                    foreach (TransportConfiguration trans in this)
                    {
                        if (i == index)
                        {
                            return trans;
                        }
                        i++;
                    }
                }

                // Reached when index is not below Count or is negative.
                throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Falls back to the first configuration when no send or receive has chosen one. An empty
        /// collection gets IndexOutOfRangeException from this[0], which is reported as
        /// UNABLE_TO_FIND_TRANSPORT.
        /// </summary>
        internal TransportConfiguration CurrentTransport
        {
            get
            {
                if (_currentTransportConfiguration == null)
                {
                    try
                    {
                        _currentTransportConfiguration = this[0];
                    }
                    catch (IndexOutOfRangeException)
                    {
                        ReplicatorException.ThrowException(ResourceText.GetString("UNABLE_TO_FIND_TRANSPORT"), ReplicatorException.Level.Error);
                    }
                }
                return _currentTransportConfiguration;
            }
        }

        /// <summary>
        /// Tries each configuration in order until a transport returns a non-empty package ID. A
        /// transport that throws is skipped. When none succeeds, UNABLE_TO_FIND_TRANSPORT is
        /// raised. Transport and TransferComplete come from the last transport that was tried.
        /// </summary>
        public Guid CreateReceivePackage(Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode, string TempPath, out ITransport Transport, out bool TransferComplete)
        {
            Guid retVal = Guid.Empty;
            Transport = null;
            TransferComplete = false;

            //go through each transport until one is successful
            foreach (TransportConfiguration transport in this)
            {
                // The try covers transport lookup, mode-specific setup and the receive call, so a
                // failure in any of them moves on to the next configuration.
                try
                {
                    Transport = Replicator.GetTransportForTransportMode(transport.TransportMode);
                    if (transport.TransportMode == TransportMode.BITS)
                    {
                        updateBITSJobOnTransportConfigurations(QueueItemID, transport);
                    }
                    else if (transport.TransportMode == TransportMode.FileCopy)
                    {
                        // FileCopy receives are pointed at the owning publish server's package
                        // data path. For a Server parent, that is the publish server the server
                        // refers to.
                        PublishServer publishServer = null;
                        if (_ParentObject is PublishServer)
                        {
                            publishServer = (PublishServer)_ParentObject;
                        }
                        else
                        {
                            Server _server = (Server)_ParentObject;
                            publishServer = _server.PublishServer;
                        }
                        if (publishServer != null)
                        {
                            // TempPath and LocalFileName are parameters, so the values changed
                            // here are also used by every later configuration in the loop.
                            TempPath = publishServer.PackageDataPath;
                            // Removes every occurrence of the publish server ID in Guid.ToString
                            // form, which is lowercase with hyphens. For example, a name of the
                            // form "pkg-<id>.cab" becomes "pkg-.cab".
                            LocalFileName = LocalFileName.Replace(publishServer.ID.ToString(), "");
                        }
                    }
                    retVal = Transport.CreateReceivePackage(transport.ProtocolConfiguration, QueueItemID, LocalFileName, RemoteFile, AuthenticationMode, TempPath, out TransferComplete);
                    // Set only when the receive call did not throw, even if it returned an empty
                    // ID.
                    _currentTransportConfiguration = transport;
                }
                catch { }
                // The first non-empty ID ends the search.
                if (retVal != Guid.Empty) break;
            }

            if (retVal == Guid.Empty)
            {
                ReplicatorException.ThrowException(ResourceText.GetString("UNABLE_TO_FIND_TRANSPORT"), false);
            }

            return retVal;
        }

        /// <summary>
        /// Prior to V6, we needed this method to update the BITS job ID on our BITSTransportProtocolConfiguration
        /// and then persist that change.
        /// This method no longer needs to get called, except for compatibility, because as of V6,
        /// this change is not needed and we can now send the transport configuration directly to the BITS manager.
        /// </summary>
        /// <param name="QueueItemID"></param>
        /// <param name="transport"></param>
        private void updateBITSJobOnTransportConfigurations(Guid QueueItemID, TransportConfiguration transport)
        {
            // Works out the publish server from the parent in the same way as
            // CreateReceivePackage. Nothing is changed if it is null, if the queue item is not
            // found, or if the configuration is not BITS.
            PublishServer PublishServer = null;
            if (_ParentObject is PublishServer)
            {
                PublishServer = (PublishServer)_ParentObject;
            }
            else
            {
                Server server = (Server)_ParentObject;
                PublishServer = server.PublishServer;
            }
            if (PublishServer != null)
            {
                ReplicationQueueItem rqi = PublishServer.ReplicationQueue.GetQueueItemByID(QueueItemID);
                if (rqi != null)
                {
                    if (transport.ProtocolConfiguration is BITSTransportProtocolConfiguration)
                    {
                        ((BITSTransportProtocolConfiguration)transport.ProtocolConfiguration).BITSJobID = rqi.BITSJobID;
                    }
                }
            }
        }

        /// <summary>
        /// Tries each configuration in order until one returns a non-empty ID. Unlike the receive
        /// path, exceptions are not caught, so one failing transport stops the loop. If none
        /// succeeds, Guid.Empty is returned.
        /// </summary>
        public Guid CreateSendPackage(Guid PackageID, Guid QueueItemID, string LocalFileName, string RemoteFile, string AuthenticationMode, Guid TransferJobID, out ITransport Transport)
        {
            Guid retVal = Guid.Empty;
            Transport = null;
            //go through each transport until one is successful
            foreach (TransportConfiguration transport in this)
            {
                // Each branch below casts ProtocolConfiguration to the class matching the mode and
                // stores TransferJobID there. Other modes get no job ID.
                Transport = Replicator.GetTransportForTransportMode(transport.TransportMode);

                //Since the BITS Manager is now managing the transfers and it needs these ID's Assign it here
                if (transport.TransportMode == TransportMode.BITS)
                    ((BITSTransportProtocolConfiguration)transport.ProtocolConfiguration).BITSJobID = TransferJobID;
                else if (transport.TransportMode == TransportMode.SFTP)
                    ((SFTPTransportProtocolConfiguration)transport.ProtocolConfiguration).SFTPJobID = TransferJobID;
                else if (transport.TransportMode == TransportMode.FileCopy)
                    ((FileCopyTransportProtocolConfiguration)transport.ProtocolConfiguration).FileCopyJobID = TransferJobID;

                // The remote file name is turned into a mode-specific upload address by
                // getUploadURL before the send.
                retVal = Transport.CreateSendPackage(transport.ProtocolConfiguration, PackageID, QueueItemID, LocalFileName, getUploadURL(RemoteFile, transport), AuthenticationMode);
                // Recorded before the result is checked, so the current transport is the last one
                // tried even when every send failed.
                _currentTransportConfiguration = transport;
                if (retVal != Guid.Empty) break;
            }

            return retVal;
        }

        /// <summary>
        /// SFTP uploads go under the protocol's PutPath. For example, PutPath "/in" and name
        /// "a.cab" give "/in/a.cab". Every other mode uses the target server's ImportUrl joined
        /// with a slash.
        /// </summary>
        private string getUploadURL(string RemoteFileName, TransportConfiguration TransportConfiguration)
        {
            string retVal = string.Empty;
            TransportMode transportMode = TransportConfiguration.TransportMode;

            switch (transportMode)
            {
                case TransportMode.SFTP:
                    retVal = ((SFTPTransportProtocolConfiguration)TransportConfiguration.ProtocolConfiguration).PutPath + "/" + RemoteFileName;
                    break;
                default:
                    Server server = null;
                    if (_ParentObject is PublishServer)
                    {
                        server = ((PublishServer)_ParentObject).Servers[TransportConfiguration.ServerID];
                    }
                    else
                    {
                        server = (Server)_ParentObject;
                    }

                    // For a PublishServer parent, the server is found in its Servers collection by
                    // the configuration's ServerID. A Server parent is used directly.
                    retVal = server.ImportUrl + "/" + RemoteFileName;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Asks the transport for each configuration's mode to restart its transfers. A failure is
        /// ignored, so the remaining transports are still restarted.
        /// </summary>
        public void RestartTransfers()
        {
            foreach (TransportConfiguration transport in this)
            {
                try
                {
                    ITransport t = Replicator.GetTransportForTransportMode(transport.TransportMode);
                    t.RestartTransfer();
                }
                catch { }
            }
        }

        /// <summary>
        /// Only the first configuration in enumeration order is used. Log interpreting is passed
        /// inverted as the last argument, and an empty collection does nothing.
        /// </summary>
        public void ReplicatePackage(ReplicationQueueItem PreviousItem, OutboundReplicationQueueItem CurrentItem, bool Force)
        {
            ITransport transport = null;
            foreach (TransportConfiguration transportConfig in this)
            {
                transport = Replicator.GetTransportForTransportMode(transportConfig.TransportMode, false);
                transport.ReplicatePackage(PreviousItem, CurrentItem, Force, !transportConfig.EnableLogInterpreting);
                break; //Only allow for the first replication transport in the list
            }
        }

        /// <summary>
        /// Produces one Transports element in VERSIONNAMESPACE with one child per configuration, in
        /// enumeration order.
        /// </summary>
        public XmlElement CreateTransportsElement(XmlDocument XmlDocument)
        {
            //create transports element
            XmlElement transportsElement = XmlDocument.CreateElement("Transports", VERSIONNAMESPACE);

            //cycle through each transport creating new transport and protocol information in document while doing so
            foreach (TransportConfiguration transport in this)
            {
                XmlElement transportElement = transport.CreateTransportElement(XmlDocument);
                transportsElement.AppendChild(transportElement);
            }

            return transportsElement;
        }
        /// <summary>
        /// Each child node either updates the transport whose TransportID attribute matches or adds
        /// a new one. A null node is skipped entirely.
        /// </summary>
        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            if (Node != null)
            {
                ReplicatorWriteVerbose.WriteVerbose("Begin applying Replication Connection Transports settings.....");
            
                base.ImportSettings(xmlNS, Node, ImportSettings);
                //Loop through the child nodes (TransportsNode will only have children of type Transport)
                foreach (XmlNode transportNode in Node.ChildNodes)
                {
                    TransportConfiguration transportConfig = null;

                    //If we are going to target update an existing transport then use the ID for the lookup
                    if (transportNode.Attributes["TransportID"] != null && 
                            !string.IsNullOrEmpty(transportNode.Attributes["TransportID"].Value))
                    {
                        // A TransportID that is not a valid GUID throws here, outside the try, and
                        // ends the import.
                        Guid transportId = new Guid(transportNode.Attributes["TransportID"].Value);
                        try
                        {
                            // An unknown ID yields null, which leads to the add branch below. Add
                            // assigns a freshly generated TransportID.
                            transportConfig = this[transportId];
                        }
                        catch { } //doesn't exist so add a new one instead

                    }

                    //Add a new transport
                    if (transportConfig == null)
                    {
                        //TransportMode defaults to FileCopy
                        string m = transportNode.Attributes["TransportMode"] != null ? transportNode.Attributes["TransportMode"].Value : null;
                        // A missing or empty TransportMode attribute gives FileCopy. Otherwise
                        // Enum.Parse takes a member name or number, so "BITS" gives
                        // TransportMode.BITS and an unknown name throws.
                        TransportMode tMode =
                            (TransportMode)(!string.IsNullOrEmpty(m) ? Enum.Parse(typeof(TransportMode), m) : TransportMode.FileCopy);
                        //Add the Transport
                        transportConfig = this.Add(tMode);
                    }

                    //Import any custom settings - this could be a document with a Transport node created by
                    //  ExportSettings or an ImportSetting read from an application config file
                    transportConfig.ImportSettings(xmlNS, transportNode, ImportSettings);
                }
                // Written only after every child node has been applied.
                ReplicatorWriteVerbose.WriteVerbose("Complete.");
            }
        }

    }
}
