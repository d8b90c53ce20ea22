/*
 * Holds the servers bound to one parent Server within its PublishServer. retrieveRowsFromDB reads
 * the binding rows through ServersDAL, and loadArray turns each row's BoundServerID into a Server
 * object taken from PublishServer.Servers. Server and PublishServer are worked out from the parent
 * object on first use and then kept. AddBinding and RemoveBinding write only to the database and
 * do not change the in-memory list. Clear calls Refresh at the end to reload the list from the
 * database.
 */
namespace Lorvevex.Replicator
{
    using System;
    using System.Collections;
    using System.Data;
    using Lorvevex.Replicator.BusinessEntities;
    using Lorvevex.Replicator.Data;
    using Lorvevex.Replicator.Utilities.Databases;

    public class ServerBindingsCollection : DatabaseCollection
    {
        /// <summary>
        /// Binding rows from the last retrieveRowsFromDB call; Table and createNewRow read from it,
        /// so both fail before the first retrieval.
        /// </summary>
        private Lorvevex.Replicator.BusinessEntities.ServerBindingsDS _dsServerBingings;
        private Server _server;
        private PublishServer _publishServer;

        internal ServerBindingsCollection(
            Lorvevex.Replicator.Replicator Replicator,
            Lorvevex.Replicator.Utilities.Databases.ReplicatorDatabase Database,
            BaseObject ParentObject)
            : base(Replicator, Database, ParentObject)
        {
        }

        protected override ICollection createCollectionContainer()
        {
            return new ArrayList();
        }

        protected override void retrieveRowsFromDB()
        {
            ServersDAL dalServers = new ServersDAL(this.Replicator, this.ReplicatorDatabase);
            using (dalServers)
            {
                // The query is keyed by both the publish server ID and this server's ID.
                _dsServerBingings = dalServers.GetAllServerBindings(this.PublishServer.ID, this.Server.ServerID);
            }
        }


        internal override void loadArray()
        {
            base.loadArray();
            // If retrieveRowsFromDB has not filled _dsServerBingings, this loop throws on the null
            // dataset.
            foreach (ServerBindingsDS.ServerBindingsRow row in _dsServerBingings.ServerBindings)
            {
                // Each binding is resolved to the publish server's own Server instance, so both
                // lists share the same objects.
                Server binding = this.PublishServer.Servers[row.BoundServerID];
                this.addObject(binding);
            }


        }

        internal override void addObject(BaseObject Object)
        {
            // createCollectionContainer always makes an ArrayList, so this cast holds.
            IList list = (IList)this.collectionContainer;
            list.Add(Object);
        }

        internal override DataRow createNewRow()
        {
            return this._dsServerBingings.ServerBindings.NewServerBindingsRow();
        }

        internal override DataTable Table
        {
            get
            {
                return this._dsServerBingings.ServerBindings;
            }
        }

        public override void Clear()
        {
            // RemoveBinding does not change the container, so the list being looped over stays the
            // same during the loop.
            foreach (Server item in this)
            {
                //try to remove from other server as well
                try
                {
                    // Also removes the reverse binding on the other server; any failure is
                    // ignored, including a missing reverse binding.
                    item.ServerBindings.RemoveBinding(this.Server);
                }
                catch { }
                this.RemoveBinding(item);
            }
            // Reloads the list so that it matches the deleted rows.
            this.Refresh();
        }
        
        internal override void saveState()
        {
            base.saveState();
        }

        public Server Server
        {
            get
            {
                if (_server == null)
                {
                    try
                    {
                        // If the parent is not a Server, the failed cast is ignored and the
                        // property returns null; a later call tries the cast again.
                        _server = (Server)_ParentObject;
                    }
                    catch { }

                }
                return _server;
            }
        }

        public PublishServer PublishServer
        {
            get
            {
                if (_publishServer == null)
                {
                    try
                    {
                        // If Server is null, the exception is swallowed and null is returned.
                        _publishServer = this.Server.PublishServer;
                    }
                    catch { }

                }
                return _publishServer;
            }
        }

        /// <summary>
        /// Looks up by ServerID rather than by position, scanning the whole list; returns null when
        /// there is no match.
        /// </summary>
        public Server this[int ServerID]
        {
            get
            {
                foreach (Server S in this.collectionContainer)
                {
                    if (S.ServerID == ServerID)
                    {
                        return S;
                    }
                }
                return null;
            }
        }

        public bool IsServerBound(Server Server)
        {
            return IsServerBound(Server.ServerID);
        }

        public bool IsServerBound(int ServerID)
        {
            foreach (Server S in this)
            {
                if (S.ServerID == ServerID)
                {
                    return true;
                }
            }
            return false;
        }

        public void AddBinding(Server ServerBinding)
        {
            bool Exist = false;
            try
            {
                // The indexer returns null when the server is not bound; any exception is ignored,
                // so the server is then treated as not bound.
                if (this[ServerBinding.ServerID] != null)
                {
                    Exist = true;
                }
            }
            catch { }

            if (Exist)
                throw new Brabefen.Replicator.ReplicatorException("Server binding already exists.");
            
            ServersDAL dalServers = null;

            dalServers = new ServersDAL(this.Replicator, this.ReplicatorDatabase);
            using (dalServers)
            {
                // Only the database row is written here; the bound server shows up in this
                // collection after a reload.
                dalServers.AddServerBinding(this.PublishServer.ID, this.Server.ServerID, ServerBinding.ServerID);
            }

        }

        public void RemoveBinding(Server ServerBinding)
        {
            bool Exist = false;
            try
            {
                if (this[ServerBinding.ServerID] != null)
                {
                    Exist = true;
                }
            }
            catch { }
       
            if (!Exist)
                throw new Brabefen.Replicator.ReplicatorException("Server binding does not exist.");
         
            
            ServersDAL dalServers = null;
            // For SharePoint publish servers the binding row is deleted from every content
            // database first, then from this collection's database.
            if (this.PublishServer is SPPublishServer)
            {
                SPPublishServer pubServer = (SPPublishServer) this.PublishServer;
                foreach (System.Collections.Generic.KeyValuePair<string,ReplicatorDatabase> rcd in pubServer.ReplicatorContentDatabases)
                {
                    dalServers = new ServersDAL(this.Replicator, rcd.Value);
                    using (dalServers)
                    {
                        dalServers.DeleteServerBinding(this.PublishServer.ID, this.Server.ServerID, ServerBinding.ServerID);
                    }
                
                }
            }

            dalServers = new ServersDAL(this.Replicator, this.ReplicatorDatabase);
            using (dalServers)
            {
                // Deletes the binding row from this collection's own database.
                dalServers.DeleteServerBinding(this.PublishServer.ID, this.Server.ServerID, ServerBinding.ServerID);
            }
        }


    }
}
