/*
 * Extends ReplicationMapSurrogate for web-level maps by adding a Lists entry. The entry holds
 * those lists of the web that have their own enabled list-level map. GetObjectData builds that
 * collection from the web's lists at write time, after the base has written the common map fields.
 * SetObjectData restores it into MapLists when the stream has it.
 */
using Lorvevex.Replicator.ReplicationMaps;
using System.Runtime.Serialization;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.EntityOperations.SOM;
using Microsoft.SharePoint;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class WebReplicationMapSurrogate : ReplicationMapSurrogate
    {
        public override void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(obj, info, context);
            WebReplicationMap webReplicationMap = (WebReplicationMap)obj;
            ReplicatorWebEntity webEntity = (ReplicatorWebEntity)webReplicationMap.MapOwner;
            ReplicationMapListCollection replicationMapListCollection = new ReplicationMapListCollection();
            // The map owner's platform entity is read as an SPWeb, and every list of that web is
            // visited.
            SPListCollection allLists = (webEntity.PlatformEntity as SPWeb).Lists;
            foreach (SPList list in allLists)
            {
                ReplicatorListEntity listEntity = new ReplicatorListEntity();
                listEntity.SetSPList(webEntity, list);
                // A list is kept only when the lookup returns a map that is owned by a list entity
                // and is enabled. A null result or a map owned by anything else leaves the list
                // out.
                Lorvevex.Replicator.ReplicationMaps.ReplicationMap map = (Lorvevex.Replicator.ReplicationMaps.ReplicationMap)webReplicationMap.PublishServer.AllReplicationMaps.GetMapForEntity(listEntity, false);
                if (map != null && map.MapOwner is ReplicatorListEntity && map.Enabled)
                {
                    replicationMapListCollection.Add(listEntity, true);
                }
            }
            info.AddValue("Lists", replicationMapListCollection);
        }

        public override object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            WebReplicationMap webReplicationMap = (WebReplicationMap)base.SetObjectData(obj, info, context, selector);
            // If Lists is missing or holds another type, the value is ignored and MapLists keeps
            // whatever the base set.
            try
            {
                webReplicationMap.MapLists = (ReplicationMapListCollection)info.GetValue("Lists", typeof(ReplicationMapListCollection));
            }
            catch
            {
            }
            return webReplicationMap;
        }
    }

}
