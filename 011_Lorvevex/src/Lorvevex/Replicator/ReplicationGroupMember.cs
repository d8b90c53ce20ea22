/*
 * Represents one group member, stored as a membership row that points to a connection server by
 * ID. loadDBState reads the server ID and saveDBState writes it back only when it changed; Server
 * and PublishServer are looked up through the parent collection on first use and cached. After
 * each update, postUpdate goes through every valid map of the group's map families, removes this
 * member's server from the map if the member is being deleted or adds it if it is missing, and
 * then updates the map.
 */
using System;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.BusinessEntities;
using System.Data;
using System.Diagnostics;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The ReplicationGroupMember class exposes all the data elements and methods of a RFG PublishServer
    /// ReplicationGroup member.
    /// </summary>
    [DebuggerDisplay("Name = {this.Server.Name}")]
    public class ReplicationGroupMember : DatabaseBaseObject
    {
		public ReplicationGroupMember(BaseCollection ParentCollection, DataRow Row, bool bNewDSRow) 
			: base(ParentCollection, Row, bNewDSRow)
		{
		}
        internal ReplicationGroupMembershipDS.ReplicationGroupMembershipRow Row
        {
            get
            {
                return (ReplicationGroupMembershipDS.ReplicationGroupMembershipRow)this.row;
            }
        }
        public PublishServer PublishServer
		{
			get
			{				
				if(this._publishServer == null)
				{
                    // The parent collection must be a ReplicationGroupMembersCollection or this
                    // cast throws.
                    this._publishServer = ((ReplicationGroupMembersCollection)this.parentCollection).PublishServer;					
				}
				return this._publishServer;
			}
		}
		private PublishServer _publishServer;
        private Server _server;
        /// <summary>
        /// Int32.MinValue stays until loadDBState copies the row's server ID.
        /// </summary>
        private int _serverId = Int32.MinValue;

        /// <summary>The unique identifier of the connection in the grouop.</summary>
        internal int ServerId
        {
            get { return this._serverId; }
        }

        /// <summary>The associated connection object for the Member.</summary>
        public Server Server
        {
            get
            {
                if(this._server == null)
                {
                    // The server is looked up by Row.ServerId rather than the cached field, and is
                    // kept after the first lookup.
                    this._server = this.PublishServer.Servers[this.Row.ServerId];
                }
                return this._server;
            }
        }
        internal override void loadDBState()
        {
            base.loadDBState();

            this._serverId = Row.ServerId;
        }

        internal override void saveDBState()
        {
            base.saveDBState();

            // The row is written only when its value differs from the field.
            if (Row.ServerId != this._serverId)
            {
                Row.ServerId = this._serverId;
            }
        }

        /// <summary>
        /// Return the member set that owns this member.
        /// </summary>
        public ReplicationGroupMembersCollection ReplicationGroupMembers
        {
            get { return (ReplicationGroupMembersCollection)this.parentCollection; }
        }
        internal override void postUpdate(bool UpdateChildren)
        {
            base.postUpdate(UpdateChildren);

            foreach (ReplicationMapFamily mapFamily in this.ReplicationGroupMembers.ReplicationGroup.ReplicationMapFamilies)
            {
                // Each family's group is reassigned to this member's group before its maps are
                // changed.
                mapFamily.ReplicationGroup = this.ReplicationGroupMembers.ReplicationGroup;
                foreach (ReplicationMap repMap in mapFamily.AllReplicationMaps)
                {
                    if (repMap.IsValid)
                    {
                        if (this.IsDeletePending)
                        {
                            try
                            {
                                // If the map has no entry for this server the lookup fails and the
                                // error is ignored, so that map is left as it is.
                                repMap.Servers.GetReplicationMapServerByServerID(this.ServerId).deleteInternal();
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            ReplicationMapServer mapServer = null;
                            try
                            {
                                // A failed lookup is treated the same as a missing entry, so the
                                // server is added below.
                                mapServer = repMap.Servers.GetReplicationMapServerByServerID(this.ServerId);
                            }
                            catch
                            {
                            }
                            if (mapServer == null)
                            {
                                // A newly added map server uses the map's server-relative URL and
                                // is enabled.
                                mapServer = repMap.Servers.Add(this.Server, false);
                                mapServer.URL = repMap.ServerRelativeUrl;
                                mapServer.Enabled = true;
                            }
                        }
                        // Each valid map is updated whether or not it changed above.
                        repMap.Update();
                    }
                }
            }
        }
	} //public class ReplicationGroupMember : DatabaseBaseObject
}
