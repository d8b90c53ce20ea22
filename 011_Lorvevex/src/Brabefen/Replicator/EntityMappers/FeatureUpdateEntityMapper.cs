/*
 * Maps feature update events, which carry a FeaturesEntity, to Hashtable fields and back.
 * Serialize records whether site collection features are included and copies the matching feature
 * list into a Guid-keyed table. It also stores the entity itself and works out a URL for the
 * parent site or web. Deserialize only restores the stored entity, using the same object as both
 * the old and the new entity.
 */
#region Namespaces
using System;
using System.Collections;
using System.Collections.Generic;
using Lorvevex.Replicator.EventHandlers;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Brabefen.Connections;
using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
#endregion

namespace Brabefen.Replicator.EntityMappers
{
    #region FeatureUpdateEntityMapper

    /// <summary>
    /// A concrete connector object for the Replicator FeatureUpdateEvent Event Mapper
    /// </summary>
    internal class FeatureUpdateEntityMapper : EntityMapperBase
    {
        #region Constants

        /// <summary>
        /// Field keys written by Serialize; of these, Deserialize reads back only the entity key.
        /// </summary>
        private const string ISSITECOLLECTIONFEATURE = "_isSiteCollectionFeature";
        private const string FEATURELIST = "_features";
        private const string ACTIVATEDFEATURELIST = "_activatedFeatures";
        private const string FEATUREENTITY = "_FeatureEntity";
        private const string URL_PATH = "_urlPath";
      
        #endregion

        #region EventTypeName Property

        public override string EventTypeName
        {
            get
            {
                return "Lorvevex.Replicator.EventHandlers.FeatureUpdateEvent";
            }
        }

        #endregion

        #region Serialize Method

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            FeaturesEntity newFeaturesEntity = (FeaturesEntity)Event.NewEntity;

            if (newFeaturesEntity != null)
            {
                Fields[ISSITECOLLECTIONFEATURE] = newFeaturesEntity.IncludeSiteCollectionFeatures;
                List<KeyValuePair<Guid, string>> featureList = new List<KeyValuePair<Guid, string>>();
                Hashtable featuresList = new Hashtable();
                // The flag picks the site collection list, and otherwise the web list is used.
                // Either one must be a List of Guid and name pairs, or the cast throws.
                if (newFeaturesEntity.IncludeSiteCollectionFeatures)
                {
                    featureList = (List<KeyValuePair<Guid, string>>)newFeaturesEntity.SCFeatureList;
                }
                else
                {
                    featureList = (List<KeyValuePair<Guid, string>>)newFeaturesEntity.WebFeatureList;
                }
                foreach (KeyValuePair<Guid, string> item in featureList)
                {
                    // Hashtable.Add throws if a feature Guid repeats.
                    featuresList.Add(item.Key, item.Value);
                }

                // Both keys hold the same table instance.
                Fields[FEATURELIST] = featuresList;
                Fields[ACTIVATEDFEATURELIST] = featuresList;
                Fields[FEATUREENTITY] = newFeaturesEntity;
                // The URL comes from the replication map server whose ID matches the current
                // package connection's server.
                int sourceId = Event.ReplicationPackage.CurrentPackageConnection.ServerId;
                string webUrl = string.Empty;
                try
                {
                    ReplicatorSiteEntity rSite = null;
                    // A parent web resolves to its parent site, because the map is fetched by
                    // site.
                    if (newFeaturesEntity.ParentEntity is ReplicatorSiteEntity)
                    {
                        rSite = (ReplicatorSiteEntity)newFeaturesEntity.ParentEntity;
                    }
                    else if (newFeaturesEntity.ParentEntity is ReplicatorWebEntity)
                    {
                        rSite = ((ReplicatorWebEntity)newFeaturesEntity.ParentEntity).ParentSite;
                    }

                    ReplicationMap map = (ReplicationMap)Event.PublishServer.Connection.FetchMapByEntityContainer(rSite, Event.ReplicationMap.FamilyId, true);
                    ReplicationMapServer mapServer = map.Servers.GetReplicationMapServerByServerID(sourceId);
                    webUrl = mapServer.URL;

                }
                catch
                {
                    // Any failure in the map lookup falls back to a server-relative URL. For a
                    // parent site it is taken from the publish server's sites by entity ID, and
                    // for a parent web from the web itself; other parents leave the URL empty.
                    if (newFeaturesEntity.ParentEntity is ReplicatorSiteEntity)
                        webUrl = ((SPPublishServer)Event.PublishServer).Sites[newFeaturesEntity.ParentEntity.EntityId].ServerRelativeUrl;
                    else if (newFeaturesEntity.ParentEntity is IWebEntity)
                        webUrl = ((ReplicatorWebEntity)newFeaturesEntity.ParentEntity).ServerRelativeUrl;
                }
                Fields[URL_PATH] = webUrl;
            }
        }

        #endregion

        #region Deserialize Method

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // The passed entity type and all other fields are ignored here.
            Event.OldEntity = getField<FeaturesEntity>(Fields, FEATUREENTITY);
            Event.NewEntity = Event.OldEntity;
        }

        #endregion
    }

    #endregion
}
