/*
 * Turns a ReplicationMapFamily into a one-row typed DataSet and three loose entries, and fills a
 * family back in from them. GetObjectData copies the family's properties into a
 * ReplicationMapFamiliesRow and stores the DataSet under "tempDS". It then adds the root map, the
 * replication group and the classification id as their own entries. SetObjectData reads the same
 * keys back into the object it is given and returns that object, so the key names on both sides
 * must stay in step.
 */
#region

using System;
using System.Data;
using System.Runtime.Serialization;

using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Interfaces.ReplicationMaps;

using Lorvevex.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.ReplicationMaps;

#endregion

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class LegacyReplicationMapFamilySurrogate : ISerializationSurrogate
    {
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            // The cast throws InvalidCastException if the surrogate is registered for any type
            // other than ReplicationMapFamily.
            var mFamily = (ReplicationMapFamily)obj;

            var tempDS = new LegacyReplicationMapFamiliesDS();
            // Written in the binary form: Mono reads a DataSet written with its XML schema back into two tables of one name.
            tempDS.RemotingFormat = System.Data.SerializationFormat.Binary;
            // NewReplicationMapFamiliesRow only builds a row with the table's schema; the row is
            // not in the table until Rows.Add further down.
            var repFamily = tempDS.ReplicationMapFamilies.NewReplicationMapFamiliesRow();

            repFamily.LocalFamilyId = mFamily.LocalFamilyId;
            repFamily.ReplicationMapFamilyId = mFamily.Id;
            repFamily.Type = (short)mFamily.Type;
            // The web application id goes into the VirtualServerId column, but SetObjectData never
            // reads that column back; it sets WebApplicationId to Guid.Empty instead.
            repFamily.VirtualServerId = mFamily.WebApplicationId;
            repFamily.CreationVirtualServerId = mFamily.CreationWebApplicationId;
            repFamily.SiteId = mFamily.SiteId;
            repFamily.WebId = mFamily.WebId;
            repFamily.Name = mFamily.Name;
            repFamily.ReplicationGroupId = mFamily.ReplicationGroupId;
            repFamily.ReplicationGroupName = mFamily.ReplicationGroupName;
            repFamily.Enabled = mFamily.Enabled;
            // ParentEnabled is written as true whatever the family holds, and the reader ignores
            // it.
            repFamily.ParentEnabled = true;
            repFamily.Hidden = mFamily.Hidden;
            repFamily.MasterFamily = mFamily.Master;
            repFamily.RunRulesOnCreationWAOnly = mFamily.RunRulesOnCreationWAOnly;
            repFamily.ScheduleType = (short)mFamily.ScheduleType;
            repFamily.ReplicationSchedule = mFamily.ReplicationSchedule;
            repFamily.LastProcessTime = mFamily.LastProcessTime;
            repFamily.ManualReplicationPending = mFamily.ManualReplicationPending;
            repFamily.ViewPermissions = (short)mFamily.ViewPermissions;
            repFamily.EditPermissions = (short)mFamily.EditPermissions;
            repFamily.Author = mFamily.Author;
            repFamily.Editor = mFamily.Editor;
            repFamily.Created = mFamily.Created;
            repFamily.Modified = mFamily.Modified;
            // The row takes Classification.InternalId, and Classification.Id is stored apart under
            // "_classificationId". Both calls need a non-null Classification.
            repFamily.ClassificationId = mFamily.Classification.InternalId;
            repFamily.ManualReplicationPendingDateSet = mFamily.ManualReplicationPendingDateSet;
            repFamily.PackageFileFormat = (short)mFamily.PackageFileFormat;
            repFamily.MaxEventCount = mFamily.MaxEventCount;
            // Tables[0] is used on both sides, so the family table must stay the DataSet's first
            // table.
            tempDS.Tables[0].Rows.Add(repFamily);

            info.AddValue("tempDS", tempDS);

            // The root map and the group are added as objects, so the formatter serializes them as
            // part of the same graph.
            info.AddValue("_rootMap", mFamily.RootReplicationMap);
            info.AddValue("_replicationGroup", mFamily.ReplicationGroup);

            info.AddValue("_classificationId", mFamily.Classification.Id);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context,
                                    ISurrogateSelector selector)
        {
            // The passed-in object is filled in place rather than replaced, and the method returns
            // it.
            var mFamily = (ReplicationMapFamily)obj;

            DataSet tempDS = null;
            tempDS = (LegacyReplicationMapFamiliesDS)info.GetValue("tempDS", typeof(LegacyReplicationMapFamiliesDS));

            // Only the first row is read, and the cast assumes it is a ReplicationMapFamiliesRow.
            var repFamily = (LegacyReplicationMapFamiliesDS.ReplicationMapFamiliesRow)tempDS.Tables[0].Rows[0];

            mFamily.LocalFamilyId = repFamily.LocalFamilyId;
            mFamily.Id = repFamily.ReplicationMapFamilyId;
            mFamily.Type = (MapFamilyType)repFamily.Type;
            // WebApplicationId always comes back empty, whatever VirtualServerId was written.
            mFamily.WebApplicationId = Guid.Empty;
            mFamily.CreationWebApplicationId = repFamily.CreationVirtualServerId;
            mFamily.SiteId = repFamily.SiteId;
            mFamily.WebId = repFamily.WebId;
            // RepositoryId is rebuilt as site and web id joined by a semicolon. For example,
            // SiteId A and WebId B give "A;B".
            string repositoryId = String.Format("{0};{1}", repFamily.SiteId, repFamily.WebId);
            mFamily.RepositoryId = repositoryId;
            mFamily.Name = repFamily.Name;
            mFamily.ReplicationGroupId = repFamily.ReplicationGroupId;
            mFamily.ReplicationGroupName = repFamily.ReplicationGroupName;
            mFamily.Enabled = repFamily.Enabled;
            mFamily.Hidden = repFamily.Hidden;
            mFamily.Master = repFamily.MasterFamily;
            mFamily.RunRulesOnCreationWAOnly = repFamily.RunRulesOnCreationWAOnly;
            mFamily.ScheduleType = (ReplicationScheduleType)repFamily.ScheduleType;
            mFamily.ReplicationSchedule = repFamily.ReplicationSchedule;
            mFamily.LastProcessTime = repFamily.LastProcessTime;
            mFamily.ManualReplicationPending = repFamily.ManualReplicationPending;
            mFamily.ViewPermissions = (PermissionLevels)repFamily.ViewPermissions;
            mFamily.EditPermissions = (PermissionLevels)repFamily.EditPermissions;
            mFamily.Author = repFamily.Author;
            mFamily.Editor = repFamily.Editor;
            mFamily.Created = repFamily.Created;
            mFamily.Modified = repFamily.Modified;
            // Only the internal classification id is restored from the row; the public
            // classification id is set from its own entry at the end.
            mFamily.classificationInternalId = repFamily.ClassificationId;
            mFamily.ManualReplicationPendingDateSet = repFamily.ManualReplicationPendingDateSet;

            // If reading the PackageFileFormat column throws, for example because the stored value
            // is missing, the family falls back to XML_Full.
            try
            {
                mFamily.PackageFileFormat = (PackageFormat) repFamily.PackageFileFormat;
            }
            catch
            {
                mFamily.PackageFileFormat = PackageFormat.XML_Full;
            }

            // A MaxEventCount that cannot be read becomes short.MinValue.
            try
            {
                mFamily.MaxEventCount = repFamily.MaxEventCount;
            }
            catch
            {
                mFamily.MaxEventCount = short.MinValue;
            }
            // Once the root map is restored, its Family is pointed back at this family. A null
            // root map would make that cast-and-assign throw.
            mFamily.RootReplicationMap =
                (ReplicationMap)info.GetValue("_rootMap", typeof(ReplicationMap));
            ((ReplicationMap)mFamily.RootReplicationMap).Family = mFamily;



            mFamily.ReplicationGroup = (ReplicationGroup)info.GetValue("_replicationGroup", typeof(ReplicationGroup));

            // The classification id must be stored as a value that GetInt32 can return.
            mFamily.classificationId = info.GetInt32("_classificationId");

            return obj;
        }
    }
}
