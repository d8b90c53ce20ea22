/*
 * Holds the servers attached to a parent object, keyed by server ID, and loads them from the
 * replicator database and saves them back through ServersDAL. retrieveRowsFromDB picks the query
 * by parent type: a PublishServer parent lists its own servers, and any other parent is treated as
 * a ReplicationMapServer and lists the servers of that map. loadArray then turns each row into a
 * Server. The row with ServerID 0 instead becomes the adaptive server, which is kept apart from
 * public enumeration. Add builds new entries as rows filled with defaults, and saveState writes
 * the shared dataset back and keeps the dataset that is returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Web;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator;
using Microsoft.SharePoint.Administration;
using Lorvevex.Common;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Data;
using Brabefen.Connections.SOM;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator;
using System.Linq;
using Brabefen.Licensing;


namespace Lorvevex.Replicator
{
	/// <summary>
	/// Keys are server IDs. The entry with ID 0 is the adaptive package processor, and enumeration,
	/// name lookups and remote lookups all skip it.
	/// </summary>
	public class ServerCollection : DatabaseCollection, IEnumerable<Server>
	{
		/// <summary>
		/// Shared dataset that backs every Server row. It is filled by retrieveRowsFromDB or
		/// createNewRow and replaced by the result of UpdateServers in saveState.
		/// </summary>
		private ServersDS _dsServers;
		/// <summary>
		/// Set from the ServerID 0 row during loadArray, which does not put that row in the
		/// dictionary. When it is created later through AdaptiveServer, Add also puts it in the
		/// dictionary.
		/// </summary>
		private ApplyAdaptiveServer _adaptiveServer;
        private PublishServer _publishServer;
        private Guid _replicationGroupId = Guid.Empty;
        /// <summary>
        /// Starts at int.MaxValue and only moves down as HighestPriority scans.
        /// </summary>
        private int _highestPriority = int.MaxValue;

		#region internal
		internal ServerCollection(Replicator Replicator, ReplicatorDatabase Database, BaseObject ParentObject) : base(Replicator, Database, ParentObject) { }
		protected override ICollection createCollectionContainer() { return new Dictionary<int, Server>(); }
		protected Dictionary<int, Server> collection { get { return (Dictionary<int, Server>)collectionContainer; } }

		/// <summary>
		/// The cast in the else branch throws InvalidCastException for any parent that is neither a
		/// PublishServer nor a ReplicationMapServer.
		/// </summary>
		protected override void retrieveRowsFromDB()
		{
            // The using block disposes the DAL after the query, whichever branch runs.
            ServersDAL p_ServersDAL = new ServersDAL(Replicator, ReplicatorDatabase);
			using (p_ServersDAL)
			{
                if (_ParentObject is PublishServer)
				{
                    _dsServers = p_ServersDAL.GetAllServers(((PublishServer)_ParentObject).ID);
                }
				else
				{
                    ReplicationMapServer p_Object = (ReplicationMapServer)_ParentObject;
                    // Servers are selected by the map's local family ID together with the map ID.
                    _dsServers = p_ServersDAL.GetAllServersForAReplicationObject(p_Object.ReplicationMapServers.ReplicationMap.LocalFamilyId,
                        p_Object.ReplicationMapServers.ReplicationMap.ID);
				}
            }
        }
        internal override void loadArray()
        {
			base.loadArray();
            Server p_Server = null;

            foreach (ServersDS.ServersRow p_Row in _dsServers.Servers)
			{
                 // ID 0 marks the adaptive server row. It goes into _adaptiveServer and not into
                 // the dictionary, so the indexer and Contains reach it through AdaptiveServer.
                 if (p_Row.ServerID == 0)
				{
                    _adaptiveServer = new ApplyAdaptiveServer(this, p_Row, false);
                }
				else
				{
                     // Loaded rows pass false here, while Add passes true for rows it has just
                     // built.
                     p_Server = Server.Create(this, p_Row, false);
                    addObject(p_Server); 
                }
            }
        }
    
        internal override void addObject(BaseObject Object)
        {
			Server p_Server = (Server)Object;
            // A second server with the same ID makes Dictionary.Add throw ArgumentException.
            // Servers added through Add() all start at ID -1 until updateCollectionKey moves them.
            collection.Add(p_Server.ServerID, p_Server);
        }
        internal override void deleteObject(object Object)
        {
			Server p_Server = (Server)Object;
            collection.Remove(p_Server.ServerID);
        }
		#endregion

		#region IEnumerable
		/// <summary>
		/// Refreshes on first use, then returns a snapshot list with no ApplyAdaptiveServer
		/// entries. Because the list is a copy, changes to the dictionary during a loop do not
		/// break the enumeration.
		/// </summary>
		public override IEnumerator GetEnumerator()
		{
			if(!_refreshed)
				Refresh();
			List<Server> servers = new List<Server>();
            foreach (Server s in collection.Values)
            {
                if(!(s is ApplyAdaptiveServer))
                    servers.Add(s);
            }
            return servers.GetEnumerator();
        }

        //IEnumerable<Server> is a strongly typed IEnumerable interface.  In cases where C# infers this type (i.e. ServerCollection).ToList()
        //an improper call is made to GetEnumerator() which returns the IEnumerator type.  This method exists to, on those cases, explicity
        //type the function to the best versions
        IEnumerator<Server> IEnumerable<Server>.GetEnumerator()
        {
            // The non-generic method returns a boxed List<Server>.Enumerator, which implements
            // IEnumerator<Server>, so this cast succeeds.
            return (IEnumerator<Server>)this.GetEnumerator();
        }
        #endregion
		#region public

        /// <summary>
        /// Compares upper-cased names, so the match ignores case. When nothing matches, it throws
        /// ReplicatorException rather than returning null. The adaptive server can never match
        /// because enumeration skips it.
        /// </summary>
        public Server GetServerByName(string Name)
        {
            foreach (Server p_Server in this)
            {
                if (p_Server.Name.ToUpper() == Name.ToUpper())
                    return p_Server;
            }
            throw new ReplicatorException(ResourceText.GetString("SERV_NOT_FOUND_SERV_NAME", Name));
        }

        /// <summary>
        /// Exact Guid match. The not-found message reads the name and ID from the PublishServer
        /// property.
        /// </summary>
        public Server GetServerByRemoteVirtualServerID(Guid VirtualServerID)
        {
            foreach (Server server in this)
            {
                if (server.RemoteVirtualServerID == VirtualServerID)
                    return server;
            }
            throw new ReplicatorException(ResourceText.GetString("NO_RECORD_FOR_SPECIFIED_REMOTE_WEB_APP", this.PublishServer.Name, this.PublishServer.ID, VirtualServerID));
        }

		/// <summary>
		/// Adds a default SharePoint-type server under ServerID -1.
		/// </summary>
		public Server Add()
		{
			return Add(-1);
		}
		public Server Add(int ServerID)
		{
			// Default to an SP Server entry
			string p_TypeName = Server.SERVER_SP_TYPE_NAME;
			string p_AssemblyName = Server.SERVER_SP_ASSEMBLY_NAME;

            return Add(ServerID, p_TypeName, p_AssemblyName, "<Configuration />");
        }

        /// <summary>
        /// Falls back to the SharePoint server type only when both names are null or empty. If just
        /// one is given, the other is stored exactly as passed.
        /// </summary>
        public Server Add(string TypeName, string AssemblyName)
        {
            if (String.IsNullOrEmpty(TypeName) && String.IsNullOrEmpty(AssemblyName))
            {
                // Default to an SP Server entry
                TypeName = Server.SERVER_SP_TYPE_NAME;
                AssemblyName = Server.SERVER_SP_ASSEMBLY_NAME;
            }
            
            return Add(-1, TypeName, AssemblyName, "<Configuration />");
        }
        
        /// <summary>
        /// Without the unrestricted-connections license feature, the collection is capped: once
        /// Count reaches 2, any further Add throws a warning-level ReplicatorException before a row
        /// is built.
        /// </summary>
        internal Server Add(int ServerID, string TypeName, string AssemblyName, string Configuration)
        {
            // If the license
            // is not for Enterprise and the maximum server has been reached,
            // we will not allow the users to add more servers.
            if (!this.Replicator.License.IsEnabledFeature(LicenseFeatureType.UnrestrictedConnectionsPerWebApplication) && Count >= 2)
            {
                throw new ReplicatorException(ResourceText.GetString("MAX_SERVER_LIMIT_REACHED"), ReplicatorException.Level.Warning);
            }
            
            // NewServersRow only creates a row that matches the table's schema. It does not add
            // the row to the table here.
            ServersDS.ServersRow p_Row = _dsServers.Servers.NewServersRow();
          
            // Casts the parent to PublishServer, so this path works only under a publish server
            // parent.
            p_Row.VirtualServerID = ((PublishServer)this._ParentObject).ID;

            p_Row.ServerID = ServerID;
            p_Row.RemoteVirtualServerID = Guid.Empty;
            p_Row.Name = string.Empty;
            p_Row.Address = string.Empty;
            p_Row.Protocol = "HTTP";
            p_Row.Port = 80;
            p_Row.Domain = string.Empty;
            p_Row.Username = string.Empty;
            p_Row.Password = string.Empty;
            p_Row.MaxRetryCount = Server.INFINITERETRYCOUNT;
            p_Row.MaxRetryCountBeforePause = Server.DEFAULT_MAXRETRYCOUNTBEFOREPAUSE;
            p_Row.PauseDuration = Server.DEFAULT_PAUSEDURATION;
            p_Row.Status = (int)ServerStatus.ServerStatusType.Ready;
            p_Row.LastProcessTime = DateTime.UtcNow;
            // SqlDateTime.MinValue is the earliest date a SQL Server datetime column accepts.
            // DateTime.MinValue would fall outside that range.
            p_Row.LastPackageProcessingTime = SqlDateTime.MinValue.Value;
            p_Row.EnableOutbound = true;
            p_Row.EnableInbound = true;
            p_Row.CaptureEvents = true;
            p_Row.ConflictProcessing = (int)ServerConflictHandling.GenerateConflict;
            p_Row.EmailSiteAdmins = false;
            p_Row.EmailOriginalUser = true;
            p_Row.EmailUpdateUser = true;
            p_Row.EmailSpecificUsers = false;
            p_Row.EmailSpecificUsersEmailAddresses = string.Empty;
            p_Row.ReplicationMode = (int)ReplicationMode.OnDemand;

			// Version stores the integer value of the SharePoint version enum as text: WSS30 when
			// running on that version, and MSF40 on any other.
			if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
			{
                p_Row.Version = ((int)Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30).ToString();
			}
			else
			{
                p_Row.Version = ((int)Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.MSF40).ToString();
			}

            p_Row.TransportPriority = 0;
            p_Row.Kerberos = false;
            p_Row.IgnoreRemoteServerValidation = false;
            p_Row.CompressionScheme = (int)Server.CompressionScheme.None;
            p_Row.RDCVersion = (int)RDCVersions.Windows;
            // new System.Version() is 0.0, so a new row records ReplicatorVersion as "0.0".
            p_Row.ReplicatorVersion = new System.Version().ToString();
            p_Row.RDCSizeThreshold = 1.0f;
            p_Row.Transport = (int)Server.TransportMode.BITS;
            p_Row.Verbosity = (int)Server.VerbosityLevel.Normal;
            p_Row.Priority = (int)QueueItemPriority.Normal;
            p_Row.ExpectedSpeed = 0;
            p_Row.ActualSpeed = 3;
            p_Row.SecondaryUrl = string.Empty;
            p_Row.SecondaryUsername = string.Empty;
            p_Row.SecondaryPassword = string.Empty;
            p_Row.SecondaryUrl = string.Empty;
            p_Row.SecondaryUsername = string.Empty;
            p_Row.SecondaryPassword = string.Empty;
            p_Row.PackagePassword = string.Empty;
            p_Row.PassPhrase = string.Empty;
            p_Row.TypeName = TypeName;
            p_Row.AssemblyName = AssemblyName;
            p_Row.Configuration = Configuration;
            Server p_Server = null;
            
            // Unlike loadArray, this path puts an ID 0 adaptive server into the dictionary.
            if (p_Row.ServerID == 0)
            {
                p_Server = new ApplyAdaptiveServer(this, p_Row, true);
            }
        else
            {
                p_Server = Server.Create(this, p_Row, true);
            }
            addObject(p_Server); 


            return p_Server;
        }
    
        /// <summary>
        /// Creates the dataset on first need, so a row can be made before any load has happened.
        /// </summary>
        internal override DataRow createNewRow()
        {
            if (_dsServers == null)
            {
                _dsServers = new ServersDS();
            }
            return _dsServers.Servers.NewServersRow();
        }
        internal override DataTable Table { get { return _dsServers.Servers; } }
        /// <summary>
        /// The DAL update is skipped when no dataset was ever loaded or created. base.saveState
        /// runs in either case.
        /// </summary>
        internal override void saveState()
        {
            if (_dsServers != null)
            {
                ServersDAL p_ServersDAL = new ServersDAL(Replicator, ReplicatorDatabase);
                using (p_ServersDAL)
                {
                    _dsServers = p_ServersDAL.UpdateServers(_dsServers);
                }
            }
			base.saveState();
        }
        #endregion
        #region public properties
        /// <summary>
        /// Returns the smallest positive Priority seen across calls: priorities 0, 3 and 5 give 3.
        /// The cached value is never raised again, and when no server has a positive priority the
        /// result is int.MaxValue.
        /// </summary>
        public int HighestPriority
        {
            get
            {
                foreach (Server s in this)
                {
                    if (s.Priority > 0 && s.Priority < this._highestPriority)
                    {
                        this._highestPriority = s.Priority;
                    }
                }

                return this._highestPriority;
            }
        }

        /// <summary>
        /// Caches the parent as a PublishServer. For any other parent the failed cast is caught,
        /// and the property returns null.
        /// </summary>
        public PublishServer PublishServer
        {
            get
            {
                if (this._publishServer == null)
                {
                    try
                    {
                        this._publishServer = (PublishServer)this._ParentObject;
                    }
                    catch { }
                }
                return this._publishServer;
            }
        }

        /// <summary>
        /// Creates the adaptive server on first request when loadArray found no ID 0 row. Add(0)
        /// builds it under the same license cap, and then it is named and saved without a remote
        /// connection test.
        /// </summary>
        internal ApplyAdaptiveServer AdaptiveServer
        {
            get
            {
                if (_adaptiveServer == null)
                {
                    _adaptiveServer = (ApplyAdaptiveServer)Add(0);
                    _adaptiveServer.Name = "AdaptivePackageProcessor";
                    _adaptiveServer.UpdateWithoutRemoteTest();
                }
                return _adaptiveServer;
            }
        }
    
        /// <summary>
        /// For ID 0, falls back to AdaptiveServer, which may create and save that server. Any other
        /// missing ID throws KeyNotFoundException with a localized message.
        /// </summary>
        public Server this[int ServerId]
        {
            get
            {
                Server p_Server = null;
                try
                {
                    p_Server = collection[ServerId];
                }
                catch (KeyNotFoundException) {}
                if (p_Server == null && ServerId == 0)
                    p_Server = this.AdaptiveServer;
                if (p_Server == null)
                    throw new KeyNotFoundException(ResourceText.GetString("SERV_NOT_FOUND_SERV_ID", ServerId));
                return p_Server;
            }
        }
    
        /// <summary>
        /// Called by the server object when its ID is updated from 0.
        /// </summary>
        /// <param name="OldKey"></param>
        /// <param name="NewKey"></param>
        internal void updateCollectionKey(int OldKey, int NewKey)
        {
            // Throws KeyNotFoundException if OldKey is absent. The indexer assignment overwrites
            // any entry already stored at NewKey.
            Server p_Server = collection[OldKey];
            collection.Remove(OldKey);
            this.collection[NewKey] = p_Server;
        }

        /// <summary>
        /// Any exception from the indexer counts as absent. Contains(0) goes through
        /// AdaptiveServer, so it can create the adaptive server and then returns true.
        /// </summary>
        public bool Contains(int ServerId)
        {
            bool p_Result = false;
            try
            {
                p_Result = (this[ServerId] != null);
            }
            catch { }
            return p_Result;
        }
	    #endregion

        #region internal static methods
        /// <summary>
        /// Joins the IDs with commas and trims the trailing one, so servers 4 and 7 give "4,7". A
        /// null or empty list gives an empty string.
        /// </summary>
        internal static string ConvertServerListToString(List<Server> Servers)
        {
            string serverIDs = string.Empty;

            if (Servers != null)
            {
                foreach (Server s in Servers)
                {
                    serverIDs = serverIDs + s.ServerID.ToString() + ",";
                }
            }

            return serverIDs.Trim(new char[] { ',' });
        }
        #endregion
	}
}
