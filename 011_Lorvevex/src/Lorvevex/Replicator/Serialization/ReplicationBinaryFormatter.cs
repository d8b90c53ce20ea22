using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Replicator.Entities.Social;
using Brabefen.Replicator.EntityMappers;
using Brabefen.Replicator.Serialization.Surrogates;
using Lorvevex.Replicator.ReplicationMaps;

namespace Lorvevex.Replicator.Serialization
{
    /// <summary>
    /// The binary formatter of replication data: packages, map settings and KPI state. The
    /// entities in it are written and read through the entity surrogates, and type names bind
    /// through <see cref="ReplicationBinder"/>, so data written by another version of the
    /// replicator reads back.
    /// </summary>
    public class ReplicationBinaryFormatter : IFormatter
    {
        private readonly BinaryFormatter _formatter;

        protected ReplicationBinaryFormatter()
        {
            this._formatter = new BinaryFormatter();
            this._formatter.Binder = ReplicationBinder.Create();
            this._formatter.SurrogateSelector = createSurrogateSelector();
        }

        /// <summary>
        /// Creates the formatter. The arguments name the package it is for; every package is
        /// written and read alike.
        /// </summary>
        public static ReplicationBinaryFormatter Create(params object[] args)
        {
            return new ReplicationBinaryFormatter();
        }

        public SerializationBinder Binder
        {
            get { return this._formatter.Binder; }
            set { this._formatter.Binder = value; }
        }

        public StreamingContext Context
        {
            get { return this._formatter.Context; }
            set { this._formatter.Context = value; }
        }

        public ISurrogateSelector SurrogateSelector
        {
            get { return this._formatter.SurrogateSelector; }
            set { this._formatter.SurrogateSelector = value; }
        }

        public object Deserialize(Stream serializationStream)
        {
            return this._formatter.Deserialize(serializationStream);
        }

        public void Serialize(Stream serializationStream, object graph)
        {
            this._formatter.Serialize(serializationStream, graph);
        }

        /// <summary>
        /// Each entity type with the surrogate that writes and reads it.
        /// </summary>
        private static SurrogateSelector createSurrogateSelector()
        {
            Dictionary<Type, ISerializationSurrogate> surrogates = new Dictionary<Type, ISerializationSurrogate>
            {
                { typeof(ReplicatorPermissionEntity), new RoleAssignmentSurrogate() },
                { typeof(PermissionLevelEntityPair), new RoleSurrogate() },
                { typeof(ReplicatorContentTypeEntity), new ContentTypeSurrogate() },
                { typeof(GroupPair), new GroupPairSurrogate() },
                { typeof(ReplicatorGroupEntity), new GroupSurrogate() },
                { typeof(ReplicatorUserEntity), new UserSurrogate() },
                { typeof(ReplicatorListItemEntity), new LegacyListItemSurrogate() },
                { typeof(ReplicatorListEntity), new ListSurrogate() },
                { typeof(List<ReplicatorListEntity>), new ListListSurrogate() },
                { typeof(DocSetEntity), new DocSetSurrogate() },
                { typeof(VideoSetEntity), new DocSetSurrogate() },
                { typeof(FeaturesEntity), new FeatureSurrogate() },
                { typeof(DataConnectionLibraryItemEntity), new DataConnectionLibraryItemSurrogate() },
                { typeof(ListItemWorkflowInstanceEntity), new ListItemWorkflowInstanceSurrogate() },
                { typeof(WorkflowInstanceEntity), new WebWorkflowInstanceSurrogate() },
                { typeof(WorkflowAssociationEntityPair), new WebWorkflowAssociationSurrogate() },
                { typeof(ListWorkflowAssociationEntityPair), new ListWorkflowAssociationSurrogate() },
                { typeof(ContentTypeWorkflowAssociationEntityPair), new ContentTypeWorkflowAssociationSurrogate() },
                { typeof(SPDWorkflowAssociationEntityPair), new SPDWorkflowAssociationSurrogate() },
                { typeof(SPDWebWorkflowAssociationEntityPair), new SPDWorkflowAssociationSurrogate() },
                { typeof(WebPartEntity), new PPWebPartSurrogate() },
                { typeof(AggregationCalendarEntity), new PPAggregationCalendarSurrogate() },
                { typeof(AggregationCalendarsEntity), new PPAggregationCalendarsSurrogate() },
                { typeof(AggregationCalendarSettingsEntity), new PPAggregationCalendarSettingsSurrogate() },
                { typeof(SocialCommentEntity), new SocialCommentSurrogate() },
                { typeof(SocialRatingEntity), new SocialRatingSurrogate() },
                { typeof(SocialTagEntity), new SocialTagSurrogate() },
                { typeof(Brabefen.Replicator.Entities.SocialDataEntity), new SocialDataSurrogate() },
                { typeof(SocialUserProfileEntity), new SocialUserProfileSurrogate() },
                { typeof(FileEntity), new FileHelperSurrogate() },
                { typeof(NavigationNodeEntity), new NavigationNodeSurrogate() },
                { typeof(PageUrlFieldsEntity), new PPPageUrlFieldsSurrogate() },
                { typeof(SiteNavigationDataEntity), new SiteNavigationDataSurrogate() },
                { typeof(Rule), new LegacyRuleSurrogate() },
                { typeof(ReplicationMapFamily), new LegacyReplicationMapFamilySurrogate() },
                { typeof(ReplicationMap), new ReplicationMapSurrogate() },
                { typeof(FolderReplicationMap), new ReplicationMapSurrogate() },
                { typeof(SiteReplicationMap), new ReplicationMapSurrogate() },
                { typeof(VirtualServerReplicationMap), new ReplicationMapSurrogate() },
                { typeof(WebReplicationMap), new WebReplicationMapSurrogate() }
            };

            SurrogateSelector selector = new SurrogateSelector();
            StreamingContext anyContext = new StreamingContext(StreamingContextStates.All);
            foreach (KeyValuePair<Type, ISerializationSurrogate> surrogate in surrogates)
            {
                selector.AddSurrogate(surrogate.Key, anyContext, surrogate.Value);
            }
            return selector;
        }
    }
}
