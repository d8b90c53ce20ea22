/*
 * Represents a replication group held as a row of the groups data set: loadDBState copies the row
 * into fields, the properties change those fields, and saveDBState writes them back after checking
 * that no other group on the publish server has the same name, ignoring case. Members, template
 * server, map families and the legacy-connection flag are built on first read and cached. Adaptive
 * mode turns custom binding off both when it is set and when the row is saved. After an update,
 * postUpdate saves dirty members and records telemetry, or, for a pending delete, updates every
 * map of every map family.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Lorvevex.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using System.Diagnostics;
using System.Linq;
using Brabefen.Diagnostics;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The Group class defines the actual publication.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("Name = {this.Name}")]
    public class ReplicationGroup : DatabaseBaseObject, IReplicationGroup
    {
        /// <summary>
        /// The values are stored as a short in Row.Mode and cast back when loaded.
        /// </summary>
        public enum ReplicationMode
        {
            Unknown = -1,
            Adaptive = 0,
            Direct = 1
        }

        /// <summary>
        /// Direct is used until loadDBState reads the stored mode.
        /// </summary>
        private ReplicationMode _replicationMode = ReplicationMode.Direct;

        private Guid _id = Guid.Empty;
        private string _name = string.Empty;
        private bool _allowCustomBinding = true;
        private bool _autoAddNewConnections = false;
        private bool _autoEnableTwoWay = false;

        private bool _defaultGroup = true;
        /// <summary>
        /// Fields marked NonSerialized are null after deserialization; their getters rebuild them
        /// on the next read.
        /// </summary>
        [NonSerialized]
        private ReplicationGroupMembersCollection _members;
        /// <summary>
        /// Null means not yet computed; the first read of ContainsLegacyConnection fills it and
        /// later reads reuse it.
        /// </summary>
        private bool? _containsLegacyConnection;
        public ReplicationGroup(BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }
        [NonSerialized]
        private Server _templateServer;
        [NonSerialized]
        private ReplicationMapFamiliesCollection _mapFamilies;
        internal ReplicationGroupsDS.ReplicationGroupsRow Row
        {
            get
            {
                // The cast throws if the base row is not a groups row.
                return (ReplicationGroupsDS.ReplicationGroupsRow)this.row;
            }
        }

        public PublishServer PublishServer
        {
            // The parent collection must be a ReplicationGroupsCollection or this cast throws.
            get { return ((ReplicationGroupsCollection)this.parentCollection).PublishServer; }
        }

        /// <summary>
        /// The ReplicationGroupId identifies a group within a PublishServer entity.
        /// </summary>
        public Guid Id
        {
            get { return this._id; }
        }

        /// <summary>
        /// A friendly name that can be used to refer to a specific group.
        /// </summary>
        public string Name
        {
            get { return this._name; }
            set
            {
                // The value is trimmed before the check, so "  " is rejected as empty with a
                // warning-level exception; a null value throws on Trim instead.
                value = value.Trim();
                if (value == string.Empty)
                    throw new Brabefen.Replicator.ReplicatorException(Utilities.ResourceText.GetString("REP_GROUP_NO_NAME"), Brabefen.Replicator.ReplicatorException.Level.Warning);

                this._name = value;
            }
        }

        /// <summary> Specifies whether ServerConnection TemplateSetings can be
        /// replaced by the default Publication. </summary>
        public bool AllowCustomBinding
        {
            get
            {
                bool enabled = true;
                // A license check that throws is ignored and counts as enabled; the result is true
                // only when both the license and the stored flag allow it.
                try
                {
                    enabled = this.Replicator.License.IsEnabledFeature(Common.LicenseFeatureType.AllowCustomSiteBinding);
                }
                catch { }

                return enabled && this._allowCustomBinding;
            }
            set
            {
                bool enabled = true;
                try
                {
                    enabled = this.Replicator.License.IsEnabledFeature(Common.LicenseFeatureType.AllowCustomSiteBinding);
                }
                catch { }
                // Without the license the stored flag is forced to false whatever value was given.
                if (!enabled)
                {
                    this._allowCustomBinding = false;
                    return;
                }
                this._allowCustomBinding = value;
            }
        }

        /// <summary>
        /// Specifies whether new PublishServer connections are automatically added.
        /// </summary>
        public bool AutoAddNewConnections
        {
            get { return this._autoAddNewConnections; }
            set { this._autoAddNewConnections = value; }
        }

        /// <summary>
        /// Specifies whether new oneway connection are automatically enabled two way.
        /// </summary>
        public bool AutoEnableTwoWay
        {
            get { return this._autoEnableTwoWay; }
            set { this._autoEnableTwoWay = value; }
        }

        public bool DefaultGroup
        {
            get { return this._defaultGroup; }
            internal set { this._defaultGroup = value; }
        }

        /// <summary>
        /// Returns the status of whether group is visible to customers. ie not bound to connection
        /// </summary>
        /// <returns></returns>
        public bool Visible
        {
            // A group with an empty Id reports itself as not visible.
            get { return Id != Guid.Empty; }
        }

        /// <summary>
        /// Return  a collection of ReplicationGroupMember objects.
        /// </summary>
        public ReplicationGroupMembersCollection Members
        {
            get
            {
                if (this._members == null)
                {
                    // Members are loaded once on first access; later reads return the cached
                    // collection without refreshing it.
                    this._members = new ReplicationGroupMembersCollection(this.parentCollection.Replicator, this.parentDatabaseCollection.ReplicatorDatabase, this, this.Id);
                    this._members.Refresh();
                }
                return this._members;
            }
        }

        /// <summary>
        /// Gets the replication map types that are supported by all members of the group
        /// </summary>
        public List<ReplicationMap.ReplicationMapType> SupportedMapTypes
        {
            get
            {
                //Set the supported types to everything to start.
                List<ReplicationMap.ReplicationMapType> supportedTypes =
                    Enum.GetValues(typeof(ReplicationMap.ReplicationMapType)).Cast<ReplicationMap.ReplicationMapType>().Where(mType => (int)mType >= 0).ToList();

                //Loop over the connections in the group
                foreach (ReplicationGroupMember grpMember in this.Members)
                {
                    supportedTypes = supportedTypes.Intersect(grpMember.Server.SupportedReplicationMapTypes).ToList();
                }

                return supportedTypes;
            }
        }

        /// <summary>
        /// Gets whether the group contains a legacy connection. 
        /// </summary>
        public bool ContainsLegacyConnection
        {
            get
            {
                if (this._containsLegacyConnection == null)
                {
                    // Set to false before the loop so a group with no members reports no legacy
                    // connection.
                    this._containsLegacyConnection = false;

                    foreach (ReplicationGroupMember member in this.Members)
                    {
                        if (member.Server.LegacyConnection)
                        {
                            this._containsLegacyConnection = true;
                            break;
                        }
                    }
                }
                return (bool)this._containsLegacyConnection;
            }
        }

        /// <summary>
        /// Deletes the Group - Checks if the Group is used and then calls the respective delete for the type of Group
        /// </summary>
        public override void Delete()
        {
            int iGroupCount = 0;
            // Map families are matched by group name, case-sensitive; if any use this group, the
            // delete is refused with the name and the count.
            foreach (ReplicationMapFamily repMapFam in this.PublishServer.AllReplicationMapFamilies)
            {
                if (repMapFam.ReplicationGroup.Name.Equals(this.Name)) iGroupCount++;
            }

            if (iGroupCount != 0) throw new Brabefen.Replicator.ReplicatorException(Utilities.ResourceText.GetString("MNGGRP_DEL_GRP_NOT_ALLOWED", this.Name, iGroupCount));

            // A group with an empty Id cannot be deleted even when no map family uses it.
            if (this._id == Guid.Empty) throw new Brabefen.Replicator.ReplicatorException("DELETE_NOT_ALLOWED");

            base.Delete();
        }

        internal override void loadDBState()
        {
            base.loadDBState();

            this._id = Row.ReplicationGroupId;
            this._name = Row.Name;
            this._allowCustomBinding = Row.AllowCustomBinding;
            this._autoAddNewConnections = Row.AutoAddToNewConnections;
            this._autoEnableTwoWay = Row.AutoEnableTwoWay;

            this._defaultGroup = Row.DefaultGroup;

            // The stored short is cast straight to the enum, so a stored value outside the enum is
            // kept as it is.
            this._replicationMode = (ReplicationMode)Row.Mode;
        }

        public ReplicationMode Mode
        {
            get
            {
                return this._replicationMode;
            }
            set
            {
                // Choosing Adaptive turns custom binding off through its setter; switching back to
                // Direct does not turn it on again.
                this._replicationMode = value;
                if (this._replicationMode == ReplicationMode.Adaptive)
                {
                    this.AllowCustomBinding = false;
                }
            }
        }

        public int TemplateServerId
        {
            get { return Row.TemplateServerId; }
            // This property reads and writes the row directly, unlike the field-backed properties
            // that wait for saveDBState.
            set { Row.TemplateServerId = value; }
        }

        public Server TemplateServer
        {
            get
            {
                if (_templateServer == null)
                {
                    // With no members the result is null. A TemplateServerId of -1 picks the first
                    // member; any other ID is looked up among the members and gives null if not
                    // found. Once a server is found it is cached, so a later change of
                    // TemplateServerId does not change what is returned.
                    if (Members.Count > 0)
                    {
                        if (TemplateServerId == -1)
                        {
                            _templateServer = Members.GetMemberByIndex(0).Server;
                        }
                        else
                        {
                            try
                            {
                                ReplicationGroupMember member = Members[TemplateServerId];
                                _templateServer = member.Server;
                            }
                            catch (KeyNotFoundException) { }
                        }
                    }
                }
                return _templateServer;
            }
        }

        internal override void saveDBState()
        {
            // Base state is saved first, then the name check runs, so a duplicate name throws
            // after the base has already saved its part.
            base.saveDBState();

            //Get all groups in the specified group and verify that no other group has that name
            foreach (ReplicationGroup group in this.PublishServer.ReplicationGroups)
            {
                // Another group is a duplicate only when it is a different instance, has the same
                // name ignoring case and has a different Id.
                if (group != this && group.Name.ToUpper() == this._name.ToUpper() && group.Id != this._id)
                    throw new Brabefen.Replicator.ReplicatorException(Utilities.ResourceText.GetString("CFGGRP_REP_GROUP_NAME_ALREADY_EXISTS"));
            }

            Row.ReplicationGroupId = this._id;
            Row.Name = this._name;

            Row.AutoAddToNewConnections = this._autoAddNewConnections;
            Row.AutoEnableTwoWay = this._autoEnableTwoWay;
            Row.DefaultGroup = this._defaultGroup;
            Row.Mode = (short)this._replicationMode;
            // Adaptive groups are always saved with custom binding off, whatever the field holds.
            if (this._replicationMode == ReplicationMode.Adaptive)
            {
                Row.AllowCustomBinding = false;
            }
            else
            {
                Row.AllowCustomBinding = this._allowCustomBinding;
            }
        }

        /// <summary>
        /// Loads all the replication map families. 
        /// </summary>
        public Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamiliesCollection ReplicationMapFamilies
        {
            get
            {
                try
                {
                    // The collection is created once; an ApplicationException from creating it is
                    // rethrown as ReplicatorException with the same message and its inner
                    // exception, if any.
                    if (this._mapFamilies == null)
                    {
                        this._mapFamilies = new ReplicationMaps.ReplicationMapFamiliesCollection(this.parentCollection.Replicator, this.PublishServer, this.parentDatabaseCollection.ReplicatorDatabase, this);
                    }
                    return this._mapFamilies;
                }
                catch (System.ApplicationException appEx)
                {
                    Exception generatedException = null;
                    if (appEx.InnerException != null)
                    { generatedException = appEx.InnerException; }
                    throw new Brabefen.Replicator.ReplicatorException(appEx.Message, generatedException);
                }
            }
        }

        internal override void postUpdate(bool UpdateChildren)
        {
            base.postUpdate(UpdateChildren);

            if (!this.IsDeletePending)
            {
                // Members are saved only if they have been loaded and changed; an unloaded
                // collection is not created here.
                if (this._members != null && this._members.IsDirty)
                {
                    this._members.update(true, false, false);
                }

                // Reading Members.Count loads the members if they are not loaded yet, and
                // AllowCustomBinding runs the license check again.
                if (IsNewRow)
                    Brabefen.Diagnostics.ReplicatorTelemetry.Configuration_ReplicationGroupAdded(this.Mode.ToString(),
                        this._autoAddNewConnections,
                        this.AllowCustomBinding,
                        this.Members.Count);
                else
                {
                    Brabefen.Diagnostics.ReplicatorTelemetry.Configuration_ReplicationGroupUpdated(this._autoAddNewConnections,
                        this.AllowCustomBinding,
                        this.Members.Count);
                }
            }
            else
            {
                // When the group is being deleted, each map of each of its map families is
                // updated.
                foreach (ReplicationMapFamily mapFamily in this.ReplicationMapFamilies)
                {
                    foreach (ReplicationMap repMap in mapFamily.AllReplicationMaps)
                    {
                        repMap.Update();
                    }
                }
            }
        }
    } //public class ReplicationGroup : DatabaseBaseObject
}
